namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Реестр доменных объектов с двумя контекстами.
/// </summary>
public interface IDomainObjectRegisterWithContext2<TDomainObject, TContext1, TContext2>
    where TDomainObject : class, IDomainObject
{
    /// <summary>
    /// Доменные объекты первого контекста.
    /// </summary>
    IEnumerable<TDomainObject> GetEnumeratorByContext1(TContext1 context);

    /// <summary>
    /// Доменные объекты первого контекста.
    /// </summary>
    IAsyncEnumerable<TDomainObject> GetEnumeratorByContext1Async(TContext1 context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Количество доменных объектов первого контекста.
    /// </summary>
    long GetObjectsCountByContext1(TContext1 context);

    /// <summary>
    /// Количество доменных объектов первого контекста.
    /// </summary>
    ValueTask<long> GetObjectsCountByContext1Async(TContext1 context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Доменные объекты второго контекста.
    /// </summary>
    IEnumerable<TDomainObject> GetEnumeratorByContext2(TContext2 context);

    /// <summary>
    /// Доменные объекты второго контекста.
    /// </summary>
    IAsyncEnumerable<TDomainObject> GetEnumeratorByContext2Async(TContext2 context, CancellationToken cancellationToken = default);

    /// <summary>
    /// Количество доменных объектов второго контекста.
    /// </summary>
    long GetObjectsCountByContext2(TContext2 context);

    /// <summary>
    /// Количество доменных объектов второго контекста.
    /// </summary>
    ValueTask<long> GetObjectsCountByContext2Async(TContext2 context, CancellationToken cancellationToken = default);
}
