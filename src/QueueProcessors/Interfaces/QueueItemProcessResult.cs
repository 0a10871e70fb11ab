namespace Acme.Wattle.QueueProcessors.Interfaces;

/// <summary>
/// Результат обработки элемента очереди.
/// </summary>
public enum QueueItemProcessResult
{
    /// <summary>
    /// Обработка завершена.
    /// </summary>
    Successful,

    /// <summary>
    /// Требуется повторная обработка.
    /// </summary>
    Repair,

    /// <summary>
    /// Убрать элемент из очереди.
    /// </summary>
    ItemRemoveFromQueue
}
