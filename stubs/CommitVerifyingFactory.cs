// Stand-in for the framework's commit verification, which would ask the database whether a commit applied.
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Проверка фиксации по сессии unitOfWork, текущего при создании проверки: зафиксирована - Applied,
/// откачена - NotApplied, открыта - NotVerified.
/// </summary>
public sealed class CommitVerifyingFactory : IUnitOfWorkCommitVerifyingFactory
{
    private readonly IUnitOfWorkProvider m_unitOfWorkProvider;

    public CommitVerifyingFactory(IUnitOfWorkProvider unitOfWorkProvider) => m_unitOfWorkProvider = unitOfWorkProvider;

    public IUnitOfWorkCommitVerifying Create<TMapper>(long identity) where TMapper : IMapper
        => new Verifying((MappersSession)m_unitOfWorkProvider.Instance.MappersSession);

    private sealed class Verifying : IUnitOfWorkCommitVerifying
    {
        private readonly MappersSession m_session;

        public Verifying(MappersSession session) => m_session = session;

        public UnitOfWorkCommitVerifyingResult Verify(Guid sessionId, IMappersSession mappersSession) => m_session.State switch
        {
            MappersSession.TransactionState.Committed => UnitOfWorkCommitVerifyingResult.Applied,
            MappersSession.TransactionState.RolledBack => UnitOfWorkCommitVerifyingResult.NotApplied,
            _ => UnitOfWorkCommitVerifyingResult.NotVerified
        };

        public ValueTask<UnitOfWorkCommitVerifyingResult> VerifyAsync(Guid sessionId, IMappersSession mappersSession) => ValueTask.FromResult(Verify(sessionId, mappersSession));
    }
}
