/*
 * Runs the same unit-of-work scenarios against four register shapes, each built over a fresh World
 * and chosen by a string kind. Every scenario starts the register, commits a first item, then
 * drives more units of work through IDomainObjectRegisterManagement and checks Exists after each
 * step.
 */
using Acme.Wattle.DomainObjects.DomainObjectsRegisters;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Stubs;

namespace Acme.Wattle.DomainObjects.Tests;

/// <summary>
/// What every register does with the unit of work: adds seen at once and undone on rollback,
/// removals done on commit, and the mapper option that turns commit verification off.
/// </summary>
public class RegistersInUnitOfWorkTests
{
    /// <summary>
    /// Any kind other than the first three, including "context-key", gives the shop-and-code
    /// register.
    /// </summary>
    private static DomainObjectRegisterStateless Create(World world, string kind) => kind switch
    {
        "key" => new ItemRegister<string>(world, new IdentitiesWithAlternativeKeyService<string>(), "Code", item => item.Row.Code),
        "context2" => new ShopColorRegister(world, new IdentitiesWithContext2Service<int, string>()),
        "context2-key" => new ShopColorCodeRegister(world, new IdentitiesWithContext2WithAlternativeKeyService<string, int, string>()),
        _ => new ShopCodeRegister(world, new IdentitiesWithContextWithAlternativeKeyService<string, int>())
    };

    [Theory]
    [InlineData("key")]
    [InlineData("context2")]
    [InlineData("context2-key")]
    [InlineData("context-key")]
    public async Task An_add_is_seen_at_once_and_undone_by_rollback_and_a_removal_waits_for_commit(string kind)
    {
        var world = new World();
        using var register = Create(world, kind);
        var management = (IDomainObjectRegisterManagement)register;
        register.Start();

        var unitOfWork = world.UnitOfWorks.Begin();
        var kept = world.Add(management, 1, "A");
        // Item 1 is committed here so the later units of work have a committed object to remove.
        unitOfWork.Commit();

        unitOfWork = world.UnitOfWorks.Begin();
        world.Add(management, 2, "B");
        // The async add takes an item written with Insert, so both add paths run in the same unit
        // of work.
        await management.AddDomainObjectAsync(world.Insert(3, "C"));
        Assert.True(register.Exists(2));
        Assert.True(register.Exists(3));
        // After rollback neither item 2 nor item 3 is reported, whichever add path wrote it.
        unitOfWork.Rollback();
        Assert.False(register.Exists(2));
        Assert.False(register.Exists(3));

        unitOfWork = world.UnitOfWorks.Begin();
        management.RemoveDomainObject(kept);
        // Rolling back the removal leaves item 1 in place.
        unitOfWork.Rollback();
        Assert.True(register.Exists(1));

        unitOfWork = world.UnitOfWorks.Begin();
        management.RemoveDomainObject(kept);
        // Before commit the removal is still pending, so item 1 still exists.
        Assert.True(register.Exists(1));
        unitOfWork.Commit();
        Assert.False(register.Exists(1));
    }

    [Theory]
    [InlineData("key", MapperOptions.DisableGuarantyWritePolicy)]
    [InlineData("context2", MapperOptions.ReadOnly)]
    [InlineData("context2-key", MapperOptions.IsNotNeedNullVerify)]
    [InlineData("context-key", MapperOptions.NoUnitOfWork)]
    public void The_mapper_option_each_register_checks_leaves_an_uncertain_commit_unverified(string kind, MapperOptions option)
    {
        // With the paired option the removed item is still reported after the erroring commit;
        // with no option it is gone.
        Assert.False(RemovedAfterCommitError(new World(option), kind));
        Assert.True(RemovedAfterCommitError(new World(), kind));
    }

    /// <summary>
    /// Removes an item in a unit of work whose commit applies and then reports an error.
    /// </summary>
    private static bool RemovedAfterCommitError(World world, string kind)
    {
        using var register = Create(world, kind);
        register.Start();
        var unitOfWork = world.UnitOfWorks.Begin();
        var item = world.Add((IDomainObjectRegisterManagement)register, 1, "A");
        unitOfWork.Commit();

        unitOfWork = world.UnitOfWorks.Begin();
        ((IDomainObjectRegisterManagement)register).RemoveDomainObject(item);
        // Set after the removal and just before Commit, so only this second commit reports the
        // error; the first commit ran without it.
        world.Session.CommitError = new IOException("connection dropped after commit");
        unitOfWork.Commit();

        // True when the register no longer reports item 1 after the erroring commit.
        return !register.Exists(1);
    }
}
