namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис идентификаторов с контекстом и альтернативным ключом.
/// </summary>
public interface IIdentitiesWithContextWithAlternativeKeyService<TKey, TContext> : IIdentities, IIdentitiesWithAlternativeKey<TKey>
{
    /// <summary>
    /// Индекс по контексту.
    /// </summary>
    IIdentitiesContext<TContext> Contexts { get; }

    /// <summary>
    /// Добавить идентификатор с ключом и контекстом.
    /// </summary>
    void Add(long identity, TKey key, TContext context);

    /// <summary>
    /// Добавить идентификатор с ключом и контекстом.
    /// </summary>
    ValueTask AddAsync(long identity, TKey key, TContext context, CancellationToken cancellationToken = default);
}
