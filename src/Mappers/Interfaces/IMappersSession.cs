namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Сессия мапперов.
/// </summary>
public interface IMappersSession : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Получить монитор транзакции сессии.
    /// </summary>
    IMappersSessionTransactionMonitor GetTransactionMonitor();

    /// <summary>
    /// Получить монитор транзакции сессии.
    /// </summary>
    ValueTask<IMappersSessionTransactionMonitor> GetTransactionMonitorAsync(CancellationToken cancellationToken);
}
