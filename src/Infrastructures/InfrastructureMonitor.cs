using System.Runtime.CompilerServices;

using Acme.Wattle.Infrastructures.Interfaces.Monitors;

namespace Acme.Wattle.Infrastructures;

/// <summary>
/// Монитор инфраструктуры с вложенными мониторами.
/// </summary>
public class InfrastructureMonitor : IInfrastructureMonitor
{
    private readonly List<IInfrastructureMonitor> m_subMonitors = new();

    /// <summary>
    /// Добавить вложенный монитор; <c>null</c> пропускается.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void AddSubMonitor(IInfrastructureMonitor? monitor)
    {
        if (monitor != null)
        {
            m_subMonitors.Add(monitor);
        }
    }
}
