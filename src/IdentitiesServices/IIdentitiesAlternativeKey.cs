namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Индекс идентификаторов по альтернативному ключу.
/// </summary>
public interface IIdentitiesAlternativeKey<TKey>
{
    /// <summary>
    /// Найти идентификатор по ключу.
    /// </summary>
    IdentitiesServiceResult FindKey(TKey key, out long identity);
}
