namespace Acme.Wattle.Mappers.Interfaces;

/// <summary>
/// Монитор транзакции сессии мапперов.
/// </summary>
public interface IMappersSessionTransactionMonitor
{
    /// <summary>
    /// Открыта ли ещё отслеживаемая транзакция.
    /// </summary>
    bool Exists(IMappersSession mappersSession);

    /// <summary>
    /// Открыта ли ещё отслеживаемая транзакция.
    /// </summary>
    ValueTask<bool> ExistsAsync(IMappersSession mappersSession);
}
