/*
 * Turns a repair item into a verify-then-callback sequence. The TryRepair step asks the subclass
 * whether the commit was applied and stores the outcome in m_isDone; the Repair step then runs the
 * success or fail hook from that flag alone. A NotVerified result removes the item from the queue
 * instead, and a rollback request skips verification and marks the outcome as failed.
 */
using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public abstract class MappersQueueItemRepair: BaseMappersQueueItemRepair
{
    /// <summary>
    /// False until TryRepair sees Applied, and reset to false on rollback; Repair reads nothing
    /// else to choose its hook.
    /// </summary>
    private bool m_isDone;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected MappersQueueItemRepair(IMappers mappers, IMappersSessionTransactionMonitor transactionMonitor)
        : base(mappers, transactionMonitor)
    {
    }

    protected override async ValueTask<QueueItemProcessResult?> TryRepairAsync(
        IQueueItemProcessor queue,
        IMappersSession mappersSession,
        ProcessMode processMode)
    {
        // A rollback never verifies: it marks the work as not done and returns no result, so a
        // later Repair step runs the fail hook.
        if (processMode == ProcessMode.TryRollback)
        {
            m_isDone = false;
            return null;
        }
        
        var result = await DoVerifyAsync(mappersSession).ConfigureAwait(false);
        // NotVerified ends the item with ItemRemoveFromQueue. Any other result returns null and
        // stores the outcome in m_isDone, which is true only for Applied; any result other than
        // Applied or NotVerified sets it false and leads to the fail hook.
        if (result == UnitOfWorkCommitVerifyingResult.NotVerified)
        {
            return QueueItemProcessResult.ItemRemoveFromQueue;
        }

        m_isDone = result == UnitOfWorkCommitVerifyingResult.Applied;
        return null;
    }

    protected override QueueItemProcessResult? TryRepair(
        IQueueItemProcessor queue,
        IMappersSession mappersSession,
        ProcessMode processMode)
    {
        if (processMode == ProcessMode.TryRollback)
        {
            m_isDone = false;
            return null;
        }

        var result = DoVerify(mappersSession);
        if (result == UnitOfWorkCommitVerifyingResult.NotVerified)
        {
            return QueueItemProcessResult.ItemRemoveFromQueue;
        }

        m_isDone = result == UnitOfWorkCommitVerifyingResult.Applied;
        return null;
    }

    /// <summary>
    /// Always reports Successful, even when the fail callback runs. Exceptions from either
    /// callback propagate to the caller.
    /// </summary>
    protected override async ValueTask<QueueItemProcessResult> RepairAsync(IQueueItemProcessor queue, ProcessMode processMode)
    {
        if (m_isDone)
        {
            await DoSuccessfulAsync().ConfigureAwait(false);
        }
        else
        {
            await DoFailAsync().ConfigureAwait(false);
        }

        return QueueItemProcessResult.Successful;
    }

    /// <summary>
    /// Synchronous counterpart of RepairAsync: it runs DoSuccessful when m_isDone is true and
    /// DoFail otherwise, and reports Successful either way.
    /// </summary>
    protected override QueueItemProcessResult Repair(IQueueItemProcessor queue, ProcessMode processMode)
    {
        if (m_isDone)
        {
            DoSuccessful();
        }
        else
        {
            DoFail();
        }

        return QueueItemProcessResult.Successful;
    }
    
    protected abstract UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession);
    
    protected abstract ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession);

    protected abstract void DoSuccessful();

    protected abstract ValueTask DoSuccessfulAsync();

    protected abstract void DoFail();

    protected abstract ValueTask DoFailAsync();
}
