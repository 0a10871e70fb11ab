namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Поставщик текущего unitOfWork.
/// </summary>
public interface IUnitOfWorkProvider
{
    /// <summary>
    /// Текущий unitOfWork.
    /// </summary>
    IUnitOfWork Instance { get; }
}
