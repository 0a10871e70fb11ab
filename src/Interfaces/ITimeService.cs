namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Сервис времени.
/// </summary>
public interface ITimeService
{
}
