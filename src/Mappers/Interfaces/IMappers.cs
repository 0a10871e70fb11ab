namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Доступ к мапперам.
/// </summary>
public interface IMappers
{
    /// <summary>
    /// Открыть сессию мапперов.
    /// </summary>
    /// <param name="dataSourceName">Имя источника данных, <c>null</c> - источник по умолчанию.</param>
    IMappersSession OpenSession(string? dataSourceName);

    /// <summary>
    /// Получить маппер.
    /// </summary>
    TMapper GetMapper<TMapper>() where TMapper : IMapper;
}
