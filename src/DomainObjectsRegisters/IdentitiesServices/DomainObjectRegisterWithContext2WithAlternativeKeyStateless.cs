using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Utils;
using Microsoft.Extensions.Logging;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices;

/// <summary>Реестр доменных объектов. Реестр по идентификатору сервиса времени жизни (<see cref="ITimeService"/>).</summary>
/// <typeparam name="TDomainObject">Тип доменного объекта.</typeparam>
/// <typeparam name="TAlternativeKey">Тип ключа реестра.</typeparam>
/// <typeparam name="TContext1">Тип идентификатора первого контекста.</typeparam>
/// <typeparam name="TContext2">Тип идентификатора второго контекста.</typeparam>
/// <typeparam name="TMapperDto">DTO для данных объекта доменного объекта.</typeparam>
/// <typeparam name="TMapper">Тип преобразователя для доменного объекта.</typeparam>
public abstract partial class DomainObjectRegisterWithContext2WithAlternativeKeyStateless<TDomainObject, TAlternativeKey, TContext1, TContext2, TMapperDto, TMapper>
    : DomainObjectRegisterStateless,
    IDomainObjectRegisterWithContext2WithAlternativeKey<TDomainObject, TAlternativeKey, TContext1, TContext2>,
    IDomainObjectRegisterManagement,
    IProxyDomainObjectRegisterFactory
    where TDomainObject : class, IDomainObject
    where TContext1 : IEquatable<TContext1>
    where TContext2 : IEquatable<TContext2>
    where TMapperDto : IMapperDto
    where TMapper : IMapper
{
    #region Поля и свойства

    /// <summary>Сервис идентификаторов доменных объектов для контекстов и сопоставления ключа реестра доменных объектов и идентификатора доменного объекта: <see cref="IdentitiesService"/>.</summary>
    private IIdentitiesWithContext2WithAlternativeKeyService<TAlternativeKey, TContext1, TContext2>? m_identitiesService;

    /// <summary>Получить кортеж индексных полей для поиска доменного объекта.</summary>
    /// <remarks>Функция вычленяет в объекте данные для индексных полей (ключ и контексты).</remarks>
    private readonly Func<IDomainObject, (TAlternativeKey Key, TContext1 Context1, TContext2 Context2)> m_decodeDomainObject;

    /// <summary>Фабрика для создания объектов <see cref="IUnitOfWorkCommitVerifying"/>.</summary>
    private readonly IUnitOfWorkCommitVerifyingFactory m_unitOfWorkCommitVerifyingFactory;

    /// <summary>Обёртка над кэшем доменных объектов, по альтернативному ключу: <see cref="DomainObjectsByKey"/>.</summary>
    private IMemoryCacheSlim<long, TAlternativeKey> m_domainObjectsByKey;

    #endregion

    #region Абстрактные методы

    /// <summary>Проверить наличие данных доменного объекта по ключу в хранилище.</summary>
    /// <param name="key">Ключ доменного объекта.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract ValueTask<bool> DoExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

    /// <summary>Проверить наличие данных доменного объекта по ключу в хранилище.</summary>
    /// <param name="key">Ключ доменного объекта.</param>
    protected abstract bool DoExistsByKey(TAlternativeKey key);

    /// <summary>Получить данные доменного объекта по ключу из хранилища.</summary>
    /// <param name="key">Ключ доменного объекта.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract ValueTask<IMapperDto?> DoGetByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

    /// <summary>Получить данные доменного объекта по ключу из хранилища.</summary>
    /// <param name="key">Ключ доменного объекта.</param>
    protected abstract IMapperDto? DoGetByKey(TAlternativeKey key);

    /// <summary>Получить данные доменных объектов по первому контексту из хранилища.</summary>
    /// <param name="context">Первый контекст.</param>
    protected abstract IEnumerable<TMapperDto> DoGetEnumeratorByContext1(TContext1 context);

    /// <summary>Получить данные доменных объектов по первому контексту из хранилища.</summary>
    /// <param name="context">Первый контекст.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext1Async(TContext1 context, CancellationToken cancellationToken = default);

    /// <summary>Получить количество доменных объектов по первому контексту в хранилище.</summary>
    /// <param name="context">Первый контекст.</param>
    protected abstract long DoGetObjectsCountByContext1(TContext1 context);

    /// <summary>Получить количество доменных объектов по первому контексту в хранилище.</summary>
    /// <param name="context">Первый контекст.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract ValueTask<long> DoGetObjectsCountByContext1Async(TContext1 context, CancellationToken cancellationToken = default);

    /// <summary>Получить данные доменных объектов по второму контексту из хранилища.</summary>
    /// <param name="context">Второй контекст.</param>
    protected abstract IEnumerable<TMapperDto> DoGetEnumeratorByContext2(TContext2 context);

    /// <summary>Получить данные доменных объектов по второму контексту из хранилища.</summary>
    /// <param name="context">Второй контекст.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext2Async(TContext2 context, CancellationToken cancellationToken = default);

    /// <summary>Получить количество доменных объектов по второму контексту в хранилище.</summary>
    /// <param name="context">Второй контекст.</param>
    protected abstract long DoGetObjectsCountByContext2(TContext2 context);

    /// <summary>Получить количество доменных объектов по второму контексту в хранилище.</summary>
    /// <param name="context">Второй контекст.</param>
    /// <param name="cancellationToken">Токен отмены.</param>
    protected abstract ValueTask<long> DoGetObjectsCountByContext2Async(TContext2 context, CancellationToken cancellationToken = default);

    /// <summary>Создать прокси-реестр доменных объектов.</summary>
    protected abstract AltProxyDomainObjectRegisterWithContext2WithAlternativeKey<TDomainObject, TAlternativeKey, TContext1, TContext2> DoCreateProxy();

    #endregion

    #region Конструктор

    /// <summary>Конструктор.</summary>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="name"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="dataMapper"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="dataActivator"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="activator"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="cache"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="mappers"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="timeService"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="workflowExceptionPolicy"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="exceptionPolicy"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="unitOfWorkProvider"/> принимает значение <see langword="null"/>.</exception>
    /// <exception cref="ArgumentNullException">Аргумент <paramref name="decodeDomainObject"/> принимает значение <see langword="null"/>.</exception>
    protected DomainObjectRegisterWithContext2WithAlternativeKeyStateless(Guid typeId,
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
                                                                          ILogger? logger,
                                                                          IMemoryCacheSlim<long, TAlternativeKey> domainObjectsByKey,
                                                                          IIdentitiesWithContext2WithAlternativeKeyService<TAlternativeKey, TContext1, TContext2>? identitiesService,
                                                                          Func<IDomainObject, (TAlternativeKey Key, TContext1 Context1, TContext2 Context2)> decodeDomainObject,
                                                                          IUnitOfWorkCommitVerifyingFactory? unitOfWorkCommitVerifyingFactory)
        : base(typeId: typeId,
            name: name,
            dataMapper: dataMapper,
            dataActivator: dataActivator,
            activator: activator,
            initializeThreadEmergencyTimeout: initializeThreadEmergencyTimeout,
            cache: cache,
            mappers: mappers,
            timeService: timeService,
            workflowExceptionPolicy: workflowExceptionPolicy,
            exceptionPolicy: exceptionPolicy,
            unitOfWorkProvider: unitOfWorkProvider,
            logger: logger)
    {
        // The key cache is not checked for null here, yet the end of the constructor and every
        // lookup and add dereference it, so a cache must always be supplied.
        m_domainObjectsByKey = domainObjectsByKey;

        // The identities service is optional. Every member reaches it through a null check, and
        // without it lookups and existence checks by key use only the key cache and storage.
        m_identitiesService = identitiesService;

        // Функцию требуется всегда.
        m_decodeDomainObject = decodeDomainObject ?? throw new ArgumentNullException(nameof(decodeDomainObject));

        // The mapper is resolved only to read its options, which decide the commit verifying
        // factory below. The base constructor has already run, so the mappers and the unit of work
        // provider it stores are available here.
        var mapper = mappers.GetMapper<TMapper>();

        // Если проверка на null не требуется, то нам и фабрика не нужна.
        if ((mapper.Options & MapperOptions.IsNotNeedNullVerify) == MapperOptions.IsNotNeedNullVerify)
        {
            // When the mapper needs no null verification, the empty factory is used even if a
            // factory was passed in. It is built on the unit of work provider stored by the base
            // constructor.
            m_unitOfWorkCommitVerifyingFactory = new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
        }
        else
        {
            // Otherwise a supplied factory is used, falling back to the empty one. The field is
            // therefore never null, and CreateUnitOfWorkCommitVerifyingDelegate calls it without a
            // check.
            m_unitOfWorkCommitVerifyingFactory = unitOfWorkCommitVerifyingFactory ?? new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
        }

        // Сервис идентификаторов у нас может отсутствовать, если мы не используем контексты и сервис идентификаторов нам ни к чему.
        if (m_identitiesService != null)
        {
            // The monitor of the identities service joins the register monitor only when a service
            // is given.
            m_registerInfrastructureMonitor.AddSubMonitor(m_identitiesService?.InfrastructureMonitor);
        }

        // The key cache monitor is always added, because the key cache takes part in every lookup
        // by key whether or not an identities service is present.
        m_registerInfrastructureMonitor.AddSubMonitor(m_domainObjectsByKey.InfrastructureMonitor);
    }

    #endregion
}
