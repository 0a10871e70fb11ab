/*
 * Keeps a register of domain objects that can be looked up by numeric identity, by an alternative
 * key, or listed and counted by context. Every lookup first asks an optional identities service,
 * which can answer definitively. If it cannot, the register uses a small memory cache that maps
 * alternative keys to identities, then falls back to the base register and finally to storage
 * queries that subclasses implement. Adding and removing objects is tied to the current unit of
 * work. Adds update the service and cache at once and are undone if the unit of work fails.
 * Removals are applied only when it succeeds. Start, stop and readiness calls reach the base
 * register first and then the identities service.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using static Acme.Wattle.Infrastructures.Instrumentations;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Utils;
using Microsoft.Extensions.Logging;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices {
    /// <summary>
    /// Stateless register that adds alternative-key and context lookups on top of the base register
    /// and can create proxies that decode objects into (key, context) pairs.
    /// </summary>
    public abstract class DomainObjectRegisterWithContextWithAlternativeKeyStateless<TDomainObject, TAlternativeKey, TContext, TMapperDto, TMapper>: DomainObjectRegisterStateless, IDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TAlternativeKey, TContext>, IDomainObjectRegisterManagement, IProxyDomainObjectRegisterFactory
        where TDomainObject: class, IDomainObject
        where TContext: IEquatable<TContext>
        where TMapperDto: IMapperDto
        where TMapper : IMapper {
        /// <summary>
        /// Optional; when null, each lookup skips the definitive answer and goes through the cache,
        /// the base register and the subclass queries.
        /// </summary>
        private IIdentitiesWithContextWithAlternativeKeyService<TAlternativeKey, TContext>? m_identitiesService;
        /// <summary>
        /// Set once in the constructor; it is the empty factory whenever the mapper disables units
        /// of work or no factory is supplied.
        /// </summary>
        private readonly IUnitOfWorkCommitVerifyingFactory m_unitOfWorkCommitVerifyingFactory;
        /// <summary>
        /// Optional source of proxy instances; when null, DoCreateProxy builds a plain proxy.
        /// </summary>
        private readonly Func<AltProxyDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TAlternativeKey, TContext>>? m_proxyFactory;

        /// <summary>
        /// Alternative key to identity cache; successful lookups add the entry again, and entries
        /// whose identity no longer resolves are removed.
        /// </summary>
        private IMemoryCacheSlim<long, TAlternativeKey> m_domainObjectsByKey;
        /// <summary>
        /// Splits a domain object into its alternative key (Item1) and context (Item2); used for
        /// add/remove bookkeeping and handed to every proxy.
        /// </summary>
        protected readonly Func<IDomainObject, (TAlternativeKey, TContext)> m_decodeDomainObject;

        protected DomainObjectRegisterWithContextWithAlternativeKeyStateless(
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
            IIdentitiesWithContextWithAlternativeKeyService<TAlternativeKey, TContext>? identitiesService,
            Func<IDomainObject, (TAlternativeKey, TContext)> decodeDomainObject,
            IUnitOfWorkCommitVerifyingFactory? unitOfWorkCommitVerifyingFactory,
            Func<AltProxyDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TAlternativeKey, TContext>>? proxyFactory)
            : base(typeId, name, dataMapper, dataActivator, activator, initializeThreadEmergencyTimeout, cache, mappers, timeService, workflowExceptionPolicy, exceptionPolicy, unitOfWorkProvider, logger) {
            m_domainObjectsByKey = domainObjectsByKey;
            m_identitiesService = identitiesService;
            // Only the decode function is mandatory; the service, verifying factory and proxy
            // factory may all be null.
            m_decodeDomainObject = decodeDomainObject ?? throw new ArgumentNullException(nameof(decodeDomainObject));
            m_proxyFactory = proxyFactory;
            var mapper = mappers.GetMapper<TMapper>();
            // The NoUnitOfWork mapper option overrides any supplied factory, so commit
            // verification is never delegated for such mappers.
            if (mapper.Options.HasFlag(MapperOptions.NoUnitOfWork)) {
                m_unitOfWorkCommitVerifyingFactory = new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            } else {
                m_unitOfWorkCommitVerifyingFactory = unitOfWorkCommitVerifyingFactory ?? new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            }
            // The service's monitor is nested under this register's monitor only when a service
            // exists; the cache monitor is always nested.
            if (m_identitiesService is not null) {
                m_registerInfrastructureMonitor.AddSubMonitor(m_identitiesService?.InfrastructureMonitor);
            }
            m_registerInfrastructureMonitor.AddSubMonitor(m_domainObjectsByKey.InfrastructureMonitor);
        }


        public IIdentitiesWithContextWithAlternativeKeyService<TAlternativeKey, TContext>? IdentitiesService => m_identitiesService;

        public IMemoryCacheSlim<long, TAlternativeKey> DomainObjectsByKey => m_domainObjectsByKey;

        /// <summary>
        /// Each lifecycle override runs the base step before the same step on the identities
        /// service, so the service follows the register's own state changes.
        /// </summary>
        public override void BeginStop() {
            base.BeginStop();
            m_identitiesService?.BeginStop();
        }

        public override void Start() {
            base.Start();
            m_identitiesService?.Start();
        }

        public override void Stop() {
            base.Stop();
            m_identitiesService?.Stop();
        }

        public override void WaitStop() {
            base.WaitStop();
            m_identitiesService?.WaitStop();
        }

        /// <summary>
        /// Readiness requires both parts; the service is only queried when the base register is
        /// already ready.
        /// </summary>
        public override bool GlobalIsReady {
            get {
                bool isReady = base.GlobalIsReady;
                if (isReady && m_identitiesService is not null) {
                    isReady = m_identitiesService.GlobalIsReady;
                }
                return isReady;
            }
        }

        /// <summary>
        /// The service and the cache are disposed through ref, which clears the fields, before the
        /// base register is disposed.
        /// </summary>
        protected override void Dispose(bool disposing) {
            CommonWattleExtensions.SilentDisposeAndFree(ref m_identitiesService);
            CommonWattleExtensions.SilentDisposeAndFree(ref m_domainObjectsByKey);
            base.Dispose(disposing);
        }

        /// <summary>
        /// Passes the service's context set (null without a service) and the subclass loader to a
        /// shared enumeration helper; the count methods below follow the same pattern.
        /// </summary>
        public IEnumerable<TDomainObject> GetEnumeratorByContext(TContext context) {
            return this.DoGetEnumerator<TDomainObject, TContext, TMapperDto>(m_identitiesService?.Contexts, context, DoGetEnumeratorByContext);
        }

        public IAsyncEnumerable<TDomainObject> GetEnumeratorByContextAsync(TContext context, CancellationToken cancellationToken = default) {
            return this.DoGetEnumeratorAsync<TDomainObject, TContext>(m_identitiesService?.Contexts, context, DoGetEnumeratorByContextAsync, cancellationToken);
        }

        public long GetObjectsCountByContext(TContext context) {
            return this.DoGetCount(m_identitiesService?.Contexts, context, DoGetObjectsCountByContext);
        }

        public ValueTask<long> GetObjectsCountByContextAsync(TContext context, CancellationToken cancellationToken = default) {
            return this.DoGetCountAsync(m_identitiesService?.Contexts, context, DoGetObjectsCountByContextAsync, cancellationToken);
        }

        /// <summary>
        /// A NotFound from the identities service returns null without touching the base register;
        /// any other result falls through to the base lookup.
        /// </summary>
        public override async ValueTask<IDomainObject?> FindAsync(long identity, CancellationToken cancellationToken = default) {
            if (m_identitiesService is not null) {
                var result = m_identitiesService.Find(identity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return null;
                }
            }
            return await base.FindAsync(identity, cancellationToken).ConfigureAwait(false);
        }

        public override IDomainObject? Find(long identity) {
            if (m_identitiesService is not null) {
                var result = m_identitiesService.Find(identity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return null;
                }
            }
            return base.Find(identity);
        }

        /// <summary>
        /// Unlike Find, both NotFound and Exists are definitive here; only other results reach the
        /// base check.
        /// </summary>
        public override async ValueTask<bool> ExistsAsync(long identity, CancellationToken cancellationToken = default) {
            if (m_identitiesService is not null) {
                var result = m_identitiesService.Find(identity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return false;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    return true;
                }
            }
            return await base.ExistsAsync(identity, cancellationToken).ConfigureAwait(false);
        }

        public override bool Exists(long identity) {
            if (m_identitiesService is not null) {
                var result = m_identitiesService.Find(identity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return false;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    return true;
                }
            }
            return base.Exists(identity);
        }

        /// <summary>
        /// Resolution order is the identities service, then the key cache, then the subclass
        /// storage query; the first definitive answer wins.
        /// </summary>
        public TDomainObject? FindByKey(TAlternativeKey key) {
            if (key is null) {
                throw new ArgumentNullException(nameof(key));
            }
            if (m_identitiesService is not null) {
                // Exists yields the identity directly, and NotFound is final; any other result
                // continues to the cache.
                var result = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return null;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    // base.Find is called instead of this.Find, so the identities service is not
                    // consulted a second time for the same identity.
                    var existsDomainObject = base.Find(existsIdentity);
                    if (existsDomainObject is not null) {
                        m_domainObjectsByKey.Add(key, existsIdentity);
                        return (TDomainObject)existsDomainObject;
                    } else {
                        // The service reported the key but the object could not be loaded, so the
                        // cached mapping is dropped and null is returned without asking storage.
                        m_domainObjectsByKey.Remove(key);
                        return null;
                    }
                }
            }
            // Counters record each cache lookup and whether it hit or missed; only the synchronous
            // path is instrumented.
            Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCount?.Add(1);
            if (m_domainObjectsByKey.TryGet(key, out long identity)) {
                Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountFound?.Add(1);
                var newDomainObject = base.Find(identity);
                if (newDomainObject is not null) {
                    m_domainObjectsByKey.Add(key, identity);
                    return (TDomainObject)newDomainObject;
                } else {
                    // A stale mapping is removed, and control continues to the storage query. For
                    // example, cached K→42 with Find(42) null drops K; if storage then returns Id
                    // 43, K→43 is cached.
                    m_domainObjectsByKey.Remove(key);
                }
            } else {
                Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountNotFound?.Add(1);
            }
            // Storage is the last resort and runs only when neither the service nor the cache
            // produced an object.
            IMapperDto? data = DoGetByKey(key);
            if (data is not null) {
                // The identity hook runs before the key is cached and the object is activated from
                // the returned data.
                DoIdentityBeforeMapperRead(data.Id);
                m_domainObjectsByKey.Add(key, data.Id);
                return (TDomainObject)m_dataActivator.LoadObject(data);
            } else {
                return null;
            }
        }

        /// <summary>
        /// Async counterpart of FindByKey with the same resolution order and cache upkeep, but
        /// without the instrumentation counters.
        /// </summary>
        public async ValueTask<TDomainObject?> FindByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default) {
            if (key is null) {
                throw new ArgumentNullException(nameof(key));
            }
            if (m_identitiesService is not null) {
                var result = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return null;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    var existsDomainObject = await base.FindAsync(existsIdentity, cancellationToken).ConfigureAwait(false);
                    if (existsDomainObject is not null) {
                        m_domainObjectsByKey.Add(key, existsIdentity);
                        return (TDomainObject)existsDomainObject;
                    } else {
                        m_domainObjectsByKey.Remove(key);
                        return default;
                    }
                }
            }
            if (m_domainObjectsByKey.TryGet(key, out long identity)) {
                var domainObject = await base.FindAsync(identity, cancellationToken).ConfigureAwait(false);
                if (domainObject is not null) {
                    m_domainObjectsByKey.Add(key, identity);
                    return (TDomainObject)domainObject;
                } else {
                    m_domainObjectsByKey.Remove(key);
                }
            }
            var data = await DoGetByKeyAsync(key, cancellationToken).ConfigureAwait(false);
            if (data is not null) {
                await DoIdentityBeforeMapperReadAsync(data.Id, cancellationToken).ConfigureAwait(false);
                m_domainObjectsByKey.Add(key, data.Id);
                return (TDomainObject)m_dataActivator.LoadObject(data);
            } else {
                return null;
            }
        }

        /// <summary>
        /// The cache is checked before the identities service, the reverse of FindByKeyAsync's
        /// order. A cached key answers true without consulting the service or storage.
        /// </summary>
        public async ValueTask<bool> ExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default) {
            if (key is null) {
                throw new ArgumentNullException(nameof(key));
            }
            if (m_domainObjectsByKey.Exists(key)) {
                return true;
            }
            if (m_identitiesService is not null) {
                var result = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return false;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    return true;
                }
            }
            // Reached only on a cache miss with no definitive service answer.
            return await DoExistsByKeyAsync(key, cancellationToken).ConfigureAwait(false);
        }

        public bool ExistsByKey(TAlternativeKey key) {
            if (key is null) {
                throw new ArgumentNullException(nameof(key));
            }
            if (m_domainObjectsByKey.Exists(key)) {
                return true;
            }
            if (m_identitiesService is not null) {
                var result = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);
                if (result == IdentitiesServiceResult.NotFound) {
                    return false;
                }
                if (result == IdentitiesServiceResult.Exists) {
                    return true;
                }
            }
            return DoExistsByKey(key);
        }

        /// <summary>
        /// Storage hooks for subclasses; the key-based ones run only when neither the cache nor the
        /// identities service settled the lookup.
        /// </summary>
        protected abstract ValueTask<bool> DoExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

        protected abstract bool DoExistsByKey(TAlternativeKey key);

        protected abstract ValueTask<IMapperDto?> DoGetByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default);

        protected abstract IMapperDto? DoGetByKey(TAlternativeKey key);

        /// <summary>
        /// The synchronous enumerator yields TMapperDto, while the async one yields the wider
        /// IMapperDto.
        /// </summary>
        protected abstract IEnumerable<TMapperDto> DoGetEnumeratorByContext(TContext context);

        protected abstract IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContextAsync(TContext context, CancellationToken cancellationToken = default);

        protected abstract long DoGetObjectsCountByContext(TContext context);

        protected abstract ValueTask<long> DoGetObjectsCountByContextAsync(TContext context, CancellationToken cancellationToken = default);

        public Guid DomainObjectTypeId => TypeId;
        /// <summary>
        /// Every proxy is given the decode function before it is returned, whichever way
        /// DoCreateProxy built it.
        /// </summary>
        public ProxyDomainObjectRegister Create() {
            var proxy = DoCreateProxy();
            proxy.Initialize(m_decodeDomainObject);
            return proxy;
        }
        /// <summary>
        /// Override to supply a custom proxy; by default the injected factory is used if present.
        /// </summary>
        protected virtual AltProxyDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TAlternativeKey, TContext> DoCreateProxy() {
            if (m_proxyFactory is not null) {
                return m_proxyFactory.Invoke();
            } else {
                return new AltProxyDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TAlternativeKey, TContext>();
            }
        }

        /// <summary>
        /// Removal is deferred: the service and cache entries are cleared only if the unit of work
        /// completes successfully.
        /// </summary>
        public void RemoveDomainObject(IDomainObject domainObject) {
            if (domainObject is null) {
                throw new ArgumentNullException(nameof(domainObject));
            }
            // The verifying object is built lazily through the lambda, keyed by this mapper type
            // and the object's identity.
            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));
            // Identity and key are captured now, so the deferred callback does not read the domain
            // object when it runs later.
            long identity = domainObject.Identity;
            var decode = m_decodeDomainObject.Invoke(domainObject);
            behaviour.SetSuccessfulAll(() => {
                DoRemoveDomainObject(identity, decode.Item1);
            });
            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);
        }

        /// <summary>
        /// Registration takes effect immediately, so lookups inside the same unit of work can find
        /// the new key; a failed unit of work runs the removal callback.
        /// </summary>
        public void AddDomainObject(IDomainObject domainObject) {
            if (domainObject is null) {
                throw new ArgumentNullException(nameof(domainObject));
            }
            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));
            long identity = domainObject.Identity;
            var decode = m_decodeDomainObject.Invoke(domainObject);
            // The rollback is attached before the behaviour is added and before any state changes,
            // so the state changes below always have a matching undo.
            behaviour.SetFailAll(() => {
                DoRemoveDomainObject(identity, decode.Item1);
            });
            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);
            // The service receives identity, key and context; the cache only maps key to identity.
            m_identitiesService?.Add(identity, decode.Item1, decode.Item2);
            m_domainObjectsByKey.Add(decode.Item1, identity);
        }

        /// <summary>
        /// Same flow as AddDomainObject, but awaits the service's asynchronous add before caching
        /// the key.
        /// </summary>
        public async ValueTask AddDomainObjectAsync(IDomainObject domainObject, CancellationToken cancellationToken = default) {
            if (domainObject is null) {
                throw new ArgumentNullException(nameof(domainObject));
            }
            var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(() => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));
            long identity = domainObject.Identity;
            var decode = m_decodeDomainObject.Invoke(domainObject);
            behaviour.SetFailAll(() => {
                DoRemoveDomainObject(identity, decode.Item1);
            });
            UnitOfWorkProvider.Instance.AddBehaviour(behaviour);
            if (m_identitiesService is not null) {
                await m_identitiesService.AddAsync(identity, decode.Item1, decode.Item2, cancellationToken).ConfigureAwait(false);
            }
            m_domainObjectsByKey.Add(decode.Item1, identity);
        }

        /// <summary>
        /// Shared undo and removal step, clearing the identity from the service and the key from
        /// the cache.
        /// </summary>
        private void DoRemoveDomainObject(long identity, TAlternativeKey key) {
            m_identitiesService?.Remove(identity);
            m_domainObjectsByKey.Remove(key);
        }

        /// <summary>
        /// Overridable; by default delegates to the factory chosen in the constructor for this
        /// mapper type and identity.
        /// </summary>
        protected virtual IUnitOfWorkCommitVerifying CreateUnitOfWorkCommitVerifyingDelegate(IDomainObject domainObject) {
            return m_unitOfWorkCommitVerifyingFactory.Create<TMapper>(domainObject.Identity);
        }
    }
}
