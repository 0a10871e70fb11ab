using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Проверка фиксации unitOfWork.
/// </summary>
public interface IUnitOfWorkCommitVerifying
{
    /// <summary>
    /// Проверить, применена ли фиксация.
    /// </summary>
    UnitOfWorkCommitVerifyingResult Verify(Guid sessionId, IMappersSession mappersSession);

    /// <summary>
    /// Проверить, применена ли фиксация.
    /// </summary>
    ValueTask<UnitOfWorkCommitVerifyingResult> VerifyAsync(Guid sessionId, IMappersSession mappersSession);
}
