// A product register by code: a product added in a committed unit of work is found by its code,
// one added in a rolled-back unit of work is not. The framework's services are the stand-ins of stubs/.
using Acme.Wattle.DomainObjects.DomainObjectsRegisters;
using Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Stubs;
using Microsoft.Extensions.Logging.Abstractions;

// Wires one ProductMapper into a register and a unit-of-work provider, and starts the register. It
// then runs two units of work. Each one inserts a row and registers its product, then commits or
// rolls back. Rows remember the session that wrote them, and ProductMapper hides rows whose
// session is RolledBack. So how each unit of work ends decides what the lookup by code after it
// can see.
var mapper = new ProductMapper();
var mappers = new Mappers(mapper);
var exceptionPolicy = new ExceptionPolicy();
var unitOfWorkProvider = new UnitOfWorkProvider(mappers, exceptionPolicy, new QueueItemProcessor());
using var register = new ProductRegister(mapper, mappers, exceptionPolicy, unitOfWorkProvider);
register.Start();

var unitOfWork = unitOfWorkProvider.Begin();
Add(new ProductRow(1, "A-100", "Anvil"));
unitOfWork.Commit();
// A fresh unit of work is begun before the lookup because the register's shown reads go through
// the provider's current instance and its MappersSession.
unitOfWorkProvider.Begin();
Console.WriteLine($"A-100 after commit: {register.FindByKey("A-100")?.Name ?? "not found"}");

unitOfWork = unitOfWorkProvider.Begin();
Add(new ProductRow(2, "B-200", "Bellows"));
unitOfWork.Rollback();
unitOfWorkProvider.Begin();
Console.WriteLine($"B-200 after rollback: {register.FindByKey("B-200")?.Name ?? "not found"}");

void Add(ProductRow row)
{
    // The row must be inserted under the open unit of work's session, since that session's state
    // later decides whether the row is visible. The Product handed to the register is built from
    // the same row.
    mapper.Insert(unitOfWorkProvider.Instance.MappersSession, row);
    register.AddDomainObject(mapper.LoadObject(row));
}

sealed record ProductRow(long Id, string Code, string Name) : IMapperDto;

sealed class Product(ProductRow row) : IDomainObject
{
    public long Identity => row.Id;
    public string Code => row.Code;
    public string Name => row.Name;
}

/// <summary>
/// Rows in a dictionary, each visible unless the session that wrote it rolled back.
/// </summary>
sealed class ProductMapper : IMapper, IDomainObjectDataMapper, IDomainObjectDataActivator
{
    /// <summary>
    /// Keyed by Id, so inserting another row with the same Id replaces the earlier row together
    /// with its session.
    /// </summary>
    private readonly Dictionary<long, (ProductRow Row, MappersSession Session)> m_rows = new();

    public MapperOptions Options => MapperOptions.None;

    public void Insert(IMappersSession session, ProductRow row) => m_rows[row.Id] = (row, (MappersSession)session);

    public IMapperDto? Get(IMappersSession session, long identity) => Rows.FirstOrDefault(row => row.Id == identity);

    public ValueTask<IMapperDto?> GetAsync(IMappersSession session, long identity, CancellationToken cancellationToken = default) => ValueTask.FromResult(Get(session, identity));

    public bool ExistsByCode(IMappersSession session, string code) => GetByCode(session, code) != null;

    public ValueTask<bool> ExistsByCodeAsync(IMappersSession session, string code, CancellationToken cancellationToken) => ValueTask.FromResult(ExistsByCode(session, code));

    /// <summary>
    /// Returns the first visible row whose Code matches, or null, so ExistsByCode is false for a
    /// code written only under a rolled-back session.
    /// </summary>
    public IMapperDto? GetByCode(IMappersSession session, string code) => Rows.FirstOrDefault(row => row.Code == code);

    public ValueTask<IMapperDto?> GetByCodeAsync(IMappersSession session, string code, CancellationToken cancellationToken) => ValueTask.FromResult(GetByCode(session, code));

    public IDomainObject LoadObject(IMapperDto data) => new Product((ProductRow)data);

    /// <summary>
    /// The session state is checked on every read rather than at insert time, so a row is hidden
    /// from the moment its session reaches RolledBack.
    /// </summary>
    private IEnumerable<ProductRow> Rows => m_rows.Values.Where(row => row.Session.State != MappersSession.TransactionState.RolledBack).Select(row => row.Row);
}

/// <summary>
/// The same mapper instance is passed in three roles. The key selector casts to Product, so any
/// other domain object throws InvalidCastException.
/// </summary>
sealed class ProductRegister(ProductMapper mapper, Mappers mappers, ExceptionPolicy exceptionPolicy, UnitOfWorkProvider unitOfWorkProvider)
    : DomainObjectRegisterWithAlternativeKeyStatelessDefault<Product, string, ProductMapper>(
        Guid.NewGuid(), "Products", mapper, mapper, new DomainObjectActivator(), TimeSpan.FromSeconds(30),
        new ReadOnlyDomainObjectsMemoryCache(), mappers, new TimeService(), new WorkflowExceptionPolicy(), exceptionPolicy,
        unitOfWorkProvider, NullLogger.Instance, new MemoryCacheSlim<long, string>(), new IdentitiesWithAlternativeKeyService<string>(),
        mapper, "Code", product => ((Product)product).Code, new CommitVerifyingFactory(unitOfWorkProvider))
{
    protected override AltProxyDomainObjectRegisterWithAlternativeKey<Product, string> DoCreateProxy() => new();
}
