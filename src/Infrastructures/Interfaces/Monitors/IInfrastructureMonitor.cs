namespace Acme.Wattle.Infrastructures.Interfaces.Monitors;

/// <summary>
/// Монитор инфраструктуры.
/// </summary>
public interface IInfrastructureMonitor
{
}
