namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Управление составом реестра доменных объектов.
/// </summary>
public interface IDomainObjectRegisterManagement
{
    /// <summary>
    /// Идентификатор типа доменных объектов реестра.
    /// </summary>
    Guid DomainObjectTypeId { get; }

    /// <summary>
    /// Добавить доменный объект в реестр в текущем unitOfWork.
    /// </summary>
    void AddDomainObject(IDomainObject domainObject);

    /// <summary>
    /// Добавить доменный объект в реестр в текущем unitOfWork.
    /// </summary>
    ValueTask AddDomainObjectAsync(IDomainObject domainObject, CancellationToken cancellationToken = default);

    /// <summary>
    /// Удалить доменный объект из реестра в текущем unitOfWork.
    /// </summary>
    void RemoveDomainObject(IDomainObject domainObject);
}
