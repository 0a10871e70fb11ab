/*
 * Tests an item register found by an alternative key, built by CodeRegister over the Code column
 * with an identities service or with null. Each test builds its own World: world.Add runs inside a
 * unit of work, while world.Insert and world.Mapper.Delete change the rows the mapper finds
 * without one, and identities.Add fills only the service. The tests expect a started service to
 * answer key and identity lookups on its own. A service that is absent or not started sends key
 * lookups to the key cache and then to the mapper, and the register's Start, Stop and Dispose
 * reach the service.
 */
using Acme.Wattle.Stubs;

namespace Acme.Wattle.DomainObjects.Tests;

public class AlternativeKeyRegisterTests
{
    private static ItemRegister<string> CodeRegister(World world, IdentitiesWithAlternativeKeyService<string>? identities)
        => new(world, identities, "Code", item => item.Row.Code);

    [Fact]
    public void An_item_added_in_a_committed_unit_of_work_is_found_by_its_key_and_one_rolled_back_is_not()
    {
        var world = new World();
        using var register = CodeRegister(world, new IdentitiesWithAlternativeKeyService<string>());
        register.Start();

        // Each Begin makes a new current unit of work: A is added in one that commits, B in one
        // that rolls back.
        var unitOfWork = world.UnitOfWorks.Begin();
        world.Add(register, 1, "A");
        unitOfWork.Commit();
        unitOfWork = world.UnitOfWorks.Begin();
        world.Add(register, 2, "B");
        unitOfWork.Rollback();
        // A third, empty unit of work becomes current, so the lookups below do not run under the
        // rolled-back one.
        world.UnitOfWorks.Begin();

        // Only the committed item is expected: A resolves to identity 1, and B is neither found
        // nor reported as existing.
        Assert.Equal(1, register.FindByKey("A")?.Identity);
        Assert.Null(register.FindByKey("B"));
        Assert.False(register.ExistsByKey("B"));
    }

