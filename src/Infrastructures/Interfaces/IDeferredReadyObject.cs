namespace Acme.Wattle.Infrastructures.Interfaces;

/// <summary>
/// Объект с отложенной готовностью.
/// </summary>
public interface IDeferredReadyObject
{
    /// <summary>
    /// Признак того, что объект и все зависимые объекты готовы.
    /// </summary>
    bool GlobalIsReady { get; }
}
