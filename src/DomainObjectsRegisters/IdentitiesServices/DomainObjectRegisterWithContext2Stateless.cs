/*
 * Abstract register for domain objects indexed by two contexts, optionally backed by an identities
 * service that tracks identities with their context pairs. Context queries go through base helpers
 * that receive the service's matching context index (null when there is no service) and the
 * derived class's storage reader. Find and Exists ask the service first and answer directly only
 * on its definite results, otherwise deferring to the base lookup. Adding or removing registers a
 * unit-of-work behaviour carrying a commit verifier; an add updates the service at once and is
 * undone if the unit of work fails, while a remove waits for success. Lifecycle calls reach the
 * base first, then the service.
 */
using System.Runtime.Serialization;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices
{
    /// <summary>
    /// Класс описывает поведение получателя доменных объектов с двумя контекстами
    /// и сервисом идентификации
    /// </summary>
    /// <typeparam name="TDomainObject">Тип доменного объекта</typeparam>
    [DebuggerDisplay("Name: {Name}; TypeId: {DomainObjectTypeId}; Count: {Count}")]
    [DataContract(IsReference = true)]
    public abstract class DomainObjectRegisterWithContext2Stateless<TDomainObject, TContext1, TContext2, TMapperDto, TMapper>
            : DomainObjectRegisterStateless
            , IDomainObjectRegisterWithContext2<TDomainObject, TContext1, TContext2>
        where TDomainObject : class, IDomainObject
        where TContext1 : IEquatable<TContext1>
        where TContext2 : IEquatable<TContext2>
        where TMapperDto : IMapperDto
        where TMapper : IMapper
    {
        /// <summary>
        /// May be null; every use checks it, and with no service the context indexes, readiness
        /// check and tracking are skipped. Not readonly because Dispose passes it by ref.
        /// </summary>
        private IIdentitiesWithContext2Service<TContext1, TContext2> m_identitiesService;

        /// <summary>
        /// Extracts both contexts of an object when it is added to the service; the constructor
        /// rejects null.
        /// </summary>
        private readonly Func<IDomainObject, (TContext1 Context1, TContext2 Context2)> m_decodeDomainObject;

        /// <summary>
        /// Chosen in the constructor from the mapper's options; used only to build commit
        /// verifiers.
        /// </summary>
        private readonly IUnitOfWorkCommitVerifyingFactory m_unitOfWorkCommitVerifyingFactory;

        /// <summary>
        /// Storage readers supplied by the derived class for the first context; the public Context1
        /// members pass them to the base helpers.
        /// </summary>
        protected abstract IEnumerable<TMapperDto> DoGetEnumeratorByContext1(TContext1 context);
        protected abstract IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext1Async(TContext1 context, CancellationToken cancellationToken = default);
        protected abstract long DoGetObjectsCountByContext1(TContext1 context);
        protected abstract ValueTask<long> DoGetObjectsCountByContext1Async(TContext1 context, CancellationToken cancellationToken = default);

        /// <summary>
        /// Same set of storage readers for the second context.
        /// </summary>
        protected abstract IEnumerable<TMapperDto> DoGetEnumeratorByContext2(TContext2 context);
        protected abstract IAsyncEnumerable<IMapperDto> DoGetEnumeratorByContext2Async(TContext2 context, CancellationToken cancellationToken = default);
        protected abstract long DoGetObjectsCountByContext2(TContext2 context);
        protected abstract ValueTask<long> DoGetObjectsCountByContext2Async(TContext2 context, CancellationToken cancellationToken = default);

        /// <summary>
        /// Called by Create to build the proxy register.
        /// </summary>
        protected abstract AltProxyDomainObjectRegisterWithContext2<TDomainObject, TContext1, TContext2> DoCreateProxy();

        protected DomainObjectRegisterWithContext2Stateless(Guid typeId, string name, IDomainObjectDataMapper dataMapper, IDomainObjectDataActivator dataActivator, IDomainObjectActivator activator, TimeSpan initializeThreadEmergencyTimeout, IReadOnlyDomainObjectsMemoryCache cache, IMappers mappers, ITimeService timeService
            , IWorkflowExceptionPolicy workflowExceptionPolicy, IExceptionPolicy exceptionPolicy, IUnitOfWorkProvider unitOfWorkProvider, ILogger logger, IIdentitiesWithContext2Service<TContext1, TContext2> identitiesService
            , Func<IDomainObject, (TContext1 Context1, TContext2 Context2)> decodeDomainObject, IUnitOfWorkCommitVerifyingFactory unitOfWorkCommitVerifyingFactory
            )
            : base(typeId, name, dataMapper, dataActivator, activator, initializeThreadEmergencyTimeout, cache, mappers, timeService, workflowExceptionPolicy, exceptionPolicy, unitOfWorkProvider, logger)
        {
            m_identitiesService = identitiesService;

            m_decodeDomainObject = decodeDomainObject ?? throw new ArgumentNullException(nameof(decodeDomainObject));

            // Mask test: if Options has the ReadOnly bit set, the AND yields exactly ReadOnly and
            // the supplied factory is ignored in favour of the empty one; otherwise the supplied
            // factory is used, or the empty one when it is null.
            var mapper = mappers.GetMapper<TMapper>();
            if (MapperOptions.ReadOnly == (mapper.Options & MapperOptions.ReadOnly))
            {
                m_unitOfWorkCommitVerifyingFactory = new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            }
            else
            {
                m_unitOfWorkCommitVerifyingFactory = unitOfWorkCommitVerifyingFactory ?? new UnitOfWorkCommitVerifyingFactoryEmpty(m_unitOfWorkProvider);
            }

            // The service's monitor becomes a sub-monitor only when a service is present.
            if (m_identitiesService != null)
            {
                m_registerInfrastructureMonitor.AddSubMonitor(m_identitiesService?.InfrastructureMonitor);
            }
        }

        public IIdentitiesWithContext2Service<TContext1, TContext2> IdentitiesService => m_identitiesService;

        public override void BeginStop()
        {
            // In each lifecycle call the base acts before the service.
            base.BeginStop();

            m_identitiesService?.BeginStop();
        }
        public override void Start()
        {
            base.Start();

            m_identitiesService?.Start();
        }
        public override void Stop()
        {
            base.Stop();

            m_identitiesService?.Stop();
        }
        public override void WaitStop()
        {
            base.WaitStop();

            m_identitiesService?.WaitStop();
        }

        public override bool GlobalIsReady
        {
            get
            {
                // Readiness is the AND of base and service; the service is asked only if the base
                // is ready, so base false returns false without touching it.
                var globalIsReady = base.GlobalIsReady;
                if (globalIsReady && m_identitiesService != null)
                {
                    globalIsReady = m_identitiesService.GlobalIsReady;
                }

                return globalIsReady;
            }
        }

        protected override void Dispose(bool disposing)
        {
            // The service is released before base disposal; the field is passed by ref to the
            // helper.
            CommonWattleExtensions.SilentDisposeAndFree(ref m_identitiesService);

            base.Dispose(disposing);
        }

        public IEnumerable<TDomainObject> GetEnumeratorByContext1(TContext1 context)
        {
            // With no service the index argument is null, and the helper receives only the context
            // and the storage reader.
            return DoGetEnumerator<TDomainObject, TContext1, TMapperDto>(m_identitiesService?.Contexts1, context, DoGetEnumeratorByContext1);
        }
        public IAsyncEnumerable<TDomainObject> GetEnumeratorByContext1Async(TContext1 context, CancellationToken cancellationToken = default)
        {
            return DoGetEnumeratorAsync<TDomainObject, TContext1>(m_identitiesService?.Contexts1, context, DoGetEnumeratorByContext1Async, cancellationToken);
        }
        public long GetObjectsCountByContext1(TContext1 context)
        {
            return DoGetCount(m_identitiesService?.Contexts1, context, DoGetObjectsCountByContext1);
        }
        public ValueTask<long> GetObjectsCountByContext1Async(TContext1 context, CancellationToken cancellationToken = default)
        {
            return DoGetCountAsync(m_identitiesService?.Contexts1, context, DoGetObjectsCountByContext1Async, cancellationToken);
        }

        public IEnumerable<TDomainObject> GetEnumeratorByContext2(TContext2 context)
        {
            return DoGetEnumerator<TDomainObject, TContext2, TMapperDto>(m_identitiesService?.Contexts2, context, DoGetEnumeratorByContext2);
        }
        public IAsyncEnumerable<TDomainObject> GetEnumeratorByContext2Async(TContext2 context, CancellationToken cancellationToken = default)
        {
            return DoGetEnumeratorAsync<TDomainObject, TContext2>(m_identitiesService?.Contexts2, context, DoGetEnumeratorByContext2Async, cancellationToken);
        }
        public long GetObjectsCountByContext2(TContext2 context)
        {
            return DoGetCount(m_identitiesService?.Contexts2, context, DoGetObjectsCountByContext2);
        }
        public ValueTask<long> GetObjectsCountByContext2Async(TContext2 context, CancellationToken cancellationToken = default)
        {
            return DoGetCountAsync(m_identitiesService?.Contexts2, context, DoGetObjectsCountByContext2Async, cancellationToken);
        }

        public override async ValueTask<IDomainObject> FindAsync(long identity, CancellationToken cancellationToken = default)
        {
            // Only NotFound short-circuits; any other answer still loads the object through the
            // base, since the service tracks identities, not objects.
            if (m_identitiesService != null)
            {
                var result = m_identitiesService.Find(identity);
                if (IdentitiesServiceResult.NotFound == result)
                {
                    return null;
                }
            }

            return await base.FindAsync(identity, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        public override IDomainObject Find(long identity)
        {
            if (m_identitiesService != null)
            {
                var result = m_identitiesService.Find(identity);
                if (IdentitiesServiceResult.NotFound == result)
                {
                    return null;
                }
            }

            return base.Find(identity);
        }
        public override async ValueTask<bool> ExistsAsync(long identity, CancellationToken cancellationToken = default)
        {
            if (m_identitiesService != null)
            {
                // Both NotFound and Exists are answered from the service without storage access;
                // any other result falls through to the base check.
                var result = m_identitiesService.Find(identity);
                if (IdentitiesServiceResult.NotFound == result)
                {
                    return false;
                }
                if (IdentitiesServiceResult.Exists == result)
                {
                    return true;
                }
            }

            return await base.ExistsAsync(identity, cancellationToken).ConfigureAwait(continueOnCapturedContext: false);
        }
        public override bool Exists(long identity)
        {
            if (m_identitiesService != null)
            {
                var result = m_identitiesService.Find(identity);
                if (IdentitiesServiceResult.NotFound == result)
                {
                    return false;
                }
                if (IdentitiesServiceResult.Exists == result)
                {
                    return true;
                }
            }

            return base.Exists(identity);
        }

        #region IProxyDomainObjectRegisterFactory

        public Guid DomainObjectTypeId => TypeId;

        /// <summary>
        /// Factory method for the proxy register.
        /// </summary>
        public ProxyDomainObjectRegister Create()
        {
            return DoCreateProxy();
        }

        #endregion
        #region IDomainObjectRegisterManagement

        public void RemoveDomainObject(IDomainObject domainObject)
        {
            if (null == domainObject)
            {
                throw new ArgumentNullException(nameof(domainObject));
            }

            // With no service, removal does nothing beyond the null check.
            if (m_identitiesService != null)
            {
                // The verifier is produced through the delegate rather than created here.
                var domainBehaviourWithConfirmation = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(delegate
                {
                    return CreateUnitOfWorkCommitVerifyingDelegate(domainObject);
                });

                // The identity is read now so the callback removes the value current at this call.
                var identity = domainObject.Identity;
                // The service forgets the identity only after the unit of work succeeds, so it
                // stays visible through the service until then.
                domainBehaviourWithConfirmation.SetSuccessfulAll(delegate
                {
                    DoRemoveDomainObject(identity);
                });

                UnitOfWorkProvider.Instance.AddBehaviour(domainBehaviourWithConfirmation);
            }
        }

        public void AddDomainObject(IDomainObject domainObject)
        {
            if (null == domainObject)
            {
                throw new ArgumentNullException(nameof(domainObject));
            }

            if (m_identitiesService != null)
            {
                var domainBehaviourWithConfirmation = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(delegate
                {
                    return CreateUnitOfWorkCommitVerifyingDelegate(domainObject);
                });

                var identity = domainObject.Identity;
                // Contexts are decoded before anything is registered, so a throwing decoder adds
                // no behaviour.
                var (context1, context2) = m_decodeDomainObject(domainObject);

                // Compensation: if the unit of work fails, the identity added below is removed
                // again.
                domainBehaviourWithConfirmation.SetFailAll(delegate
                {
                    DoRemoveDomainObject(identity);
                });
                UnitOfWorkProvider.Instance.AddBehaviour(domainBehaviourWithConfirmation);

                // Added immediately, before commit, so service lookups already see it; the fail
                // callback covers rollback.
                m_identitiesService.Add(identity, context1, context2);
            }
        }
        
        public ValueTask AddDomainObjectAsync(IDomainObject domainObject, CancellationToken cancellationToken = default)
        {
            if (null == domainObject)
            {
                throw new ArgumentNullException(nameof(domainObject));
            }

            if (m_identitiesService != null)
            {
                var domainBehaviourWithConfirmation = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(delegate
                {
                    return CreateUnitOfWorkCommitVerifyingDelegate(domainObject);
                });

                var identity = domainObject.Identity;
                var (context1, context2) = m_decodeDomainObject(domainObject);

                domainBehaviourWithConfirmation.SetFailAll(delegate
                {
                    DoRemoveDomainObject(identity);
                });
                UnitOfWorkProvider.Instance.AddBehaviour(domainBehaviourWithConfirmation);

                // The behaviour is registered before the async add starts, and the service's
                // ValueTask is returned without awaiting.
                return m_identitiesService.AddAsync(identity, context1, context2, cancellationToken);
            }    

            // No service means nothing to track, so a completed task is returned.
            return ValueTask.CompletedTask;
        }
        
        private void DoRemoveDomainObject(long identity)
        {
            // Relies on a non-null service; callers reach it only from branches that checked it.
            m_identitiesService.Remove(identity);
        }

        /// <summary>
        /// Overridable; by default asks the factory chosen in the constructor for a verifier keyed
        /// by TMapper and the object's identity.
        /// </summary>
        protected virtual IUnitOfWorkCommitVerifying CreateUnitOfWorkCommitVerifyingDelegate(IDomainObject domainObject)
        {
            return m_unitOfWorkCommitVerifyingFactory.Create<TMapper>(domainObject.Identity);
        }

        #endregion
    }
}
