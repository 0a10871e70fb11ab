namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Реестр доменных объектов с двумя контекстами и альтернативным ключом.
/// </summary>
public interface IDomainObjectRegisterWithContext2WithAlternativeKey<TDomainObject, TKey, TContext1, TContext2>
    : IDomainObjectRegisterWithAlternativeKey<TDomainObject, TKey>, IDomainObjectRegisterWithContext2<TDomainObject, TContext1, TContext2>
    where TDomainObject : class, IDomainObject
{
}
