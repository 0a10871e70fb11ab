namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Индекс идентификаторов по контексту.
/// </summary>
public interface IIdentitiesContext<TContext>
{
    /// <summary>
    /// Найти идентификаторы контекста.
    /// </summary>
    IdentitiesServiceResult FindContext(TContext context, out IReadOnlyCollection<long> identities);
}
