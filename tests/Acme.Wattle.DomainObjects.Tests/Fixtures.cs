/*
 * Builds an in-memory application around the register framework for the tests. Item rows live in
 * one dictionary in ItemMapper, each tagged with the mappers session of the unit of work that
 * wrote it. World wires that mapper into the mappers service and the unit-of-work provider that
 * every register here receives. Each register passes the same World services to a framework base,
 * gives a selector that reads key and context values from the item's row, and answers key and
 * context lookups by filtering the mapper's rows. A row whose session rolled back drops out of
 * every mapper query, and that is how a rollback becomes visible to registers.
 */
using Acme.Wattle.Common.DomainObjects;
using Acme.Wattle.DomainObjects.DomainObjectsRegisters;
using Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices;
using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

namespace Acme.Wattle.DomainObjects.Tests;

/// <summary>
/// The stored row, handed around as IMapperDto: Id is the identity, Code is the alternative key,
/// and Shop and Color are the contexts the registers below filter on.
/// </summary>
public sealed record ItemRow(long Id, string Code, int Shop, string Color) : IMapperDto;

/// <summary>
/// Domain object over one row; Identity is the row's Id, and register selectors cast to Item to
/// read keys and contexts from Row.
/// </summary>
public sealed class Item(ItemRow row) : IDomainObject
{
    public long Identity => row.Id;

    public ItemRow Row => row;
}

/// <summary>
/// Composite key naming the row properties Shop and Code through the index attribute; ItemMapper
/// has ExistsByShopCode and GetByShopCode for this pair, as it has ExistsByCode and GetByCode for a
/// code key.
/// </summary>
[AlternativeKeyIndex(nameof(Shop), nameof(Code))]
public readonly record struct ShopCode(int Shop, string Code);

/// <summary>
/// The application's mapper: rows visible unless the session that wrote them rolled back; it counts the
/// storage queries by key and context.
/// </summary>
public sealed class ItemMapper : IMapper, IDomainObjectDataMapper, IDomainObjectDataActivator
{
    /// <summary>
    /// Rows by Id with the session that wrote each one; inserting an existing Id replaces both the
    /// row and its session, and Delete drops the entry whatever its session.
    /// </summary>
    private readonly Dictionary<long, (ItemRow Row, MappersSession Session)> m_rows = new();

    public MapperOptions Options { get; set; }

    /// <summary>
    /// Incremented once per Rows call, so key and context lookups are counted, but Get by identity
    /// is not.
    /// </summary>
    public int Queries { get; private set; }

    /// <summary>
    /// The session is cast to the concrete MappersSession so that its State can be read on every
    /// later query; any other session type fails the cast.
    /// </summary>
    public void Insert(IMappersSession session, ItemRow row) => m_rows[row.Id] = (row, (MappersSession)session);

    public void Delete(long id) => m_rows.Remove(id);

    public IEnumerable<ItemRow> Rows(Func<ItemRow, bool> where)
    {
        Queries++;
        // Rows from rolled-back sessions are dropped before the caller's predicate runs, and
        // ToList takes the result at call time. For example, with row 1 written in a committed
        // session and row 2 in a rolled-back one, Rows(r => true) gives only row 1.
        return m_rows.Values.Where(row => row.Session.State != MappersSession.TransactionState.RolledBack).Select(row => row.Row).Where(where).ToList();
    }

    /// <summary>
    /// Applies the same rollback rule as Rows but through a direct dictionary lookup; a missing id
    /// and a rolled-back writer both give null.
    /// </summary>
    public IMapperDto? Get(IMappersSession session, long identity) => m_rows.TryGetValue(identity, out var row) && row.Session.State != MappersSession.TransactionState.RolledBack ? row.Row : null;

    public ValueTask<IMapperDto?> GetAsync(IMappersSession session, long identity, CancellationToken cancellationToken = default) => ValueTask.FromResult(Get(session, identity));

    /// <summary>
    /// Casts back to ItemRow, so only DTOs of this row type can be loaded.
    /// </summary>
    public IDomainObject LoadObject(IMapperDto data) => new Item((ItemRow)data);

    public bool ExistsByCode(IMappersSession session, string code) => GetByCode(session, code) != null;

