/*
 * Extends a stateless register with lookup by one alternative key, answered in up to three layers.
 * The first layer is an optional identities service whose NotFound or Exists result settles a
 * query outright. The second is an in-memory cache that maps keys to identities. The last is the
 * subclass's mapper read through DoGetByKey or DoExistsByKey. Adding an object updates the service
 * and the cache at once and registers a unit-of-work behaviour that undoes them if the work fails.
 * Removing defers the same updates until the work succeeds. Start, stop and readiness calls go to
 * the base first and then to the identities service when one is present.
 */
namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices
{
    using Acme.Wattle.DomainObjects.IdentitiesServices;
    using Acme.Wattle.DomainObjects.Interfaces;
    using Acme.Wattle.Infrastructures;
    using static Acme.Wattle.Infrastructures.Instrumentations;
    using Acme.Wattle.Mappers.Interfaces;
    using Acme.Wattle.Mappers.Primitives;
    using Acme.Wattle.Caching.Interfaces;
    using Acme.Wattle.Utils;
    using Microsoft.Extensions.Logging;
    using System;
    using System.Threading.Tasks;
    using System.Threading;

    /// <summary>
    /// Provides common implementation for domain object registers with alternative key or <see cref="DomainObjectRegisterStateless"/>-based.
    /// </summary>
    public abstract class DomainObjectRegisterWithAlternativeKeyStateless<TDomainObject, TAlternativeKey, TMapper> : DomainObjectRegisterStateless,
        IDomainObjectRegisterWithAlternativeKey<TDomainObject, TAlternativeKey>, IDomainObjectRegisterManagement, IProxyDomainObjectRegisterFactory
        where TDomainObject : class, IDomainObject
        where TMapper : IMapper
    {
        /// <summary>
        /// Optional; when null, every lookup goes straight to the cache and the mapper. It is not
        /// readonly because Dispose passes it by reference.
        /// </summary>
        private IIdentitiesWithAlternativeKeyService<TAlternativeKey>? m_identitiesService;
        /// <summary>
        /// Extracts the alternative key from a domain object. Add and remove use it so that the
        /// cache and service entries match the object's key.
        /// </summary>
        private readonly Func<IDomainObject, TAlternativeKey> m_decodeDomainObject;
        /// <summary>
        /// Chosen in the constructor from the mapper's options, then used to build the verifying
        /// object for each add or remove behaviour.
        /// </summary>
        private readonly IUnitOfWorkCommitVerifyingFactory m_unitOfWorkCommitVerifyingFactory;
        /// <summary>
        /// Key-to-identity cache. It must be non-null because the constructor registers its monitor
        /// and every key lookup uses it. It is not readonly because Dispose passes it by reference.
        /// </summary>
        private IMemoryCacheSlim<long, TAlternativeKey> m_domainObjectsByKey;

        /// <summary>
        /// Performs async check exists <see cref="IDomainObject"/> specified identity.
        /// </summary>
        protected abstract ValueTask<bool> DoExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

        /// <summary>
        /// Performs check exists <see cref="IDomainObject"/> specified identity.
        /// </summary>
        protected abstract bool DoExistsByKey(TAlternativeKey key);

        /// <summary>
        /// Performs async data getting by user key.
        /// </summary>
        protected abstract ValueTask<IMapperDto> DoGetByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

        /// <summary>
        /// Performs data getting by user key.
        /// </summary>
        protected abstract IMapperDto DoGetByKey(TAlternativeKey key);

        /// <summary>
        /// Provide here create instance of <see cref="ProxyDomainObjectRegister"/>.
        /// </summary>
        protected abstract AltProxyDomainObjectRegisterWithAlternativeKey<TDomainObject, TAlternativeKey> DoCreateProxy();

        /// <inheritdoc/>
        protected DomainObjectRegisterWithAlternativeKeyStateless(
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
            IMemoryCacheSlim<long, TAlternativeKey> domainObjectsByKey,
            IIdentitiesWithAlternativeKeyService<TAlternativeKey>? identitiesService,
            Func<IDomainObject, TAlternativeKey> decodeDomainObject,
            IUnitOfWorkCommitVerifyingFactory unitOfWorkCommitVerifyingFactory) :
            base(typeId, name, dataMapper, dataActivator, activator, initializeThreadEmergencyTimeout, cache, mappers,
                timeService, workflowExceptionPolicy, exceptionPolicy, unitOfWorkProvider, logger)
        {
            m_domainObjectsByKey = domainObjectsByKey;
            m_identitiesService = identitiesService;
            // Rejected when null because add, remove and the behaviour callbacks all depend on it
            // to find the key.
            m_decodeDomainObject = decodeDomainObject ?? throw new ArgumentNullException(nameof(decodeDomainObject));

            var mapper = mappers.GetMapper<TMapper>();
            // When the mapper disables the guaranty write policy, the injected factory is ignored
            // and an empty factory is used instead.
            if (mapper.Options.HasFlag(MapperOptions.DisableGuarantyWritePolicy))
            {
                m_unitOfWorkCommitVerifyingFactory = new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            }
            else
            {
                // Otherwise the injected factory is kept, and the empty factory serves only as a
                // fallback when none was given.
                m_unitOfWorkCommitVerifyingFactory = unitOfWorkCommitVerifyingFactory
                                                     ?? new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            }

            // The identities service's monitor is attached only when a service exists; the cache's
            // monitor is always attached.
            if (m_identitiesService != null)
            {
                m_registerInfrastructureMonitor.AddSubMonitor(m_identitiesService?.InfrastructureMonitor);
            }

            m_registerInfrastructureMonitor.AddSubMonitor(m_domainObjectsByKey.InfrastructureMonitor);
        }

        /// <summary>
        /// The identities service.
        /// </summary>
        public IIdentitiesWithAlternativeKeyService<TAlternativeKey>? IdentitiesService => m_identitiesService;

        /// <summary>
        /// Cache of object identities by key.
        /// </summary>
        public IMemoryCacheSlim<long, TAlternativeKey> DomainObjectsByKey => m_domainObjectsByKey;

        /// <inheritdoc/>
        public override void BeginStop()
        {
            // Each lifecycle call runs on the base register first and then on the identities
            // service, if present.
            base.BeginStop();
            m_identitiesService?.BeginStop();
        }

        /// <inheritdoc/>
        public override void Start()
        {
            base.Start();
            m_identitiesService?.Start();
        }

        /// <inheritdoc/>
        public override void Stop()
        {
            base.Stop();
            m_identitiesService?.Stop();
        }

        /// <inheritdoc/>
        public override void WaitStop()
        {
            base.WaitStop();
            m_identitiesService?.WaitStop();
        }

        /// <inheritdoc/>
        public override bool GlobalIsReady
        {
            get
            {
                // The register is ready only if the base is ready and, when a service exists, the
                // service is ready too. The service is not asked at all while the base is not
                // ready.
                var isReady = base.GlobalIsReady;

                if (isReady && m_identitiesService != null)
                {
                    isReady = m_identitiesService.GlobalIsReady;
                }

                return isReady;
            }
        }

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            // The service and the cache are disposed before the base. The fields are passed by
            // reference, which is why they are not readonly.
            CommonWattleExtensions.SilentDisposeAndFree(ref m_identitiesService);
            CommonWattleExtensions.SilentDisposeAndFree(ref m_domainObjectsByKey);

            base.Dispose(disposing);
        }

        /// <inheritdoc/>
        public override async ValueTask<IDomainObject?> FindAsync(long identity, CancellationToken cancellationToken = default)
        {
            // A NotFound from the service returns null without touching the base; any other result
            // falls through to the base lookup. The service is queried synchronously even here.
            if (m_identitiesService != null)
            {
                var r = m_identitiesService.Find(identity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return null;
                }
            }

            return await base.FindAsync(identity, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override IDomainObject? Find(long identity)
        {
            // Synchronous form of the same short-circuit: only NotFound is final, and everything
            // else defers to the base register.
            if (m_identitiesService != null)
            {
                var r = m_identitiesService.Find(identity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return null;
                }
            }

            return base.Find(identity);
        }

        /// <inheritdoc/>
        public override async ValueTask<bool> ExistsAsync(long identity, CancellationToken cancellationToken = default)
        {
            // Unlike Find, both NotFound and Exists are final here. Only other results, or a
            // missing service, reach the base check.
            if (m_identitiesService != null)
            {
                var r = m_identitiesService.Find(identity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return false;
                }

                if (r == IdentitiesServiceResult.Exists)
                {
                    return true;
                }
            }

            return await base.ExistsAsync(identity, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public override bool Exists(long identity)
        {
            // Synchronous mirror of ExistsAsync's three-way handling of the service result.
            if (m_identitiesService != null)
            {
                var r = m_identitiesService.Find(identity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return false;
                }

                if (r == IdentitiesServiceResult.Exists)
                {
                    return true;
                }
            }

            return base.Exists(identity);
        }

        /// <inheritdoc/>
        public TDomainObject? FindByKey(TAlternativeKey key)
        {
            // Order: the service first, then the cache, then the mapper. A service Exists whose
            // object no longer loads returns null and never reaches the mapper. A stale cache
            // entry does fall through: for example, if key K is cached as identity 42 and
            // base.Find(42) returns null, the entry is removed and DoGetByKey(K) runs.
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (m_identitiesService != null)
            {
                var r = m_identitiesService.AlternativeKey.FindKey(key, out var existsIdentity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return null;
                }
                
                if (r == IdentitiesServiceResult.Exists)
                {
                    var f = base.Find(existsIdentity);
                    if (f != null)
                    {
                        // Re-adding the key after a successful load keeps the cache entry for this
                        // key current.
                        m_domainObjectsByKey.Add(key, existsIdentity);
                        return (TDomainObject?)f;
                    }
                    else
                    {
                        // The service said the key exists, but the object could not be found, so
                        // the cached key is dropped and null is returned.
                        m_domainObjectsByKey.Remove(key);
                        return null;
                    }
                }
            }

            // Counts every cache lookup, then either a hit or a miss; the null-conditional calls
            // skip counting when no instrumentation is configured.
            Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCount?.Add(1);
            if (m_domainObjectsByKey.TryGet(key, out var identity))
            {
                Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountFound?.Add(1);

                var f = base.Find(identity);
                if (f != null)
                {
                    m_domainObjectsByKey.Add(key, identity);
                    return (TDomainObject?)f;
                }
                else
                {
                    m_domainObjectsByKey.Remove(key);
                }
            }
            else
            {
                Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountNotFound?.Add(1);
            }

            // Reached on a cache miss, or after a stale cache entry was removed.
            var data = DoGetByKey(key);
            if (data != null)
            {
                // Runs before the key is cached and the object is activated, so the identity hook
                // sees the identity ahead of the mapper-read object.
                DoIdentityBeforeMapperRead(data.Id);

                m_domainObjectsByKey.Add(key, data.Id);
                return (TDomainObject)m_dataActivator.LoadObject(data);
            }
            else
            {
                return null;
            }
        }

        /// <inheritdoc/>
        public async ValueTask<TDomainObject?> FindByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
        {
            // Same three-layer order as FindByKey, using the async base and mapper calls. This
            // path does not update the cache counters.
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (m_identitiesService != null)
            {
                var r = m_identitiesService.AlternativeKey.FindKey(key, out var existsIdentity);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return null;
                }

                if (r == IdentitiesServiceResult.Exists)
                {
                    var f = await base.FindAsync(existsIdentity, cancellationToken).ConfigureAwait(false);
                    if (f != null)
                    {
                        m_domainObjectsByKey.Add(key, existsIdentity);
                        return (TDomainObject?)f;
                    }
                    else
                    {
                        m_domainObjectsByKey.Remove(key);
                        return null;
                    }
                }
            }

            // A stale cache entry is removed, and control then falls through to the mapper read
            // below.
            if (m_domainObjectsByKey.TryGet(key, out var identity))
            {
                var f = await base.FindAsync(identity, cancellationToken).ConfigureAwait(false);
                if (f != null)
                {
                    m_domainObjectsByKey.Add(key, identity);
                    return (TDomainObject?)f;
                }
                else
                {
                    m_domainObjectsByKey.Remove(key);
                }
            }

            var data = await DoGetByKeyAsync(key, cancellationToken).ConfigureAwait(false);
            if (data != null)
            {
                // Awaited before caching and activation, keeping the same order as the synchronous
                // path.
                await DoIdentityBeforeMapperReadAsync(data.Id, cancellationToken).ConfigureAwait(false);

                m_domainObjectsByKey.Add(key, data.Id);
                return (TDomainObject)m_dataActivator.LoadObject(data);
            }
            else
            {
                return null;
            }
        }

        /// <inheritdoc/>
        public async ValueTask<bool> ExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
        {
            // The cache is checked before the service here, the reverse of FindByKey. A cached key
            // therefore answers true without asking the service or loading the object.
            if (key == null) throw new ArgumentNullException(nameof(key));

            if (m_domainObjectsByKey.Exists(key))
            {
                return true;
            }

            if (m_identitiesService != null)
            {
                // Only the result is used; the identity found is discarded.
                var r = m_identitiesService.AlternativeKey.FindKey(key, out _);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return false;
                }

                if (r == IdentitiesServiceResult.Exists)
                {
                    return true;
                }
            }

            // Reached when the key is not cached and there is no service, or the service gave
            // neither NotFound nor Exists.
            return await DoExistsByKeyAsync(key, cancellationToken).ConfigureAwait(false);
        }

        /// <inheritdoc/>
        public bool ExistsByKey(TAlternativeKey key)
        {
            if (key == null) throw new ArgumentNullException(nameof(key));

            // Synchronous mirror of ExistsByKeyAsync: cache, then service, then the mapper check.
            if (m_domainObjectsByKey.Exists(key))
            {
                return true;
            }

            if (m_identitiesService != null)
            {
                var r = m_identitiesService.AlternativeKey.FindKey(key, out _);
                if (r == IdentitiesServiceResult.NotFound)
                {
                    return false;
                }

                if (r == IdentitiesServiceResult.Exists)
                {
                    return true;
                }
            }

            return DoExistsByKey(key);
        }

        /// <inheritdoc/>
        public Guid DomainObjectTypeId => TypeId;

        /// <inheritdoc/>
        public ProxyDomainObjectRegister Create() => DoCreateProxy();

        /// <inheritdoc/>
        public void RemoveDomainObject(IDomainObject domainObject)
        {
            if (domainObject == null) throw new ArgumentNullException(nameof(domainObject));

            // The verifying object is created through a delegate, so the behaviour decides when to
            // build it for this object.
            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() =>
                CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

            // Identity and key are read now, so the deferred callback uses the values the object
            // had when it was removed.
            var identity = domainObject.Identity;
            var key = m_decodeDomainObject(domainObject);
            
            // Nothing is removed yet; the service and cache entries are cleared only when the
            // behaviour reports success.
            behaviour.SetSuccessfulAll(() =>
            {
                DoRemoveDomainObject(identity, key);
            });
            
            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);
        }

        /// <inheritdoc/>
        public void AddDomainObject(IDomainObject domainObject)
        {
            if (domainObject == null) throw new ArgumentNullException(nameof(domainObject));

            // Adds take effect immediately, and the behaviour only undoes them if the unit of work
            // fails.
            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() =>
                CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

            var identity = domainObject.Identity;
            var key = m_decodeDomainObject(domainObject);

            // The fail callback removes the same identity and key that are added below.
            behaviour.SetFailAll(() =>
            {
                DoRemoveDomainObject(identity, key);
            });

            // The behaviour is registered before the service and the cache change, so the rollback
            // is in place when the entries appear.
            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);

            m_identitiesService?.Add(identity, key);

            m_domainObjectsByKey.Add(key, identity);
        }

        /// <inheritdoc/>
        public async ValueTask AddDomainObjectAsync(IDomainObject domainObject, CancellationToken cancellationToken = default)
        {
            if (domainObject == null) throw new ArgumentNullException(nameof(domainObject));

            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() =>
                CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

            var identity = domainObject.Identity;
            var key = m_decodeDomainObject(domainObject);

            behaviour.SetFailAll(() =>
            {
                DoRemoveDomainObject(identity, key);
            });

            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);

            if (m_identitiesService != null)
            {
                // The async add is awaited before the key is cached, keeping the same order as the
                // synchronous add.
                await m_identitiesService.AddAsync(identity, key, cancellationToken).ConfigureAwait(false);
            }

            m_domainObjectsByKey.Add(key, identity);
        }

        /// <summary>
        /// Shared undo and remove step: the service drops the entry by identity, and the cache
        /// drops it by key.
        /// </summary>
        private void DoRemoveDomainObject(long identity, TAlternativeKey key)
        {
            m_identitiesService?.Remove(identity);
            m_domainObjectsByKey.Remove(key);
        }

        /// <summary>
        /// Creates unit of work commit verifying delegate.
        /// </summary>
        protected virtual IUnitOfWorkCommitVerifying CreateUnitOfWorkCommitVerifyingDelegate(IDomainObject domainObject)
        {
            // Builds the verifying object for this mapper type and the object's identity. It is
            // virtual so that subclasses can supply their own.
            return m_unitOfWorkCommitVerifyingFactory.Create<TMapper>(domainObject.Identity);
        }
    }
}
