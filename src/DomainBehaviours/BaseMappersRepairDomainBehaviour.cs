/*
 * Ties a unit of work's close step to a repair queue. Once it is initialized with the mappers
 * session's transaction monitor, closing with Success hands off to the subclass. Any other stage
 * builds a repair item from that monitor and tries to process or roll it back; if that attempt
 * returns false or throws, the item goes to the emergency queue. Initialize or InitializeAsync
 * must run before Close or CloseAsync, or the close call is routed to the not-initialized hook
 * instead. Save and Commited do nothing here, and Commit, CommitAsync and the success and
 * not-initialized hooks are left to subclasses.
 */
using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public abstract class BaseMappersRepairDomainBehaviour: IDomainBehaviour
{
    /// <summary>
    /// Receives exceptions thrown while a repair item is processed or rolled back; exceptions
    /// thrown by the policy itself are swallowed at each call site.
    /// </summary>
    private readonly IExceptionPolicy m_exceptionPolicy;
    private readonly IQueueItemProcessor m_queueRepair;
    /// <summary>
    /// Set only by DoInitialize or DoInitializeAsync, and read with the null-forgiving operator
    /// only on close paths guarded by m_isInitialized.
    /// </summary>
    private IMappersSessionTransactionMonitor? m_transactionMonitor;
    private bool m_isInitialized;

    /// <summary>
    /// Both dependencies are required; a null argument throws ArgumentNullException before any
    /// field is set.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected BaseMappersRepairDomainBehaviour(IExceptionPolicy exceptionPolicy, IQueueItemProcessor queueRepair)
    {
        m_exceptionPolicy = exceptionPolicy ?? throw new ArgumentNullException(nameof(exceptionPolicy));
        m_queueRepair = queueRepair ?? throw new ArgumentNullException(nameof(queueRepair));
    }

    public bool IsInitialized
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => m_isInitialized;
    }

    protected virtual void Initialize(IUnitOfWork unitOfWork)
    {
        if (unitOfWork == null)
        {
            throw new ArgumentNullException(nameof(unitOfWork));
        }

        // Resolves the monitor from the unit of work's mappers session and passes it to
        // DoInitialize, so a derived class that overrides DoInitialize still receives it from
        // here.
        DoInitialize(unitOfWork.MappersSession.GetTransactionMonitor());
    }

    protected virtual async ValueTask InitializeAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default)
    {
        if (unitOfWork == null)
        {
            throw new ArgumentNullException(nameof(unitOfWork));
        }

        var transactionMonitor = await unitOfWork.MappersSession.GetTransactionMonitorAsync(cancellationToken).ConfigureAwait(false);
        await DoInitializeAsync(transactionMonitor, cancellationToken).ConfigureAwait(false);
    }

    protected virtual void DoInitialize(IMappersSessionTransactionMonitor transactionMonitor)
    {
        // Only the first initialization takes effect: later calls keep the monitor already stored
        // and ignore the new one.
        if (m_isInitialized)
        {
            return;
        }

        m_transactionMonitor = transactionMonitor;
        m_isInitialized = true;
    }

    /// <summary>
    /// Completes synchronously and follows the same first-call-wins rule as DoInitialize.
    /// </summary>
    protected virtual ValueTask DoInitializeAsync(IMappersSessionTransactionMonitor transactionMonitor, CancellationToken cancellationToken = default)
    {
        if (m_isInitialized)
        {
            return ValueTask.CompletedTask;
        }

        m_transactionMonitor = transactionMonitor;
        m_isInitialized = true;
        return ValueTask.CompletedTask;
    }

    public ValueTask SaveAsync(IMappersSession mappersSession, CancellationToken cancellationToken = default)
    {
        return ValueTask.CompletedTask;
    }

    public void Save(IMappersSession mappersSession)
    {
    }

    public ValueTask CommitedAsync(UnitOfWorkStages value)
    {
        return ValueTask.CompletedTask;
    }

    public void Commited(UnitOfWorkStages value)
    {
    }

    /// <summary>
    /// Routing: not initialized goes to DoNotInitializedAsync, initialized with Success goes to
    /// DoCommitSuccessfulAsync, and every other stage, SuccessAfterRefresh included, goes to the
    /// repair path.
    /// </summary>
    public ValueTask CloseAsync(UnitOfWorkStages value)
    {
        if (m_isInitialized)
        {
            if (value != UnitOfWorkStages.Success)
            {
                return DoCommitNotSuccessfulAsync(value);
            }
                
            return DoCommitSuccessfulAsync();
        }

        return DoNotInitializedAsync();
    }

    public void Close(UnitOfWorkStages value)
    {
        if (m_isInitialized)
        {
            if (value != UnitOfWorkStages.Success)
            {
                DoCommitNotSuccessful(value);
            }
            else
            {
                DoCommitSuccessful();
            }
        }
        else
        {
            DoNotInitialized();
        }
    }

    protected virtual void DoCommitNotSuccessful(UnitOfWorkStages value)
    {
        // A fresh repair item is built on each call, before the attempt, so its QueueItem can
        // still be queued if the attempt fails.
        var queueItemRepair = NewQueueItemRepair(m_transactionMonitor!);
        // For SuccessAfterRefresh the item is processed; for every other non-success stage it is
        // rolled back.
        if (value == UnitOfWorkStages.SuccessAfterRefresh)
        {
            try
            {
                if (queueItemRepair.TryProcess(m_queueRepair))
                {
                    return;
                }
            }
            catch (Exception exp)
            {
                // The exception is reported and then treated like a false result, falling through
                // to the emergency queue; a throw from the policy is ignored so it cannot escape
                // Close.
                try
                {
                    m_exceptionPolicy.Notfy(exp);
                }
                catch
                {
                    // ignored
                }
            }
        }
        else
        {
            try
            {
                if (queueItemRepair.TryRollback(m_queueRepair))
                {
                    return;
                }
            }
            catch (Exception exp)
            {
                try
                {
                    m_exceptionPolicy.Notfy(exp);
                }
                catch
                {
                    // ignored
                }
            }
        }
        // Reached only when the attempt returned false or threw, since a true result returns early
        // above.
        m_queueRepair.AddEmergency(queueItemRepair.QueueItem);
    }

    protected virtual async ValueTask DoCommitNotSuccessfulAsync(UnitOfWorkStages value)
    {
        // Holds an exception from the attempt so it is reported through NotfyAsync after the try
        // block and then falls through to the emergency queue.
        Exception? le = null;
        var queueItemRepair = NewQueueItemRepair(m_transactionMonitor!);

        if (value == UnitOfWorkStages.SuccessAfterRefresh)
        {
            try
            {
                if (await queueItemRepair.TryProcessAsync(m_queueRepair).ConfigureAwait(false))
                {
                    return;
                }
            }
            catch (Exception exp)
            {
                le = exp;
            }

            if (le != null)
            {
                try
                {
                    await m_exceptionPolicy.NotfyAsync(le).ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                }
            }
        }
        else
        {
            try
            {
                if (await queueItemRepair.TryRollbackAsync(m_queueRepair).ConfigureAwait(false))
                {
                    return;
                }
            }
            catch (Exception exp)
            {
                le = exp;
            }

            if (le != null)
            {
                try
                {
                    await m_exceptionPolicy.NotfyAsync(le).ConfigureAwait(false);
                }
                catch
                {
                    // ignored
                }
            }
        }

        m_queueRepair.AddEmergency(queueItemRepair.QueueItem);
    }

    /// <summary>
    /// Called on every non-success close to build the item that carries the processing or rollback
    /// work.
    /// </summary>
    protected abstract IMappersQueueItemRepair NewQueueItemRepair(IMappersSessionTransactionMonitor transactionMonitor);

    protected abstract void DoCommitSuccessful();

    protected abstract ValueTask DoCommitSuccessfulAsync();

    protected abstract void DoNotInitialized();

    protected abstract ValueTask DoNotInitializedAsync();

    public abstract ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default);

    public abstract void Commit(IUnitOfWork unitOfWork);
}
