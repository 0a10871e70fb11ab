using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Поведение, участвующее в жизненном цикле unitOfWork.
/// </summary>
public interface IDomainBehaviour
{
    /// <summary>
    /// Фиксация поведения в unitOfWork.
    /// </summary>
    void Commit(IUnitOfWork unitOfWork);

    /// <summary>
    /// Фиксация поведения в unitOfWork.
    /// </summary>
    ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default);

    /// <summary>
    /// Сохранение в сессии мапперов перед фиксацией транзакции.
    /// </summary>
    void Save(IMappersSession mappersSession);

    /// <summary>
    /// Сохранение в сессии мапперов перед фиксацией транзакции.
    /// </summary>
    ValueTask SaveAsync(IMappersSession mappersSession, CancellationToken cancellationToken = default);

    /// <summary>
    /// Действия после фиксации unitOfWork.
    /// </summary>
    void Commited(UnitOfWorkStages value);

    /// <summary>
    /// Действия после фиксации unitOfWork.
    /// </summary>
    ValueTask CommitedAsync(UnitOfWorkStages value);

    /// <summary>
    /// Действия по закрытию unitOfWork.
    /// </summary>
    void Close(UnitOfWorkStages value);

    /// <summary>
    /// Действия по закрытию unitOfWork.
    /// </summary>
    ValueTask CloseAsync(UnitOfWorkStages value);
}
