namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Политика обработки исключений.
/// </summary>
public interface IExceptionPolicy
{
    /// <summary>
    /// Сообщить об исключении.
    /// </summary>
    void Notfy(Exception exception);

    /// <summary>
    /// Сообщить об исключении.
    /// </summary>
    ValueTask NotfyAsync(Exception exception);
}
