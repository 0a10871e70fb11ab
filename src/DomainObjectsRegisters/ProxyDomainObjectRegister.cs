namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Прокси-реестр доменных объектов.
/// </summary>
public abstract class ProxyDomainObjectRegister
{
}
