using System.Runtime.CompilerServices;

using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Базовый реестр доменных объектов без состояния: объекты читаются через маппер данных
/// в сессии текущего unitOfWork.
/// </summary>
public abstract class DomainObjectRegisterStateless : IDisposable
{
    /// <summary>
    /// Поставщик текущего unitOfWork.
    /// </summary>
    protected readonly IUnitOfWorkProvider m_unitOfWorkProvider;

    /// <summary>
    /// Создание доменных объектов из данных.
    /// </summary>
    protected readonly IDomainObjectDataActivator m_dataActivator;

    /// <summary>
    /// Монитор инфраструктуры реестра.
    /// </summary>
    protected readonly InfrastructureMonitor m_registerInfrastructureMonitor = new();

    private readonly IDomainObjectDataMapper m_dataMapper; // Чтение данных доменных объектов
    private bool m_isReady; // Признак готовности реестра

    protected DomainObjectRegisterStateless(
        Guid typeId,
        string? name,
        IDomainObjectDataMapper dataMapper,
        IDomainObjectDataActivator dataActivator,
        IDomainObjectActivator activator,
        TimeSpan initializeThreadEmergencyTimeout,
        IReadOnlyDomainObjectsMemoryCache cache,
        IMappers mappers,
        ITimeService timeService,
        IWorkflowExceptionPolicy workflowExceptionPolicy,
        IExceptionPolicy exceptionPolicy,
        IUnitOfWorkProvider unitOfWorkProvider,
        ILogger? logger)
    {
        if (activator == null) ThrowsHelper.ThrowArgumentNullException(nameof(activator));
        if (cache == null) ThrowsHelper.ThrowArgumentNullException(nameof(cache));
        if (mappers == null) ThrowsHelper.ThrowArgumentNullException(nameof(mappers));
        if (timeService == null) ThrowsHelper.ThrowArgumentNullException(nameof(timeService));
        if (workflowExceptionPolicy == null) ThrowsHelper.ThrowArgumentNullException(nameof(workflowExceptionPolicy));
        if (exceptionPolicy == null) ThrowsHelper.ThrowArgumentNullException(nameof(exceptionPolicy));

        TypeId = typeId;
        Name = name ?? throw new ArgumentNullException(nameof(name));
        m_dataMapper = dataMapper ?? throw new ArgumentNullException(nameof(dataMapper));
        m_dataActivator = dataActivator ?? throw new ArgumentNullException(nameof(dataActivator));
        m_unitOfWorkProvider = unitOfWorkProvider ?? throw new ArgumentNullException(nameof(unitOfWorkProvider));
    }

    /// <summary>
    /// Идентификатор типа доменных объектов.
    /// </summary>
    public Guid TypeId { get; }

    /// <summary>
    /// Имя реестра.
    /// </summary>
    public string Name { get; }

