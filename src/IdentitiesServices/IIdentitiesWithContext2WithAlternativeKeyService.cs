namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис идентификаторов с двумя контекстами и альтернативным ключом.
/// </summary>
public interface IIdentitiesWithContext2WithAlternativeKeyService<TKey, TContext1, TContext2> : IIdentities, IIdentitiesWithAlternativeKey<TKey>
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
    /// Добавить идентификатор с ключом и контекстами.
    /// </summary>
    void Add(long identity, TKey key, TContext1 context1, TContext2 context2);

    /// <summary>
    /// Добавить идентификатор с ключом и контекстами.
    /// </summary>
    ValueTask AddAsync(long identity, TKey key, TContext1 context1, TContext2 context2, CancellationToken cancellationToken = default);
}
