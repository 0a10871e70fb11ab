/*
 * Concrete alternative-key register that answers key lookups (exists and get, sync and async) by
 * calling a mapper through delegates built once in the constructor. The constructor settles how a
 * key is turned into mapper arguments, either from the given decodeAlternativeKey pair or from
 * AlternativeKeyIndexAttribute, and then builds four invokers for the named alternative key. Each
 * lookup reads the mappers session from the unit of work current at call time and passes it, with
 * the stored mapper and the key, to the matching delegate.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices
{
    /// <summary>
    /// Класс описывает поведение получателя доменных объектов с alternative key
    /// с маппером по умолчанию
    /// </summary>
    /// <typeparam name="TDomainObject">Тип доменного объекта</typeparam>
    /// <typeparam name="TAlternativeKey">Тип alternative key</typeparam>
    /// <typeparam name="TMapper">Тип маппера</typeparam>
    [DebuggerDisplay("Name: {Name}; TypeId: {DomainObjectTypeId}; Count: {Count}")]
    [DataContract(IsReference = true)]
    public abstract class DomainObjectRegisterWithAlternativeKeyStatelessDefault<TDomainObject, TAlternativeKey, TMapper> : DomainObjectRegisterWithAlternativeKeyStateless<TDomainObject, TAlternativeKey, TMapper>
        where TDomainObject : class, IDomainObject
        where TMapper : IMapper
    {
        /// <summary>
        /// Mapper instance handed to every key delegate; the constructor rejects null.
        /// </summary>
        private readonly TMapper m_mapper;

        /// <summary>
        /// Invokers built by MapperCallHelpers from nameAlternativeKey and the key decode; they
        /// take the mapper and session as arguments, so one delegate serves any session.
        /// </summary>
        private readonly Func<TMapper, IMappersSession, TAlternativeKey, bool> m_existsByKey;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey, CancellationToken, ValueTask<bool>> m_existsByKeyAsync;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey, IMapperDto> m_getByKey;
        private readonly Func<TMapper, IMappersSession, TAlternativeKey, CancellationToken, ValueTask<IMapperDto>> m_getByKeyAsync;

        protected DomainObjectRegisterWithAlternativeKeyStatelessDefault(Guid typeId, string name, IDomainObjectDataMapper dataMapper, IDomainObjectDataActivator dataActivator, IDomainObjectActivator activator, TimeSpan initializeThreadEmergencyTimeout, IReadOnlyDomainObjectsMemoryCache cache, IMappers mappers, ITimeService timeService, IWorkflowExceptionPolicy workflowExceptionPolicy, IExceptionPolicy exceptionPolicy, IUnitOfWorkProvider unitOfWorkProvider, ILogger logger, IMemoryCacheSlim<long, TAlternativeKey> domainObjectsByKey, IIdentitiesWithAlternativeKeyService<TAlternativeKey> identitiesService, TMapper mapper, string nameAlternativeKey, Func<IDomainObject, TAlternativeKey> decodeDomainObject, IUnitOfWorkCommitVerifyingFactory unitOfWorkCommitVerifyingFactory, (Type[] ArgumentTypes, Func<TAlternativeKey, object[]> Decode)? decodeAlternativeKey = default)
            : base(typeId, name, dataMapper, dataActivator, activator, initializeThreadEmergencyTimeout, cache, mappers, timeService, workflowExceptionPolicy, exceptionPolicy, unitOfWorkProvider, logger, domainObjectsByKey, identitiesService, decodeDomainObject, unitOfWorkCommitVerifyingFactory)
        {
            m_mapper = mapper ?? throw new ArgumentNullException(nameof(mapper));

            // With no decode pair given, the one AlternativeKeyIndexAttribute provides for
            // TAlternativeKey is used, and the same resolved value feeds all four helper calls
            // below.
            decodeAlternativeKey ??= AlternativeKeyIndexAttribute.GetDecode<TAlternativeKey>();
            m_existsByKey = MapperCallHelpers.GetExistsByKey<TMapper, TAlternativeKey>(nameAlternativeKey, decodeAlternativeKey);
            m_existsByKeyAsync = MapperCallHelpers.GetExistsByKeyAsync<TMapper, TAlternativeKey>(nameAlternativeKey, decodeAlternativeKey);
            m_getByKey = MapperCallHelpers.GetByKey<TMapper, TAlternativeKey>(nameAlternativeKey, decodeAlternativeKey);
            m_getByKeyAsync = MapperCallHelpers.GetByKeyAsync<TMapper, TAlternativeKey>(nameAlternativeKey, decodeAlternativeKey);
        }

        protected override async ValueTask<bool> DoExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
        {
            // The session is read per call rather than cached, so the lookup runs in the caller's
            // current unit of work.
            var session = m_unitOfWorkProvider.Instance.MappersSession;
            return await m_existsByKeyAsync(m_mapper, session, key, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }
        protected override bool DoExistsByKey(TAlternativeKey key)
        {
            IMappersSession session = m_unitOfWorkProvider.Instance.MappersSession;
            return m_existsByKey(m_mapper, session, key);
        }

        protected override ValueTask<IMapperDto> DoGetByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
        {
            // The mapper's ValueTask is returned as is, without awaiting or ConfigureAwait.
            return m_getByKeyAsync(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key, cancellationToken);
        }
        protected override IMapperDto DoGetByKey(TAlternativeKey key)
        {
            return m_getByKey(m_mapper, m_unitOfWorkProvider.Instance.MappersSession, key);
        }
    }
}
