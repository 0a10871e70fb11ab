using Acme.Wattle.Mappers.Primitives;

namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Маппер.
/// </summary>
public interface IMapper
{
    /// <summary>
    /// Опции маппера.
    /// </summary>
    MapperOptions Options { get; }
}
