namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Стадия завершения unitOfWork.
/// </summary>
public enum UnitOfWorkStages
{
    /// <summary>
    /// Транзакция зафиксирована.
    /// </summary>
    Success,

    /// <summary>
    /// Фиксация сообщила об ошибке, но могла быть применена: требуется проверка фиксации.
    /// </summary>
    SuccessAfterRefresh,

    /// <summary>
    /// Транзакция не зафиксирована.
    /// </summary>
    Fail
}
