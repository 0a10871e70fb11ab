namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Кэш доменных объектов только для чтения.
/// </summary>
public interface IReadOnlyDomainObjectsMemoryCache
{
}
