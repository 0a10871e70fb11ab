namespace Acme.Wattle.DomainObjects.IdentitiesServices;

/// <summary>
/// Ответ сервиса идентификаторов.
/// </summary>
public enum IdentitiesServiceResult
{
    /// <summary>
    /// Сервис не готов и ответить не может.
    /// </summary>
    NotReady,

    /// <summary>
    /// Не найдено.
    /// </summary>
    NotFound,

    /// <summary>
    /// Найдено.
    /// </summary>
    Exists
}