    public ValueTask<bool> ExistsByCodeAsync(IMappersSession session, string code, CancellationToken cancellationToken) => ValueTask.FromResult(ExistsByCode(session, code));

    /// <summary>
    /// The code "broken" throws instead of querying, so a test can drive a storage failure through
    /// any code lookup; ExistsByCode and the async variants inherit this because they call here.
    /// </summary>
    public IMapperDto? GetByCode(IMappersSession session, string code)
        => code == "broken" ? throw new InvalidOperationException("storage failed") : Rows(row => row.Code == code).FirstOrDefault();

    public ValueTask<IMapperDto?> GetByCodeAsync(IMappersSession session, string code, CancellationToken cancellationToken) => ValueTask.FromResult(GetByCode(session, code));

    public bool ExistsByShopCode(IMappersSession session, int shop, string code) => GetByShopCode(session, shop, code) != null;

    public ValueTask<bool> ExistsByShopCodeAsync(IMappersSession session, int shop, string code, CancellationToken cancellationToken) => ValueTask.FromResult(ExistsByShopCode(session, shop, code));

    /// <summary>
    /// Both parts must match, so the same code in another shop is not found.
    /// </summary>
    public IMapperDto? GetByShopCode(IMappersSession session, int shop, string code) => Rows(row => row.Shop == shop && row.Code == code).FirstOrDefault();

    public ValueTask<IMapperDto?> GetByShopCodeAsync(IMappersSession session, int shop, string code, CancellationToken cancellationToken) => ValueTask.FromResult(GetByShopCode(session, shop, code));
}

/// <summary>
/// The framework's services as the application would wire them, from the stand-ins.
/// </summary>
public sealed class World
{
    /// <summary>
    /// One mapper per World, shared by every register built from it, so a row written for one
    /// register is seen by all of them.
    /// </summary>
    public readonly ItemMapper Mapper = new();
    public readonly ExceptionPolicy ExceptionPolicy = new();
    public readonly QueueItemProcessor Queue = new();
    public readonly Stubs.Mappers Mappers;
    public readonly UnitOfWorkProvider UnitOfWorks;

    /// <summary>
    /// The options given here become the mapper's options for the whole World; the default None is
    /// the baseline the option tests compare against.
    /// </summary>
    public World(MapperOptions options = MapperOptions.None)
    {
        Mapper.Options = options;
        Mappers = new Stubs.Mappers(Mapper);
        UnitOfWorks = new UnitOfWorkProvider(Mappers, ExceptionPolicy, Queue);
    }

    /// <summary>
    /// Writes the row and adds its object to the register in the current unit of work.
    /// </summary>
    public Item Add(IDomainObjectRegisterManagement register, long id, string code, int shop = 1, string color = "red")
    {
        var item = Insert(id, code, shop, color);
        register.AddDomainObject(item);
        return item;
    }

    /// <summary>
    /// Writes the row in the current unit of work, without the register.
    /// </summary>
    public Item Insert(long id, string code, int shop = 1, string color = "red")
    {
        var row = new ItemRow(id, code, shop, color);
        // The row is tagged with the current unit of work's session, so rolling that unit of work
        // back hides it from Rows and Get.
        Mapper.Insert(UnitOfWorks.Instance.MappersSession, row);
        return new Item(row);
    }

    /// <summary>
    /// The current unit of work's session as the concrete type, so tests can set CommitError on it
    /// before a commit.
    /// </summary>
    public MappersSession Session => (MappersSession)UnitOfWorks.Instance.MappersSession;
}

/// <summary>
/// Register by code (or by any key the mapper has methods for), as an application derives it.
/// </summary>
public sealed class ItemRegister<TKey>(World world, IIdentitiesWithAlternativeKeyService<TKey>? identities, string keyName, Func<Item, TKey> key)
    : DomainObjectRegisterWithAlternativeKeyStatelessDefault<Item, TKey, ItemMapper>(
        Guid.NewGuid(), "Items", world.Mapper, world.Mapper, new DomainObjectActivator(), TimeSpan.FromSeconds(1),
        new ReadOnlyDomainObjectsMemoryCache(), world.Mappers, new TimeService(), new WorkflowExceptionPolicy(), world.ExceptionPolicy,
        world.UnitOfWorks, NullLogger.Instance, new MemoryCacheSlim<long, TKey>(), identities!, world.Mapper, keyName,
        domainObject => key((Item)domainObject), new CommitVerifyingFactory(world.UnitOfWorks))
    where TKey : notnull
{
    /// <summary>
    /// Each instance gets a new Guid, a one-second TimeSpan and its own caches, while mapper,
    /// mappers, exception policy and unit-of-work provider come from the World; the null-forgiving
    /// operator on identities does nothing at run time, so a null service reaches the base
    /// unchanged.
    /// </summary>
    protected override AltProxyDomainObjectRegisterWithAlternativeKey<Item, TKey> DoCreateProxy() => new();
}

