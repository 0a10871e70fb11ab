using System.Diagnostics.Metrics;

namespace Acme.Wattle.Infrastructures;

/// <summary>
/// Счётчики библиотеки.
/// </summary>
public class WattleInstrumentation
{
    /// <summary>
    /// Создаёт счётчики на измерителе <paramref name="meter"/>.
    /// </summary>
    public WattleInstrumentation(Meter meter)
    {
        DomainObjectRegistersCachesAlternativeKeysFindCount = meter.CreateCounter<long>("domain_object_registers.caches.alternative_keys.find.count");
        DomainObjectRegistersCachesAlternativeKeysFindCountFound = meter.CreateCounter<long>("domain_object_registers.caches.alternative_keys.find.found");
        DomainObjectRegistersCachesAlternativeKeysFindCountNotFound = meter.CreateCounter<long>("domain_object_registers.caches.alternative_keys.find.not_found");
    }

    /// <summary>
    /// Поиски в кэше альтернативных ключей.
    /// </summary>
    public Counter<long> DomainObjectRegistersCachesAlternativeKeysFindCount { get; }

    /// <summary>
    /// Найденные в кэше альтернативных ключей.
    /// </summary>
    public Counter<long> DomainObjectRegistersCachesAlternativeKeysFindCountFound { get; }

    /// <summary>
    /// Не найденные в кэше альтернативных ключей.
    /// </summary>
    public Counter<long> DomainObjectRegistersCachesAlternativeKeysFindCountNotFound { get; }
}
