namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Поведение с подтверждением: действия при успешной и неуспешной фиксации unitOfWork.
/// </summary>
public interface IDomainBehaviourWithConfirmation : IDomainBehaviour
{
    /// <summary>
    /// Определить действие для любого результата.
    /// </summary>
    IDomainBehaviourWithConfirmation SetAny(Action action, Func<ValueTask> actionAsync);

    /// <summary>
    /// Определить действие для любого результата (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithConfirmation SetAnyAll(Action action);

    /// <summary>
    /// Определить действие для успешной фиксации.
    /// </summary>
    IDomainBehaviourWithConfirmation SetSuccessful(Action successful, Func<ValueTask> successfulAsync);

    /// <summary>
    /// Определить действие для успешной фиксации (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithConfirmation SetSuccessfulAll(Action successful);

    /// <summary>
    /// Определить действие для неуспешной фиксации.
    /// </summary>
    IDomainBehaviourWithConfirmation SetFail(Action fail, Func<ValueTask> failAsync);

    /// <summary>
    /// Определить действие для неуспешной фиксации (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithConfirmation SetFailAll(Action fail);
}
