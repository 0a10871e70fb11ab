using System.Diagnostics.Metrics;

namespace Acme.Wattle.Infrastructures;

/// <summary>
/// Инструментирование (метрики) библиотеки.
/// </summary>
public static class Instrumentations
{
    /// <summary>
    /// Текущее инструментирование; по умолчанию построено на измерителе "Acme.Wattle".
    /// </summary>
    public static WattleInstrumentation? Instrumentation { get; set; } = new(new Meter("Acme.Wattle"));
}
