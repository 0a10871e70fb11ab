namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Доменный объект.
/// </summary>
public interface IDomainObject
{
    /// <summary>
    /// Идентификатор доменного объекта.
    /// </summary>
    long Identity { get; }
}
