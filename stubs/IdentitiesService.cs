// Stand-in for the framework's identities services: in-memory indexes of identities by key and
// context, which answer NotReady until started.
using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.Infrastructures;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Общая основа сервисов идентификаторов: множество идентификаторов и их записи в индексах.
/// </summary>
public abstract class IdentitiesService : IIdentities
{
    private readonly Dictionary<long, Action[]> m_identities = new(); // Идентификатор - удаление его записей из индексов
    private bool m_isStarted;

    public IInfrastructureMonitor InfrastructureMonitor { get; } = new InfrastructureMonitor();

    public bool GlobalIsReady => m_isStarted;

    public void Start() => m_isStarted = true;

    public void BeginStop() => m_isStarted = false;

    public void Stop() => m_isStarted = false;

    public void WaitStop()
    {
    }

    public IdentitiesServiceResult Find(long identity) => Answer(m_identities.ContainsKey(identity));

    public void Remove(long identity)
    {
        if (m_identities.Remove(identity, out var removals))
        {
            Array.ForEach(removals, remove => remove());
        }
    }

    public void Dispose()
    {
        m_isStarted = false;
        m_identities.Keys.ToList().ForEach(Remove);
    }

    /// <summary>
    /// Запомнить идентификатор с удалениями его записей из индексов.
    /// </summary>
    protected void DoAdd(long identity, params Action[] removals)
    {
        Remove(identity);
        m_identities[identity] = removals;
    }

    private IdentitiesServiceResult Answer(bool exists)
        => !m_isStarted ? IdentitiesServiceResult.NotReady : exists ? IdentitiesServiceResult.Exists : IdentitiesServiceResult.NotFound;

    protected sealed class KeyIndex<TKey> : IIdentitiesAlternativeKey<TKey>
        where TKey : notnull
    {
        private readonly IdentitiesService m_owner;
        private readonly Dictionary<TKey, long> m_keys = new();

        public KeyIndex(IdentitiesService owner) => m_owner = owner;

        public IdentitiesServiceResult FindKey(TKey key, out long identity) => m_owner.Answer(m_keys.TryGetValue(key, out identity));

        public Action Add(TKey key, long identity)
        {
            m_keys[key] = identity;
            return () => m_keys.Remove(key);
        }
    }

    protected sealed class ContextIndex<TContext> : IIdentitiesContext<TContext>
        where TContext : notnull
    {
        private readonly IdentitiesService m_owner;
        private readonly Dictionary<TContext, HashSet<long>> m_contexts = new();

        public ContextIndex(IdentitiesService owner) => m_owner = owner;

        public IdentitiesServiceResult FindContext(TContext context, out IReadOnlyCollection<long> identities)
        {
            identities = m_contexts.TryGetValue(context, out var set) ? set.ToArray() : Array.Empty<long>();
            return m_owner.Answer(identities.Count > 0);
        }

        public Action Add(TContext context, long identity)
        {
            if (!m_contexts.TryGetValue(context, out var set))
            {
                m_contexts[context] = set = new HashSet<long>();
            }

            set.Add(identity);
            return () => set.Remove(identity);
        }
    }
}
