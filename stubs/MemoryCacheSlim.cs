// Stand-in for the framework's memory cache: a plain dictionary.
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.Infrastructures;
using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Кэш в памяти на словаре.
/// </summary>
public sealed class MemoryCacheSlim<TValue, TKey> : IMemoryCacheSlim<TValue, TKey>
    where TKey : notnull
{
    private readonly Dictionary<TKey, TValue> m_items = new();

    public IInfrastructureMonitor InfrastructureMonitor { get; } = new InfrastructureMonitor();

    public void Add(TKey key, TValue value) => m_items[key] = value;

    public bool TryGet(TKey key, out TValue value) => m_items.TryGetValue(key, out value!);

    public bool Exists(TKey key) => m_items.ContainsKey(key);

    public void Remove(TKey key) => m_items.Remove(key);

    public void Dispose() => m_items.Clear();
}
