namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Прокси-реестр доменных объектов с альтернативным ключом.
/// </summary>
public class AltProxyDomainObjectRegisterWithAlternativeKey<TDomainObject, TKey> : ProxyDomainObjectRegister
    where TDomainObject : class, IDomainObject
{
}