    /// <summary>
    /// Поставщик текущего unitOfWork.
    /// </summary>
    protected IUnitOfWorkProvider UnitOfWorkProvider
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => m_unitOfWorkProvider;
    }

    /// <summary>
    /// Признак готовности реестра.
    /// </summary>
    public virtual bool GlobalIsReady => m_isReady;

    /// <summary>
    /// Запустить реестр.
    /// </summary>
    public virtual void Start() => m_isReady = true;

    /// <summary>
    /// Начать остановку реестра.
    /// </summary>
    public virtual void BeginStop() => m_isReady = false;

    /// <summary>
    /// Остановить реестр.
    /// </summary>
    public virtual void Stop() => m_isReady = false;

    /// <summary>
    /// Дождаться остановки: фоновых работ у реестра нет.
    /// </summary>
    public virtual void WaitStop()
    {
    }

    /// <summary>
    /// Найти доменный объект по идентификатору.
    /// </summary>
    public virtual IDomainObject? Find(long identity)
    {
        var data = m_dataMapper.Get(m_unitOfWorkProvider.Instance.MappersSession, identity);
        if (data == null)
        {
            return null;
        }

        DoIdentityBeforeMapperRead(identity);
        return m_dataActivator.LoadObject(data);
    }

    /// <summary>
    /// Найти доменный объект по идентификатору.
    /// </summary>
    public virtual async ValueTask<IDomainObject?> FindAsync(long identity, CancellationToken cancellationToken = default)
    {
        var data = await m_dataMapper.GetAsync(m_unitOfWorkProvider.Instance.MappersSession, identity, cancellationToken).ConfigureAwait(false);
        if (data == null)
        {
            return null;
        }

        await DoIdentityBeforeMapperReadAsync(identity, cancellationToken).ConfigureAwait(false);
        return m_dataActivator.LoadObject(data);
    }

    /// <summary>
    /// Проверить наличие данных доменного объекта.
    /// </summary>
    public virtual bool Exists(long identity) => m_dataMapper.Get(m_unitOfWorkProvider.Instance.MappersSession, identity) != null;

    /// <summary>
    /// Проверить наличие данных доменного объекта.
    /// </summary>
    public virtual async ValueTask<bool> ExistsAsync(long identity, CancellationToken cancellationToken = default)
        => await m_dataMapper.GetAsync(m_unitOfWorkProvider.Instance.MappersSession, identity, cancellationToken).ConfigureAwait(false) != null;

    /// <summary>
    /// Точка расширения для производных реестров: вызывается с идентификатором перед созданием объекта из данных.
    /// </summary>
    protected virtual void DoIdentityBeforeMapperRead(long identity)
    {
    }

    /// <summary>
    /// Точка расширения для производных реестров: вызывается с идентификатором перед созданием объекта из данных.
    /// </summary>
    protected virtual ValueTask DoIdentityBeforeMapperReadAsync(long identity, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

    /// <summary>
    /// Доменные объекты контекста: по индексу контекста, если он готов, иначе - запросом к хранилищу.
    /// </summary>
    protected IEnumerable<TDomainObject> DoGetEnumerator<TDomainObject, TContext, TMapperDto>(
        IIdentitiesContext<TContext>? contexts,
        TContext context,
        Func<TContext, IEnumerable<TMapperDto>> query)
        where TDomainObject : class, IDomainObject
        where TMapperDto : IMapperDto
    {
        switch (FindContext(contexts, context, out var identities))
        {
            case IdentitiesServiceResult.NotFound:
                yield break;
            case IdentitiesServiceResult.Exists:
                foreach (var identity in identities)
                {
                    if (Find(identity) is TDomainObject domainObject)
                    {
                        yield return domainObject;
                    }
                }

                yield break;
        }

        foreach (var data in query(context))
        {
            DoIdentityBeforeMapperRead(data.Id);
            yield return (TDomainObject)m_dataActivator.LoadObject(data);
        }
    }

    /// <summary>
    /// Доменные объекты контекста: по индексу контекста, если он готов, иначе - запросом к хранилищу.
    /// </summary>
    protected async IAsyncEnumerable<TDomainObject> DoGetEnumeratorAsync<TDomainObject, TContext>(
        IIdentitiesContext<TContext>? contexts,
        TContext context,
        Func<TContext, CancellationToken, IAsyncEnumerable<IMapperDto>> query,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
        where TDomainObject : class, IDomainObject
    {
        switch (FindContext(contexts, context, out var identities))
        {
            case IdentitiesServiceResult.NotFound:
                yield break;
            case IdentitiesServiceResult.Exists:
                foreach (var identity in identities)
                {
                    if (await FindAsync(identity, cancellationToken).ConfigureAwait(false) is TDomainObject domainObject)
                    {
                        yield return domainObject;
                    }
                }

                yield break;
        }

        await foreach (var data in query(context, cancellationToken).WithCancellation(cancellationToken).ConfigureAwait(false))
        {
            await DoIdentityBeforeMapperReadAsync(data.Id, cancellationToken).ConfigureAwait(false);
            yield return (TDomainObject)m_dataActivator.LoadObject(data);
        }
    }

    /// <summary>
    /// Количество доменных объектов контекста: по индексу контекста, если он готов, иначе - запросом к хранилищу.
    /// </summary>
    protected long DoGetCount<TContext>(IIdentitiesContext<TContext>? contexts, TContext context, Func<TContext, long> query)
    {
        return FindContext(contexts, context, out var identities) switch
        {
            IdentitiesServiceResult.NotFound => 0,
            IdentitiesServiceResult.Exists => identities.Count,
            _ => query(context)
        };
    }

    /// <summary>
    /// Количество доменных объектов контекста: по индексу контекста, если он готов, иначе - запросом к хранилищу.
    /// </summary>
    protected ValueTask<long> DoGetCountAsync<TContext>(
        IIdentitiesContext<TContext>? contexts,
        TContext context,
        Func<TContext, CancellationToken, ValueTask<long>> query,
        CancellationToken cancellationToken = default)
    {
        return FindContext(contexts, context, out var identities) switch
        {
            IdentitiesServiceResult.NotFound => ValueTask.FromResult(0L),
            IdentitiesServiceResult.Exists => ValueTask.FromResult((long)identities.Count),
            _ => query(context, cancellationToken)
        };
    }

    /// <summary>
    /// Освободить реестр.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Освободить реестр.
    /// </summary>
    protected virtual void Dispose(bool disposing) => m_isReady = false;

    private static IdentitiesServiceResult FindContext<TContext>(IIdentitiesContext<TContext>? contexts, TContext context, out IReadOnlyCollection<long> identities)
    {
        if (contexts == null)
        {
            identities = Array.Empty<long>();
            return IdentitiesServiceResult.NotReady;
        }

        return contexts.FindContext(context, out identities);
    }
}
