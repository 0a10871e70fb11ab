/*
 * Supplies the mapper-backed key lookups for a register that finds domain objects by two
 * alternative keys. The constructor builds, once per instance, a synchronous and an asynchronous
 * delegate for each of exists-by-key and get-by-key on both keys, using MapperCallHelpers with
 * each key's name and decode description. The DoExistsByKey1/2 and DoGetByKey1/2 overrides only
 * invoke those delegates. Each call passes the held mapper and the mappers session of the unit of
 * work current at call time, so the session is read fresh on every call rather than stored.
 */
namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices
{
    using Acme.Wattle.CodeGeneration.Common;
    using Acme.Wattle.Common.DomainObjects;
    using Acme.Wattle.DomainObjects.IdentitiesServices;
    using Acme.Wattle.DomainObjects.Interfaces;
    using Acme.Wattle.Mappers.Interfaces;
    using Acme.Wattle.Mappers.Primitives;
    using Acme.Wattle.Caching.Interfaces;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Diagnostics;
    using System.Threading.Tasks;
    using System.Threading;

    /// <summary>
    /// DomainObjectRegisterWithAlternativeKey2Stateless by default.
    /// </summary>
    public abstract class DomainObjectRegisterWithAlternativeKey2StatelessDefault<TDomainObject, TAlternativeKey1, TAlternativeKey2, TMapper> : DomainObjectRegisterWithAlternativeKey2Stateless<
        TDomainObject, TAlternativeKey1, TAlternativeKey2, TMapper>
        where TDomainObject : class, IDomainObject
        where TMapper: IMapper
    {
        /// <summary>
        /// Mapper passed as the first argument to every delegate below; a null mapper is rejected
        /// in the constructor before any delegate is built.
        /// </summary>
        private readonly TMapper m_mapper;
        /// <summary>
        /// Existence checks for key 1, built in the constructor from the key name and its decode
        /// description; they are typed nullable and are asserted non-null before each call.
        /// </summary>
        private readonly Func<TMapper, IMappersSession, TAlternativeKey1, bool>? m_existsByKey1;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey1, CancellationToken, ValueTask<bool>>? m_existsByKey1Async;
        /// <summary>
        /// Get-by-key delegates for key 1 return the mapper DTO for the key, which the base
        /// register turns into a domain object.
        /// </summary>
        private readonly Func<TMapper, IMappersSession, TAlternativeKey1, IMapperDto> m_getByKey1;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey1, CancellationToken, ValueTask<IMapperDto>> m_getByKey1Async;
        /// <summary>
        /// Key 2 counterparts of the key 1 delegates, built the same way from the key 2 name and
        /// decode description.
        /// </summary>
        private readonly Func<TMapper, IMappersSession, TAlternativeKey2, bool>? m_existsByKey2;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey2, CancellationToken, ValueTask<bool>>? m_existsByKey2Async;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey2, IMapperDto> m_getByKey2;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey2, CancellationToken, ValueTask<IMapperDto>> m_getByKey2Async;

        /// <summary>
        /// Initializes a new instance.
        /// </summary>
        protected DomainObjectRegisterWithAlternativeKey2StatelessDefault(
            Guid typeId, 
            string name,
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
            ILogger logger,
            IMemoryCacheSlim<long, TAlternativeKey1> domainObjectsByKey1,
            IMemoryCacheSlim<long, TAlternativeKey2> domainObjectsByKey2,
            IIdentitiesWithAlternativeKey2Service<TAlternativeKey1, TAlternativeKey2>?identitiesService, 
            TMapper mapper,
            string nameAlternativeKey1, string nameAlternativeKey2,
            Func<IDomainObject, (TAlternativeKey1, TAlternativeKey2)> decodeDomainObject,
            IUnitOfWorkCommitVerifyingFactory unitOfWorkCommitVerifyingFactory,
            (Type[], Func<TAlternativeKey1, object[]>)? decodeAlternativeKey1 = null,
            (Type[], Func<TAlternativeKey2, object[]>)? decodeAlternativeKey2 = null) :
            base(typeId, name, dataMapper, dataActivator, activator, initializeThreadEmergencyTimeout, cache,
                mappers, timeService, workflowExceptionPolicy, exceptionPolicy, unitOfWorkProvider, logger,
                domainObjectsByKey1, domainObjectsByKey2, identitiesService, decodeDomainObject, unitOfWorkCommitVerifyingFactory)
        {
            // Checked first so that every Do* override can pass the mapper without a null test.
            m_mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));
            // Only fills in a decode description the caller left null, using the one
            // AlternativeKeyIndexAttribute gives for the key type. This must run before the helper
            // calls below so that each helper receives a description. A description is a Type
            // array paired with a function that turns a key into an object array.
            decodeAlternativeKey1 ??= AlternativeKeyIndexAttribute.GetDecode<TAlternativeKey1>();
            decodeAlternativeKey2 ??= AlternativeKeyIndexAttribute.GetDecode<TAlternativeKey2>();

            // Each helper is keyed by the alternative key's name and decode description, so a
            // wrong name or description shows up when these delegates are built or called, not at
            // compile time.
            m_existsByKey1 =
                MapperCallHelpers.GetExistsByKey<TMapper, TAlternativeKey1>(nameAlternativeKey1, decodeAlternativeKey1);

            m_existsByKey1Async =
                MapperCallHelpers.GetExistsByKeyAsync<TMapper, TAlternativeKey1>(nameAlternativeKey1, decodeAlternativeKey1);

            m_getByKey1 =
                MapperCallHelpers.GetByKey<TMapper, TAlternativeKey1>(nameAlternativeKey1, decodeAlternativeKey1);
            
            m_getByKey1Async =
                MapperCallHelpers.GetByKeyAsync<TMapper, TAlternativeKey1>(nameAlternativeKey1, decodeAlternativeKey1);

            m_existsByKey2 =
                MapperCallHelpers.GetExistsByKey<TMapper, TAlternativeKey2>(nameAlternativeKey2, decodeAlternativeKey2);

            m_existsByKey2Async =
                MapperCallHelpers.GetExistsByKeyAsync<TMapper, TAlternativeKey2>(nameAlternativeKey2, decodeAlternativeKey2);

            m_getByKey2 =
                MapperCallHelpers.GetByKey<TMapper, TAlternativeKey2>(nameAlternativeKey2, decodeAlternativeKey2);

            m_getByKey2Async =
                MapperCallHelpers.GetByKeyAsync<TMapper, TAlternativeKey2>(nameAlternativeKey2, decodeAlternativeKey2);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoExistsByKeyAsync(TAlternativeKey,CancellationToken)"/>
        protected override async ValueTask<bool> DoExistsByKey1Async(TAlternativeKey1 key, CancellationToken cancellationToken = default)
        {
            // Debug.Assert only runs in debug builds; it states the expectation that the helper
            // produced an async exists delegate for key 1.
            Debug.Assert(m_existsByKey1Async != null);
            // The session belongs to whichever unit of work is current now, so the check runs
            // inside that unit of work's mapper session.
            var mapperSession = m_unitOfWorkProvider.Instance.MappersSession;
            // ConfigureAwait(false) lets the continuation resume without the captured
            // synchronization context.
            return await m_existsByKey1Async.Invoke(m_mapper, mapperSession, key, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoExistsByKey(TAlternativeKey)"/>
        protected override bool DoExistsByKey1(TAlternativeKey1 key)
        {
            Debug.Assert(m_existsByKey1 != null);
            var mapperSession = m_unitOfWorkProvider.Instance.MappersSession;
            return m_existsByKey1(m_mapper, mapperSession, key);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoGetByKeyAsync(TAlternativeKey,CancellationToken)"/>
        protected override ValueTask<IMapperDto> DoGetByKey1Async(TAlternativeKey1 key, CancellationToken cancellationToken = default)
        {
            // Returns the delegate's ValueTask directly instead of awaiting it, so this method
            // needs no async state machine of its own.
            return m_getByKey1Async(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key, cancellationToken);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoGetByKey(TAlternativeKey)"/>
        protected override IMapperDto DoGetByKey1(TAlternativeKey1 key)
        {
            // Synchronous get for key 1, using the same mapper and the current unit of work's
            // session as the async form.
            return m_getByKey1(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoExistsByKeyAsync(TAlternativeKey,CancellationToken)"/>
        protected override async ValueTask<bool> DoExistsByKey2Async(TAlternativeKey2 key, CancellationToken cancellationToken = default)
        {
            // Same contract as the key 1 async check, applied to the key 2 delegate.
            Debug.Assert(m_existsByKey2Async != null);
            var mapperSession = m_unitOfWorkProvider.Instance.MappersSession;
            return await m_existsByKey2Async.Invoke(m_mapper, mapperSession, key, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoExistsByKey(TAlternativeKey)"/>
        protected override bool DoExistsByKey2(TAlternativeKey2 key)
        {
            // Synchronous key 2 check; the assert again only fires in debug builds.
            Debug.Assert(m_existsByKey2 != null);
            var mapperSession = m_unitOfWorkProvider.Instance.MappersSession;
            return m_existsByKey2(m_mapper, mapperSession, key);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoGetByKeyAsync(TAlternativeKey,CancellationToken)"/>
        protected override ValueTask<IMapperDto> DoGetByKey2Async(TAlternativeKey2 key, CancellationToken cancellationToken = default)
        {
            // Key 2 async get, passed straight through without awaiting.
            return m_getByKey2Async(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key, cancellationToken);
        }

        /// <inheritdoc cref="DomainObjectRegisterWithAlternativeKeyDefault{TDomainObject,TAlternativeKey,TMapper}.DoGetByKey(TAlternativeKey)"/>
        protected override IMapperDto DoGetByKey2(TAlternativeKey2 key)
        {
            // Key 2 synchronous get, resolved against the current unit of work's mappers session.
            return m_getByKey2(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key);
        }
    }
}
