using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Чтение данных доменных объектов.
/// </summary>
public interface IDomainObjectDataMapper
{
    /// <summary>
    /// Получить данные объекта, <c>null</c> - если их нет.
    /// </summary>
    IMapperDto? Get(IMappersSession mappersSession, long identity);

    /// <summary>
    /// Получить данные объекта, <c>null</c> - если их нет.
    /// </summary>
    ValueTask<IMapperDto?> GetAsync(IMappersSession mappersSession, long identity, CancellationToken cancellationToken = default);
}
