/*
 * Tests the end-of-unit-of-work behaviours: the disposer, which releases the object it was given
 * when the unit of work closes, and the intercepter, which runs an action at that point. Resource
 * and AsyncResource count which dispose path ran.
 */
using Acme.Wattle.DomainObjects.DomainBehaviours;
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.DomainObjects.Tests;

public class DomainBehaviourEndUnitOfWorkTests
{
    [Fact]
    public async Task Disposer_disposes_its_instance_when_the_unit_of_work_closes()
    {
        var plain = new Resource();
        new DomainBehaviourEndUnitOfWorkDisposer(plain).Close(UnitOfWorkStages.Fail);
        Assert.Equal(1, plain.Disposed);

        var asyncResource = new AsyncResource();
        // AsyncResource has both Dispose and DisposeAsync. Two CloseAsync calls are expected to
        // use only DisposeAsync, and only once.
        var disposer = new DomainBehaviourEndUnitOfWorkDisposer(asyncResource);
        await disposer.CloseAsync(UnitOfWorkStages.Success);
        await disposer.CloseAsync(UnitOfWorkStages.Success);
        Assert.Equal((0, 1), (asyncResource.Disposed, asyncResource.DisposedAsync));
    }

    [Fact]
    public async Task Intercepter_runs_its_action_once_across_Close_and_CloseAsync()
    {
        var calls = 0;
        var intercepter = new DomainBehaviourEndUnitOfWorkIntercepter(() => calls++);

        // Close followed by CloseAsync, each with a different stage, still runs the action a
        // single time.
        intercepter.Close(UnitOfWorkStages.Success);
        await intercepter.CloseAsync(UnitOfWorkStages.Fail);

        Assert.Equal(1, calls);
    }

    private class Resource : IDisposable
    {
        public int Disposed;

        public void Dispose() => Disposed++;
    }

    private sealed class AsyncResource : Resource, IAsyncDisposable
    {
        public int DisposedAsync;

        public ValueTask DisposeAsync()
        {
            DisposedAsync++;
            return ValueTask.CompletedTask;
        }
    }
}
