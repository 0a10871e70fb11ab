using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Caching.Interfaces;

/// <summary>
/// Лёгкий кэш в памяти: ключ <typeparamref name="TKey"/> - значение <typeparamref name="TValue"/>.
/// </summary>
public interface IMemoryCacheSlim<TValue, TKey> : IDisposable
{
    /// <summary>
    /// Монитор инфраструктуры кэша.
    /// </summary>
    IInfrastructureMonitor InfrastructureMonitor { get; }

    /// <summary>
    /// Добавить или заменить значение.
    /// </summary>
    void Add(TKey key, TValue value);

    /// <summary>
    /// Получить значение.
    /// </summary>
    bool TryGet(TKey key, out TValue value);

    /// <summary>
    /// Есть ли ключ в кэше.
    /// </summary>
    bool Exists(TKey key);

    /// <summary>
    /// Удалить ключ.
    /// </summary>
    void Remove(TKey key);
}
