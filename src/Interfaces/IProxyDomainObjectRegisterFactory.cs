using Acme.Wattle.DomainObjects.DomainObjectsRegisters;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Фабрика прокси-реестров доменных объектов.
/// </summary>
public interface IProxyDomainObjectRegisterFactory
{
    /// <summary>
    /// Создать прокси-реестр.
    /// </summary>
    ProxyDomainObjectRegister Create();
}
