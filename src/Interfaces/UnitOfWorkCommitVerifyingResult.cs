namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Результат проверки фиксации.
/// </summary>
public enum UnitOfWorkCommitVerifyingResult
{
    /// <summary>
    /// Проверить не удалось.
    /// </summary>
    NotVerified,

    /// <summary>
    /// Фиксация применена.
    /// </summary>
    Applied,

    /// <summary>
    /// Фиксация не применена.
    /// </summary>
    NotApplied
}
