namespace Acme.Wattle.QueueProcessors.Interfaces;

/// <summary>
/// Обработчик очереди.
/// </summary>
public interface IQueueItemProcessor
{
    /// <summary>
    /// Поставить элемент в аварийную очередь.
    /// </summary>
    void AddEmergency(IQueueItem queueItem);
}
