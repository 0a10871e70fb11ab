namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Прокси-реестр доменных объектов с двумя контекстами и альтернативным ключом.
/// </summary>
public class AltProxyDomainObjectRegisterWithContext2WithAlternativeKey<TDomainObject, TKey, TContext1, TContext2> : ProxyDomainObjectRegister
    where TDomainObject : class, IDomainObject
{
}