/// <summary>
/// Register with two contexts, shop and color, read from the item's row. It declares
/// IDomainObjectRegisterManagement itself, and the tests cast every register to that interface.
/// </summary>
public sealed class ShopColorRegister(World world, IIdentitiesWithContext2Service<int, string>? identities)
    : DomainObjectRegisterWithContext2Stateless<Item, int, string, ItemRow, ItemMapper>(
        Guid.NewGuid(), "Items", world.Mapper, world.Mapper, new DomainObjectActivator(), TimeSpan.FromSeconds(1),
        new ReadOnlyDomainObjectsMemoryCache(), world.Mappers, new TimeService(), new WorkflowExceptionPolicy(), world.ExceptionPolicy,
        world.UnitOfWorks, NullLogger.Instance, identities!, item => (((Item)item).Row.Shop, ((Item)item).Row.Color),
        new CommitVerifyingFactory(world.UnitOfWorks)),
      IDomainObjectRegisterManagement
{
    /// <summary>
    /// Context queries go through Mapper.Rows, so each call counts as one query and leaves out rows
    /// of rolled-back sessions.
    /// </summary>
    protected override IEnumerable<ItemRow> DoGetEnumeratorByContext1(int context) => world.Mapper.Rows(row => row.Shop == context);
    protected override IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext1Async(int context, CancellationToken cancellationToken = default) => DoGetEnumeratorByContext1(context).ToAsyncEnumerable();
    /// <summary>
    /// A count enumerates the same filtered list, so it costs one query of its own.
    /// </summary>
    protected override long DoGetObjectsCountByContext1(int context) => DoGetEnumeratorByContext1(context).Count();
    /// <summary>
    /// Async variants wrap the synchronous result and complete at once; the cancellation token is
    /// not consulted.
    /// </summary>
    protected override ValueTask<long> DoGetObjectsCountByContext1Async(int context, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetObjectsCountByContext1(context));
    protected override IEnumerable<ItemRow> DoGetEnumeratorByContext2(string context) => world.Mapper.Rows(row => row.Color == context);
    protected override IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext2Async(string context, CancellationToken cancellationToken = default) => DoGetEnumeratorByContext2(context).ToAsyncEnumerable();
    protected override long DoGetObjectsCountByContext2(string context) => DoGetEnumeratorByContext2(context).Count();
    protected override ValueTask<long> DoGetObjectsCountByContext2Async(string context, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetObjectsCountByContext2(context));
    protected override AltProxyDomainObjectRegisterWithContext2<Item, int, string> DoCreateProxy() => new();
}

