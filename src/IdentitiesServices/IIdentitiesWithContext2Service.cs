namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис идентификаторов с двумя контекстами.
/// </summary>
public interface IIdentitiesWithContext2Service<TContext1, TContext2> : IIdentities
{
    /// <summary>
    /// Индекс по первому контексту.
    /// </summary>
    IIdentitiesContext<TContext1> Contexts1 { get; }

    /// <summary>
    /// Индекс по второму контексту.
    /// </summary>
    IIdentitiesContext<TContext2> Contexts2 { get; }

    /// <summary>
    /// Добавить идентификатор с контекстами.
    /// </summary>
    void Add(long identity, TContext1 context1, TContext2 context2);

    /// <summary>
    /// Добавить идентификатор с контекстами.
    /// </summary>
    ValueTask AddAsync(long identity, TContext1 context1, TContext2 context2, CancellationToken cancellationToken = default);
}
