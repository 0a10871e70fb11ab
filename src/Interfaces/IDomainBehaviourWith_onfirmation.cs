namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Поведение с подтверждением (вариант с кириллической «С»): действия при успешной и неуспешной фиксации unitOfWork.
/// </summary>
public interface IDomainBehaviourWithСonfirmation : IDomainBehaviour
{
    /// <summary>
    /// Определить действие для любого результата.
    /// </summary>
    IDomainBehaviourWithСonfirmation SetAny(Action action, Func<ValueTask> actionAsync);

    /// <summary>
    /// Определить действие для любого результата (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithСonfirmation SetAnyAll(Action action);

    /// <summary>
    /// Определить действие для успешной фиксации.
    /// </summary>
    IDomainBehaviourWithСonfirmation SetSuccessful(Action successful, Func<ValueTask> successfulAsync);

    /// <summary>
    /// Определить действие для успешной фиксации (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithСonfirmation SetSuccessfulAll(Action successful);

    /// <summary>
    /// Определить действие для неуспешной фиксации.
    /// </summary>
    IDomainBehaviourWithСonfirmation SetFail(Action fail, Func<ValueTask> failAsync);

    /// <summary>
    /// Определить действие для неуспешной фиксации (синхронное и асинхронное).
    /// </summary>
    IDomainBehaviourWithСonfirmation SetFailAll(Action fail);
}
