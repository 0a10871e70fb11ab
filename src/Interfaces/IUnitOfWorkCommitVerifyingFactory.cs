using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Фабрика проверок фиксации.
/// </summary>
public interface IUnitOfWorkCommitVerifyingFactory
{
    /// <summary>
    /// Создать проверку фиксации объекта маппера <typeparamref name="TMapper"/>.
    /// </summary>
    IUnitOfWorkCommitVerifying Create<TMapper>(long identity) where TMapper : IMapper;
}
