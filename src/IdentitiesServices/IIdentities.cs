using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Сервис идентификаторов доменных объектов.
/// </summary>
public interface IIdentities : IDrivenObject, IDeferredReadyObject, IDisposable
{
    /// <summary>
    /// Монитор инфраструктуры сервиса.
    /// </summary>
    IInfrastructureMonitor InfrastructureMonitor { get; }

    /// <summary>
    /// Найти идентификатор.
    /// </summary>
    IdentitiesServiceResult Find(long identity);

    /// <summary>
    /// Удалить идентификатор из всех индексов.
    /// </summary>
    void Remove(long identity);
}
