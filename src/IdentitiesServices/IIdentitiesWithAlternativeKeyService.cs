namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис идентификаторов с альтернативным ключом.
/// </summary>
public interface IIdentitiesWithAlternativeKeyService<TKey> : IIdentities, IIdentitiesWithAlternativeKey<TKey>
{
    /// <summary>
    /// Добавить идентификатор с ключом.
    /// </summary>
    void Add(long identity, TKey key);

    /// <summary>
    /// Добавить идентификатор с ключом.
    /// </summary>
    ValueTask AddAsync(long identity, TKey key, CancellationToken cancellationToken = default);
}
