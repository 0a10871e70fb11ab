namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Данные объекта маппера.
/// </summary>
public interface IMapperDto
{
    /// <summary>
    /// Идентификатор объекта.
    /// </summary>
    long Id { get; }
}
