/*
 * Implements the verify, success and fail hooks of BaseDomainBehaviourWithConfirmation. Callers
 * configure it through the Set methods, which either take a synchronous and an asynchronous
 * callback or build the asynchronous one from a single Action. Each callback slot can be filled
 * only once; a second attempt throws an internal exception. Verification goes through the injected
 * IUnitOfWorkCommitVerifying under one session id that stays fixed after its first use. Unset
 * callbacks are skipped, and a TargetInvocationException from a synchronous callback is unwrapped
 * to its inner exception.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

using Acme.Wattle.Common.Exceptions;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public class DomainBehaviourWithConfirmation: BaseDomainBehaviourWithConfirmation, IDomainBehaviourWithConfirmation
{
    public const byte DefaultMaxCountTryAndSkipVerify = 1;
    /// <summary>
    /// Used by both DoVerify and DoVerifyAsync, always with the same session id.
    /// </summary>
    private readonly IUnitOfWorkCommitVerifying m_verify;
    private Action? m_doSuccessful;
    private Action? m_doFail;
    private Func<ValueTask>? m_doSuccessfulAsync;
    private Func<ValueTask>? m_doFailAsync;
    /// <summary>
    /// Created lazily on the first verification and then reused, so every verification from this
    /// instance carries the same id.
    /// </summary>
    private Guid? m_sessionId;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DomainBehaviourWithConfirmation(IExceptionPolicy exceptionPolicy, IMappers mappers, IQueueItemProcessor queueRepair, IUnitOfWorkCommitVerifying verify)
        : base(exceptionPolicy, mappers, queueRepair)
    {
        if (verify == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(verify));
        }

        m_verify = verify;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetAny(Action action, Func<ValueTask> actionAsync)
    {
        if (action == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(action));
        }

        if (actionAsync == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(actionAsync));
        }

        if (m_doSuccessful != null || m_doSuccessfulAsync != null || m_doFail != null || m_doFailAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doSuccessful = action;
        m_doSuccessfulAsync = actionAsync;
        m_doFail = action;
        m_doFailAsync = actionAsync;
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetAnyAll(Action action)
    {
        if (action == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(action));
        }

        if (m_doSuccessful != null || m_doSuccessfulAsync != null || m_doFail != null || m_doFailAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doSuccessful = action;
        // The wrapper reads m_doSuccessful when it runs, not the action captured here. It runs
        // that callback synchronously and returns a completed ValueTask, so exceptions surface
        // from the call itself.
        m_doSuccessfulAsync = () =>
        {
            try
            {
                m_doSuccessful?.Invoke();
            }
            catch (TargetInvocationException tie)
            {
                if (tie.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                }

                ExceptionDispatchInfo.Capture(tie).Throw();
                throw;
            }

            return ValueTask.CompletedTask;
        };
        m_doFail = action;
        m_doFailAsync = () =>
        {
            try
            {
                m_doFail?.Invoke();
            }
            catch (TargetInvocationException tie)
            {
                if (tie.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                }

                ExceptionDispatchInfo.Capture(tie).Throw();
                throw;
            }

            return ValueTask.CompletedTask;
        };
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetSuccessful(Action successful, Func<ValueTask> successfulAsync)
    {
        if (successful == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(successful));
        }

        if (successfulAsync == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(successfulAsync));
        }

        if (m_doSuccessful != null || m_doSuccessfulAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doSuccessful = successful;
        m_doSuccessfulAsync = successfulAsync;
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetSuccessfulAll(Action successful)
    {
        if (successful == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(successful));
        }

        if (m_doSuccessful != null || m_doSuccessfulAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doSuccessful = successful;
        m_doSuccessfulAsync = () =>
        {
            try
            {
                m_doSuccessful?.Invoke();
            }
            catch (TargetInvocationException tie)
            {
                if (tie.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                }

                ExceptionDispatchInfo.Capture(tie).Throw();
                throw;
            }

            return ValueTask.CompletedTask;
        };
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetFail(Action fail, Func<ValueTask> failAsync)
    {
        if (fail == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(fail));
        }

        if (failAsync == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(failAsync));
        }

        if (m_doFail != null || m_doFailAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doFail = fail;
        m_doFailAsync = failAsync;
        return this;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public IDomainBehaviourWithConfirmation SetFailAll(Action fail)
    {
        if (fail == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(fail));
        }

        if (m_doFail != null || m_doFailAsync != null)
        {
            WattleThrowsHelper.ThrowInternalException("Поведение уже определено.");
        }

        m_doFail = fail;
        m_doFailAsync = () =>
        {
            try
            {
                m_doFail?.Invoke();
            }
            catch (TargetInvocationException tie)
            {
                if (tie.InnerException != null)
                {
                    ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
                }

                ExceptionDispatchInfo.Capture(tie).Throw();
                throw;
            }

            return ValueTask.CompletedTask;
        };
        return this;
    }

    protected override UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession)
    {
        // The id is generated on first use rather than in the constructor; both verify paths share
        // this nullable field, so whichever runs first fixes the id.
        if (m_sessionId == null)
        {
            m_sessionId = Guid.NewGuid();
        }

        return m_verify.Verify(m_sessionId.Value, mappersSession);
    }

    protected override ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession)
    {
        if (m_sessionId == null)
        {
            m_sessionId = Guid.NewGuid();
        }

        return m_verify.VerifyAsync(m_sessionId.Value, mappersSession);
    }

    protected override void DoSuccessful()
    {
        try
        {
            // Skipped when no success callback was set; a TargetInvocationException is rethrown as
            // its inner exception with the original stack trace kept.
            m_doSuccessful?.Invoke();
        }
        catch (TargetInvocationException tie)
        {
            if (tie.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            }

            ExceptionDispatchInfo.Capture(tie).Throw();
            throw;
        }
    }

    protected override ValueTask DoSuccessfulAsync()
    {
        // With no async callback set, this returns a completed ValueTask; otherwise the callback's
        // own ValueTask is returned without being awaited here.
        return m_doSuccessfulAsync?.Invoke() ?? ValueTask.CompletedTask;
    }

    protected override void DoFail()
    {
        try
        {
            // Same unwrapping as DoSuccessful, applied to the failure callback.
            m_doFail?.Invoke();
        }
        catch (TargetInvocationException tie)
        {
            if (tie.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            }

            ExceptionDispatchInfo.Capture(tie).Throw();
            throw;
        }
    }

    protected override ValueTask DoFailAsync()
    {
        return m_doFailAsync?.Invoke() ?? ValueTask.CompletedTask;
    }
}
