namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Реестр доменных объектов с контекстом и альтернативным ключом.
/// </summary>
public interface IDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TKey, TContext>
    : IDomainObjectRegisterWithAlternativeKey<TDomainObject, TKey>
    where TDomainObject : class, IDomainObject
{
    /// <summary>
    /// Доменные объекты контекста.
    /// </summary>
    IEnumerable<TDomainObject> GetEnumeratorByContext(TContext context);

    /// <summary>
    /// Доменные объекты контекста.
    /// </summary>
    IAsyncEnumerable<TDomainObject> GetEnumeratorByContextAsync(TContext context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Количество доменных объектов контекста.
    /// </summary>
    long GetObjectsCountByContext(TContext context);

    /// <summary>
    /// Количество доменных объектов контекста.
    /// </summary>
    ValueTask<long> GetObjectsCountByContextAsync(TContext context, CancellationToken cancellationToken = default);
}
