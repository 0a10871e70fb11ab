/*
 * Tests registers that list and count items by one or two contexts, shop and colour, and find them
 * by code, each over a different identities service. AddThree commits the same three items in each
 * test. Each test then asks its questions twice: first with the started service, then, after
 * identities.Stop, from storage. world.Mapper.Queries is read as a running total to tell the two
 * passes apart. The last two tests check how unknown contexts are answered with and without an
 * index, and that a register takes its proxy from a given factory and sets its decode delegate on
 * it.
 */
using Acme.Wattle.DomainObjects.DomainObjectsRegisters;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Stubs;

namespace Acme.Wattle.DomainObjects.Tests;

public class ContextRegistersTests
{
    /// <summary>
    /// Identities are sorted, so the assertions do not depend on the order in which a register
    /// enumerates.
    /// </summary>
    private static long[] Ids(IEnumerable<IDomainObject> items) => items.Select(item => item.Identity).Order().ToArray();

    /// <summary>
    /// The async sequence is read into a list first and then sorted the same way.
    /// </summary>
    private static async Task<long[]> Ids(IAsyncEnumerable<IDomainObject> items) => Ids(await items.ToListAsync());

    /// <summary>
    /// Items 1 (A, shop 1, red), 2 (B, shop 1, blue), 3 (C, shop 2, red), added in a committed unit of work.
    /// </summary>
    private static void AddThree(World world, IDomainObjectRegisterManagement register)
    {
        var unitOfWork = world.UnitOfWorks.Begin();
        world.Add(register, 1, "A", 1, "red");
        world.Add(register, 2, "B", 1, "blue");
        world.Add(register, 3, "C", 2, "red");
        unitOfWork.Commit();
        // A fresh unit of work becomes current, so the reads that follow do not run under the
        // committed one.
        world.UnitOfWorks.Begin();
    }

    private static void AssertListedByShopAndColor(IDomainObjectRegisterWithContext2<Item, int, string> register)
    {
        Assert.Equal(new long[] { 1, 2 }, Ids(register.GetEnumeratorByContext1(1)));
        Assert.Equal(1, register.GetObjectsCountByContext1(2));
        Assert.Equal(new long[] { 1, 3 }, Ids(register.GetEnumeratorByContext2("red")));
        Assert.Equal(1, register.GetObjectsCountByContext2("blue"));
    }

    private static void AssertFoundByCode(IDomainObjectRegisterWithAlternativeKey<Item, string> register)
    {
        Assert.Equal(3, register.FindByKey("C")?.Identity);
        Assert.True(register.ExistsByKey("B"));
    }

    [Fact]
    public void Two_contexts_list_and_count_the_committed_items_by_index_and_from_storage()
    {
        var world = new World();
        var identities = new IdentitiesWithContext2Service<int, string>();
        using var register = new ShopColorRegister(world, identities);
        register.Start();
        AddThree(world, register);

        // Pass 0 runs on the started service and expects no mapper query. Stop at the end of pass
        // 0 sends pass 1 to storage, where the running total must reach 4.
        for (var pass = 0; pass < 2; pass++)
        {
            AssertListedByShopAndColor(register);
            Assert.Equal(pass == 0 ? 0 : 4, world.Mapper.Queries);
            identities.Stop();
        }
    }

    [Fact]
    public void Two_contexts_and_a_key_list_count_and_find_the_committed_items()
    {
        var world = new World();
        var identities = new IdentitiesWithContext2WithAlternativeKeyService<string, int, string>();
        using var register = new ShopColorCodeRegister(world, identities);
        register.Start();
        AddThree(world, register);

        // Same two passes. After pass 1 the total is again expected to be 4, with the two key
        // lookups made alongside the four context calls.
        for (var pass = 0; pass < 2; pass++)
        {
            AssertListedByShopAndColor(register);
            AssertFoundByCode(register);
            Assert.Equal(pass == 0 ? 0 : 4, world.Mapper.Queries);
            identities.Stop();
        }
    }

    [Fact]
    public void A_context_and_a_key_list_count_and_find_the_committed_items()
    {
        var world = new World();
        var identities = new IdentitiesWithContextWithAlternativeKeyService<string, int>();
        using var register = new ShopCodeRegister(world, identities);
        register.Start();
        AddThree(world, register);

        // One context list and one count, with the key lookups, bring the total after the storage
        // pass to 2.
        for (var pass = 0; pass < 2; pass++)
        {
            Assert.Equal(new long[] { 1, 2 }, Ids(register.GetEnumeratorByContext(1)));
            Assert.Equal(1, register.GetObjectsCountByContext(2));
            AssertFoundByCode(register);
            Assert.Equal(pass == 0 ? 0 : 2, world.Mapper.Queries);
            identities.Stop();
        }
    }

    [Fact]
    public async Task The_context_index_answers_when_ready_and_storage_otherwise()
    {
        var world = new World();
        var identities = new IdentitiesWithContext2Service<int, string>();
        using var indexed = new ShopColorRegister(world, identities);
        indexed.Start();
        AddThree(world, indexed);

        // Shop 9 and green hold nothing. The ready index is expected to answer empty and zero for
        // them, and, together with the known contexts, to leave the mapper unqueried.
        Assert.Empty(indexed.GetEnumeratorByContext1(9));
        Assert.Empty(await indexed.GetEnumeratorByContext2Async("green").ToListAsync());
        Assert.Equal(0, indexed.GetObjectsCountByContext1(9));
        Assert.Equal(0, await indexed.GetObjectsCountByContext2Async("green"));
        Assert.Equal(new long[] { 1, 2 }, await Ids(indexed.GetEnumeratorByContext1Async(1)));
        Assert.Equal(2, await indexed.GetObjectsCountByContext2Async("red"));
        Assert.Equal(0, world.Mapper.Queries);

        // Without a service, each of the three calls is expected to cost one mapper query, the
        // unknown shop 9 included.
        using var plain = new ShopColorRegister(world, null);
        Assert.Equal(new long[] { 1, 3 }, await Ids(plain.GetEnumeratorByContext2Async("red")));
        Assert.Equal(2, await plain.GetObjectsCountByContext1Async(1));
        Assert.Empty(plain.GetEnumeratorByContext1(9));
        Assert.Equal(3, world.Mapper.Queries);
    }

    [Fact]
    public void The_context_and_key_proxy_comes_from_the_given_factory_and_gets_the_decode_delegate()
    {
        var world = new World();
        var made = new ShopCodeProxy();
        using var withFactory = new ShopCodeRegister(world, null, () => made);
        using var plain = new ShopCodeRegister(world, null);

        // Create is expected to return the factory's proxy itself, with the register's decode
        // delegate set on it. For a row with code A and shop 7 the delegate yields (A, 7): the
        // key, then the context.
        Assert.Same(made, withFactory.Create());
        Assert.Equal(("A", 7), made.Decode!(new Item(new ItemRow(1, "A", 7, "red"))));
        // Without a factory, Create builds a plain proxy of exactly this type.
        Assert.IsType<AltProxyDomainObjectRegisterWithContextWithAlternativeKey<Item, string, int>>(plain.Create());
    }

    /// <summary>
    /// Subclassed only to read the protected decode field from the test.
    /// </summary>
    private sealed class ShopCodeProxy : AltProxyDomainObjectRegisterWithContextWithAlternativeKey<Item, string, int>
    {
        public Func<IDomainObject, (string, int)>? Decode => m_decodeDomainObject;
    }
}