    [Fact]
    public async Task A_started_identities_service_answers_first_and_its_NotFound_ends_the_search()
    {
        var world = new World();
        var identities = new IdentitiesWithAlternativeKeyService<string>();
        using var register = CodeRegister(world, identities);
        register.Start();
        // Both rows are stored, but the started service knows only B with identity 2, so the
        // service and the mapper disagree about A.
        world.Insert(1, "A");
        world.Insert(2, "B");
        identities.Add(2, "B");

        // The service's not-found for A is expected to end the search on every path, sync and
        // async, even though the mapper holds a row for A.
        Assert.Null(register.FindByKey("A"));
        Assert.Null(await register.FindByKeyAsync("A"));
        Assert.False(register.ExistsByKey("A"));
        Assert.False(await register.ExistsByKeyAsync("A"));
        Assert.Equal(2, register.FindByKey("B")?.Identity);
        Assert.Equal(2, (await register.FindByKeyAsync("B"))?.Identity);
        // None of the six lookups is expected to add a mapper query.
        Assert.Equal(0, world.Mapper.Queries);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Without_a_ready_service_the_key_cache_is_asked_then_the_mapper(bool withService)
    {
        var world = new World();
        // Neither case calls Start, so in the true case the service is present but not ready.
        using var register = CodeRegister(world, withService ? new IdentitiesWithAlternativeKeyService<string>() : null);
        world.Insert(1, "A");

        Assert.Equal(1, register.FindByKey("A")?.Identity);
        Assert.Equal(1, (await register.FindByKeyAsync("A"))?.Identity);
        Assert.True(register.ExistsByKey("A"));
        // One query for three lookups: the first FindByKey asks the mapper, and the later two are
        // expected to be answered from the key cache.
        Assert.Equal(1, world.Mapper.Queries);

        // Row 1 is deleted and A now belongs to row 3, so any identity cached for A points at a
        // missing row. The register is expected to pass over it and return 3, and then 4 the same
        // way on the async path.
        world.Mapper.Delete(1);
        world.Insert(3, "A");
        Assert.Equal(3, register.FindByKey("A")?.Identity);
        world.Mapper.Delete(3);
        world.Insert(4, "A");
        Assert.Equal(4, (await register.FindByKeyAsync("A"))?.Identity);
        // A key that no source holds gives false.
        Assert.False(await register.ExistsByKeyAsync("Z"));
    }

    [Fact]
    public async Task Find_and_Exists_by_identity_ask_the_service_then_the_data_mapper()
    {
        var world = new World();
        var identities = new IdentitiesWithAlternativeKeyService<string>();
        using var withService = CodeRegister(world, identities);
        // The same world backs a register with a started service and one without any, so their
        // answers can be compared.
        using var withoutService = CodeRegister(world, null);
        withService.Start();
        // Row 1 is stored but unknown to the service; identity 5 is known to the service but has
        // no stored row.
        world.Insert(1, "A");
        identities.Add(5, "E");

        // The service's not-found for 1 is expected to end the search for Find and Exists alike,
        // so stored row 1 is never reached.
        Assert.Null(withService.Find(1));
        Assert.Null(await withService.FindAsync(1));
        Assert.False(withService.Exists(1));
        Assert.False(await withService.ExistsAsync(1));
        // Exists for 5 is expected to take the service's answer alone. Find for 5 still needs the
        // row from the data mapper and so gives null.
        Assert.True(withService.Exists(5));
        Assert.True(await withService.ExistsAsync(5));
        Assert.Null(withService.Find(5));

        // Without a service every call goes to the data mapper: row 1 is found, and 5, which has
        // no row, does not exist.
        Assert.Equal(1, withoutService.Find(1)?.Identity);
        Assert.Equal(1, (await withoutService.FindAsync(1))?.Identity);
        Assert.True(withoutService.Exists(1));
        Assert.False(await withoutService.ExistsAsync(5));
    }

    [Fact]
    public void Start_and_Stop_reach_the_service_and_Dispose_releases_it_with_the_key_cache()
    {
        var world = new World();
        var identities = new IdentitiesWithAlternativeKeyService<string>();
        // Built without using, because the test calls Dispose itself and then reads the register's
        // properties.
        var register = CodeRegister(world, identities);

        // The register's GlobalIsReady is expected to follow the service both ways. Starting the
        // register starts the service, stopping the service makes the register not ready, and
        // stopping the register stops the service.
        register.Start();
        Assert.True(identities.GlobalIsReady);
        Assert.True(register.GlobalIsReady);
        identities.Stop();
        Assert.False(register.GlobalIsReady);
        identities.Start();
        register.Stop();
        Assert.False(identities.GlobalIsReady);

        // Dispose is expected to drop the register's references to both the service and the key
        // cache.
        register.Dispose();
        Assert.Null(register.IdentitiesService);
        Assert.Null(register.DomainObjectsByKey);
    }

    [Fact]
    public async Task The_mapper_key_methods_are_bound_when_the_register_is_built()
    {
        var world = new World();
        // The key name Colour is expected to fail with MissingMethodException in the constructor,
        // so the mapper's key methods are bound when the register is built, not at the first find.
        Assert.Throws<MissingMethodException>(() => new ItemRegister<string>(world, null, "Colour", item => item.Row.Color));

        using var byCode = CodeRegister(world, null);
        // An InvalidOperationException raised while looking up the key broken is expected to reach
        // the caller on both paths.
        Assert.Throws<InvalidOperationException>(() => byCode.FindByKey("broken"));
        await Assert.ThrowsAsync<InvalidOperationException>(async () => await byCode.FindByKeyAsync("broken"));

        // A two-part ShopCode key tells apart two rows that share code A: (2, A) finds identity 2
        // and (3, A) finds nothing.
        using var byShopCode = new ItemRegister<ShopCode>(world, null, "ShopCode", item => new ShopCode(item.Row.Shop, item.Row.Code));
        world.Insert(1, "A", shop: 1);
        world.Insert(2, "A", shop: 2);
        Assert.Equal(2, byShopCode.FindByKey(new ShopCode(2, "A"))?.Identity);
        Assert.False(await byShopCode.ExistsByKeyAsync(new ShopCode(3, "A")));
    }
}
