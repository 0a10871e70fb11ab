using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Элемент очереди восстановления результата транзакции.
/// </summary>
public interface IMappersQueueItemRepair
{
    /// <summary>
    /// Элемент очереди.
    /// </summary>
    IQueueItem QueueItem { get; }

    /// <summary>
    /// Попытаться обработать событие.
    /// </summary>
    bool TryProcess(IQueueItemProcessor queue);

    /// <summary>
    /// Попытаться обработать событие.
    /// </summary>
    ValueTask<bool> TryProcessAsync(IQueueItemProcessor queue);

    /// <summary>
    /// Попытаться откатить событие.
    /// </summary>
    bool TryRollback(IQueueItemProcessor queue);

    /// <summary>
    /// Попытаться откатить событие.
    /// </summary>
    ValueTask<bool> TryRollbackAsync(IQueueItemProcessor queue);
}