/// <summary>
/// Combines the code key with shop and color contexts; the selector returns the key first, then
/// shop, then color.
/// </summary>
public sealed class ShopColorCodeRegister(World world, IIdentitiesWithContext2WithAlternativeKeyService<string, int, string>? identities)
    : DomainObjectRegisterWithContext2WithAlternativeKeyStateless<Item, string, int, string, ItemRow, ItemMapper>(
        Guid.NewGuid(), "Items", world.Mapper, world.Mapper, new DomainObjectActivator(), TimeSpan.FromSeconds(1),
        new ReadOnlyDomainObjectsMemoryCache(), world.Mappers, new TimeService(), new WorkflowExceptionPolicy(), world.ExceptionPolicy,
        world.UnitOfWorks, NullLogger.Instance, new MemoryCacheSlim<long, string>(), identities,
        item => (((Item)item).Row.Code, ((Item)item).Row.Shop, ((Item)item).Row.Color), new CommitVerifyingFactory(world.UnitOfWorks))
{
    /// <summary>
    /// Key lookups use the code methods on the current unit of work's session, so the code "broken"
    /// throws through this register as well.
    /// </summary>
    protected override bool DoExistsByKey(string key) => world.Mapper.ExistsByCode(world.Session, key);
    protected override ValueTask<bool> DoExistsByKeyAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoExistsByKey(key));
    protected override IMapperDto? DoGetByKey(string key) => world.Mapper.GetByCode(world.Session, key);
    protected override ValueTask<IMapperDto?> DoGetByKeyAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetByKey(key));
    /// <summary>
    /// Shop and color queries are the same filters over Mapper.Rows as in ShopColorRegister, so the
    /// same counting and rollback rules apply.
    /// </summary>
    protected override IEnumerable<ItemRow> DoGetEnumeratorByContext1(int context) => world.Mapper.Rows(row => row.Shop == context);
    protected override IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext1Async(int context, CancellationToken cancellationToken = default) => DoGetEnumeratorByContext1(context).ToAsyncEnumerable();
    protected override long DoGetObjectsCountByContext1(int context) => DoGetEnumeratorByContext1(context).Count();
    protected override ValueTask<long> DoGetObjectsCountByContext1Async(int context, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetObjectsCountByContext1(context));
    protected override IEnumerable<ItemRow> DoGetEnumeratorByContext2(string context) => world.Mapper.Rows(row => row.Color == context);
    protected override IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext2Async(string context, CancellationToken cancellationToken = default) => DoGetEnumeratorByContext2(context).ToAsyncEnumerable();
    protected override long DoGetObjectsCountByContext2(string context) => DoGetEnumeratorByContext2(context).Count();
    protected override ValueTask<long> DoGetObjectsCountByContext2Async(string context, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetObjectsCountByContext2(context));
    protected override AltProxyDomainObjectRegisterWithContext2WithAlternativeKey<Item, string, int, string> DoCreateProxy() => new();
}

/// <summary>
/// Code key with the shop as its single context; it does not override DoCreateProxy but passes an
/// optional proxy factory, null by default, to the base.
/// </summary>
public sealed class ShopCodeRegister(World world, IIdentitiesWithContextWithAlternativeKeyService<string, int>? identities, Func<AltProxyDomainObjectRegisterWithContextWithAlternativeKey<Item, string, int>>? proxyFactory = null)
    : DomainObjectRegisterWithContextWithAlternativeKeyStateless<Item, string, int, ItemRow, ItemMapper>(
        Guid.NewGuid(), "Items", world.Mapper, world.Mapper, new DomainObjectActivator(), TimeSpan.FromSeconds(1),
        new ReadOnlyDomainObjectsMemoryCache(), world.Mappers, new TimeService(), new WorkflowExceptionPolicy(), world.ExceptionPolicy,
        world.UnitOfWorks, NullLogger.Instance, new MemoryCacheSlim<long, string>(), identities,
        item => (((Item)item).Row.Code, ((Item)item).Row.Shop), new CommitVerifyingFactory(world.UnitOfWorks), proxyFactory)
{
    protected override bool DoExistsByKey(string key) => world.Mapper.ExistsByCode(world.Session, key);
    protected override ValueTask<bool> DoExistsByKeyAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoExistsByKey(key));
    protected override IMapperDto? DoGetByKey(string key) => world.Mapper.GetByCode(world.Session, key);
    protected override ValueTask<IMapperDto?> DoGetByKeyAsync(string key, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetByKey(key));
    /// <summary>
    /// The shop filter goes through Mapper.Rows, and the count below enumerates it again, so each
    /// is one counted query.
    /// </summary>
    protected override IEnumerable<ItemRow> DoGetEnumeratorByContext(int context) => world.Mapper.Rows(row => row.Shop == context);
    protected override IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContextAsync(int context, CancellationToken cancellationToken = default) => DoGetEnumeratorByContext(context).ToAsyncEnumerable();
    protected override long DoGetObjectsCountByContext(int context) => DoGetEnumeratorByContext(context).Count();
    protected override ValueTask<long> DoGetObjectsCountByContextAsync(int context, CancellationToken cancellationToken = default) => ValueTask.FromResult(DoGetObjectsCountByContext(context));
}
