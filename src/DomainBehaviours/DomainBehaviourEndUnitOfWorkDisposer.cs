/*
 * Disposes a held object when the unit of work closes and does nothing at the commit, save and
 * committed stages.
 */
using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;
using Acme.Wattle.Utils;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

public class DomainBehaviourEndUnitOfWorkDisposer: IDomainBehaviour
{
    /// <summary>
    /// Public field so it can be assigned after the parameterless constructor; it is passed by ref
    /// to SilentDisposeAndFree on close.
    /// </summary>
    public IDisposable? Instance;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DomainBehaviourEndUnitOfWorkDisposer()
    {
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public DomainBehaviourEndUnitOfWorkDisposer(IDisposable instance)
    {
        if (instance == null)
        {
            ThrowsHelper.ThrowArgumentNullException(nameof(instance));
        }

        Instance = instance;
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
        CommonWattleExtensions.SilentDisposeAndFree(ref Instance);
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
        // An IAsyncDisposable instance is cleared first and then disposed asynchronously, so a
        // repeat close does not reach it again; any other instance goes through the synchronous
        // helper and the call completes at once.
        if (Instance is IAsyncDisposable instance)
        {
            Instance = null;
            return instance.SilentDisposeAsync();
        }

        CommonWattleExtensions.SilentDisposeAndFree(ref Instance);
        return ValueTask.CompletedTask;
    }
}
