using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Создание доменных объектов из данных.
/// </summary>
public interface IDomainObjectDataActivator
{
    /// <summary>
    /// Загрузить доменный объект из данных.
    /// </summary>
    IDomainObject LoadObject(IMapperDto data);
}
