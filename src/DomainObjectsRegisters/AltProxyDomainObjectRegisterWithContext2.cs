namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Прокси-реестр доменных объектов с двумя контекстами.
/// </summary>
public class AltProxyDomainObjectRegisterWithContext2<TDomainObject, TContext1, TContext2> : ProxyDomainObjectRegister
    where TDomainObject : class, IDomainObject
{
}
