// Stand-in for the framework's queue processor: an in-memory emergency queue run on demand.
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Аварийная очередь: <see cref="ProcessEmergency"/> обрабатывает каждый элемент один раз и оставляет те, что ответили Repair.
/// </summary>
public sealed class QueueItemProcessor : IQueueItemProcessor
{
    private readonly List<IQueueItem> m_emergency = new();

    public IReadOnlyList<IQueueItem> Emergency => m_emergency;

    public void AddEmergency(IQueueItem queueItem) => m_emergency.Add(queueItem);

    public void ProcessEmergency()
    {
        var items = m_emergency.ToArray();
        m_emergency.Clear();
        m_emergency.AddRange(items.Where(item => item.Process(this) == QueueItemProcessResult.Repair));
    }
}
