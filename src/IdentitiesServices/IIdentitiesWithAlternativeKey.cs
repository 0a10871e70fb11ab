namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис с индексом по альтернативному ключу.
/// </summary>
public interface IIdentitiesWithAlternativeKey<TKey>
{
    /// <summary>
    /// Индекс по альтернативному ключу.
    /// </summary>
    IIdentitiesAlternativeKey<TKey> AlternativeKey { get; }
}
