namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Реестр доменных объектов с альтернативным ключом.
/// </summary>
public interface IDomainObjectRegisterWithAlternativeKey<TDomainObject, TKey>
    where TDomainObject : class, IDomainObject
{
    /// <summary>
    /// Найти доменный объект по ключу.
    /// </summary>
    TDomainObject? FindByKey(TKey key);

    /// <summary>
    /// Найти доменный объект по ключу.
    /// </summary>
    ValueTask<TDomainObject?> FindByKeyAsync(TKey key, CancellationToken cancellationToken = default);

    /// <summary>
    /// Проверить наличие доменного объекта по ключу.
    /// </summary>
    bool ExistsByKey(TKey key);

    /// <summary>
    /// Проверить наличие доменного объекта по ключу.
    /// </summary>
    ValueTask<bool> ExistsByKeyAsync(TKey key, CancellationToken cancellationToken = default);
}
