/*
 * Runs one callback when the unit of work closes and ignores the commit, save and committed
 * stages. The callback is detached before it is invoked, so each assigned Action runs at most
 * once, even if Close or CloseAsync is called again or the callback throws.
 */
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public class DomainBehaviourEndUnitOfWorkIntercepter: IDomainBehaviour
{
    public Action? Action;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DomainBehaviourEndUnitOfWorkIntercepter()
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DomainBehaviourEndUnitOfWorkIntercepter(Action action)
    {
        if (action == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(action));
        }

        Action = action;
    }

    public void Commit(IUnitOfWork unitOfWork)
    {
    }

    public void Save(IMappersSession mappersSession)
    {
    }

    public void Commited(UnitOfWorkStages value)
    {
    }

    public void Close(UnitOfWorkStages value)
    {
        try
        {
            // Read and cleared before the invoke, so an exception from the callback still leaves
            // Action null.
            var temp = Action;
            Action = null;
            temp?.Invoke();
        }
        catch (TargetInvocationException tie)
        {
            // A TargetInvocationException is unwrapped and its inner exception rethrown with its
            // original stack trace; without an inner exception the wrapper itself is rethrown.
            // Other exceptions pass through unchanged.
            if (tie.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            }

            ExceptionDispatchInfo.Capture(tie).Throw();
            throw;
        }
    }

    public ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default)
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask SaveAsync(IMappersSession mappersSession, CancellationToken cancellationToken = default)
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask CommitedAsync(UnitOfWorkStages value)
    {
        return ValueTask.CompletedTask;
    }

    public ValueTask CloseAsync(UnitOfWorkStages value)
    {
        // Runs the callback synchronously and returns a completed ValueTask, so a callback
        // exception is thrown from CloseAsync itself rather than carried in the returned task.
        try
        {
            var temp = Action;
            Action = null;
            temp?.Invoke();
            return ValueTask.CompletedTask;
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
}
