using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Единица работы (unitOfWork).
/// </summary>
public interface IUnitOfWork
{
    /// <summary>
    /// Сессия мапперов unitOfWork.
    /// </summary>
    IMappersSession MappersSession { get; }

    /// <summary>
    /// Создать поведение с подтверждением.
    /// </summary>
    /// <param name="unitOfWorkCommitVerifying">Действие для получения проверки фиксации.</param>
    IDomainBehaviourWithConfirmation CreateDomainBehaviourWithConfirmation(Func<IUnitOfWorkCommitVerifying> unitOfWorkCommitVerifying);

    /// <summary>
    /// Добавить поведение в unitOfWork.
    /// </summary>
    void AddBehaviour(IDomainBehaviour behaviour);
}
