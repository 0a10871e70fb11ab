namespace Acme.Wattle.QueueProcessors.Interfaces;

/// <summary>
/// Элемент очереди.
/// </summary>
public interface IQueueItem
{
    /// <summary>
    /// Обработать элемент.
    /// </summary>
    QueueItemProcessResult Process(IQueueItemProcessor queueProcessor);
}
