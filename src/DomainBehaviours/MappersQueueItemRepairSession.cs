/*
 * Supplies the verification hooks of MappersQueueItemRepair by delegating to an injected
 * IUnitOfWorkCommitVerifying. Each instance generates its own session id once at construction and
 * passes it to every Verify and VerifyAsync call, so repeated verifications of one repair item
 * share the same key. The success and fail hooks are left to subclasses.
 */
using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public abstract class MappersQueueItemRepairSession: MappersQueueItemRepair
{
    private readonly IUnitOfWorkCommitVerifying m_verify;
    private readonly Guid m_sessionId;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected MappersQueueItemRepairSession(IMappers mappers, IMappersSessionTransactionMonitor transactionMonitor, IUnitOfWorkCommitVerifying verify)
        : base(mappers, transactionMonitor)
    {
        if (verify == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(verify));
        }

        m_verify = verify;
        // Fixed at construction for the life of this repair item, unlike
        // DomainBehaviourWithConfirmation, which creates its id on the first verification.
        m_sessionId = Guid.NewGuid();
    }

    protected override ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession)
    {
        return m_verify.VerifyAsync(m_sessionId, mappersSession);
    }

    protected override UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession)
    {
        return m_verify.Verify(m_sessionId, mappersSession);
    }
}
