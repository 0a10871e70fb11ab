// Stand-in for the framework's mappers: the mapper instances it is given, and in-memory sessions.
using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Доступ к переданным мапперам; сессии - <see cref="MappersSession"/>.
/// </summary>
public sealed class Mappers : IMappers
{
    private readonly IMapper[] m_mappers;

    public Mappers(params IMapper[] mappers) => m_mappers = mappers;

    public IMappersSession OpenSession(string? dataSourceName) => new MappersSession();

    public TMapper GetMapper<TMapper>() where TMapper : IMapper => m_mappers.OfType<TMapper>().First();
}
