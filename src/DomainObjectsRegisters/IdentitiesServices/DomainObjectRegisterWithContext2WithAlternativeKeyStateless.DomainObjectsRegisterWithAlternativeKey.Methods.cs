/*
 * Adds lookups by an alternative key and by two contexts to a stateless domain-object register. An
 * optional identities service answers first, then a memory cache that maps each key to an
 * identity, then the storage queries supplied by derived classes. Lifecycle calls go to the base
 * register first and are then forwarded to the identities service. Adding or removing an object
 * registers a unit-of-work behaviour. An add updates the identities service and the key cache at
 * once and undoes both if the unit of work fails. A remove clears them only after the unit of work
 * succeeds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Acme.Wattle.Caching.Interfaces;
using Acme.Wattle.DomainObjects.IdentitiesServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Infrastructures;
using Acme.Wattle.Infrastructures.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Mappers.Primitives;
using Acme.Wattle.Utils;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters.IdentitiesServices;

/// <summary>Реестр доменных объектов. Реестр по идентификатору сервиса времени жизни (<see cref="ITimeService"/>).</summary>
/// <typeparam name="TDomainObject">Тип доменного объекта.</typeparam>
/// <typeparam name="TAlternativeKey">Тип ключа реестра.</typeparam>
/// <typeparam name="TContext1">Тип идентификатора первого контекста.</typeparam>
/// <typeparam name="TContext2">Тип идентификатора второго контекста.</typeparam>
/// <typeparam name="TMapperDto">DTO для данных объекта доменного объекта.</typeparam>
/// <typeparam name="TMapper">Тип преобразователя для доменного объекта.</typeparam>
public partial class DomainObjectRegisterWithContext2WithAlternativeKeyStateless<TDomainObject, TAlternativeKey, TContext1, TContext2, TMapperDto, TMapper>
{
    #region Поля и свойства

    /// <summary><inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TKey,TContext1,TContext2}.IdentitiesService"/>: <see cref="m_identitiesService"/>.</summary>
    public IIdentitiesWithContext2WithAlternativeKeyService<TAlternativeKey, TContext1, TContext2> IdentitiesService => m_identitiesService;

    /// <summary>Обёртка над кэшем доменных объектов, по альтернативному ключу.</summary>
    public IMemoryCacheSlim<long, TAlternativeKey> DomainObjectsByKey => m_domainObjectsByKey;

    #endregion

    #region Методы

    /// <summary>
    /// Шаг процесса остановки объекта (<see cref="DrivenObject.Stop()"/>): <inheritdoc cref="DrivenObjectStatus.Stopping"/> -> <inheritdoc cref="DrivenObjectStatus.Stopped"/>.</summary>
    public override void BeginStop()
    {
        // The base register changes state first; the identities service follows in the same order
        // for start, stop and wait.
        base.BeginStop();

        // The identities service is optional (the constructor accepts null), so every forward uses
        // the null-conditional call.
        m_identitiesService?.BeginStop();
    }

    /// <summary>
    /// Запустить объект: <see cref="DrivenObjectStatus.Stopped"/> -> <see cref="DrivenObjectStatus.Starting"/> -> <see cref="DrivenObjectStatus.Started"/>.
    /// Если объект запущен ранее (<see cref="DrivenObjectStatus.Started"/>), ничего не делает.
    /// </summary>
    public override void Start()
    {
        base.Start();

        m_identitiesService?.Start();
    }

    /// <summary>
    /// Остановить объект: <see cref="DrivenObjectStatus.Started"/> -> <see cref="DrivenObjectStatus.Stopping"/> -> <see cref="DrivenObjectStatus.Stopped"/>.
    /// Если объект остановлен ранее (<see cref="DrivenObjectStatus.Stopped"/>), ничего не делает.
    /// </summary>
    public override void Stop()
    {
        base.Stop();

        m_identitiesService?.Stop();
    }

    /// <summary>
    /// Ждёт, пока объект завершит процесс остановки. Если объект не инициализирован (вернул <see langword="false"/> в <see cref="Initialize"/>), ничего не делает.
    /// Если объект остановлен (метод <see cref="Stop()"/>), ничего не делает.
    /// </summary>
    public override void WaitStop()
    {
        // The register's own stop completes before the wait on the identities service's stop.
        base.WaitStop();

        m_identitiesService?.WaitStop();
    }

    /// <summary>
    /// Признак того, что все зависимые объекты полностью инициализированы.
    /// </summary>
    public override bool GlobalIsReady
    {
        get
        {
            // The identities service is asked only when the base is already ready, so a base that
            // is not ready decides the result alone.
            bool isReady = base.GlobalIsReady;

            if (isReady)
            {
                // A register without an identities service counts as ready on this part.
                isReady = m_identitiesService == null || m_identitiesService.GlobalIsReady;
            }

            return isReady;
        }
    }

    /// <summary><inheritdoc cref="Disposable.Dispose(bool)"/></summary>
    protected override void Dispose(bool disposing)
    {
        // Both owned helpers are released before the base. Each field is passed by ref, which lets
        // the helper reset the field itself.
        CommonWattleExtensions.SilentDisposeAndFree(ref m_identitiesService);
        CommonWattleExtensions.SilentDisposeAndFree(ref m_domainObjectsByKey);

        base.Dispose(disposing);
    }

    #endregion

    #region Методы IDomainObjectRegisterWithContext2WithAlternativeKey

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetEnumeratorByContext1(TContext1)"/>
    public IEnumerable<TDomainObject> GetEnumeratorByContext1(TContext1 context)
    {
        // Passes the first-context index of the identities service, or null when there is no
        // service, together with the storage query, to the shared base helper.
        return DoGetEnumerator<TDomainObject, TContext1, TMapperDto>(m_identitiesService?.Contexts1, context, DoGetEnumeratorByContext1);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetEnumeratorByContext1Async(TContext1,System.Threading.CancellationToken)"/>
    public IAsyncEnumerable<TDomainObject> GetEnumeratorByContext1Async(TContext1 context, CancellationToken cancellationToken = default)
    {
        // Same pattern as the synchronous variant, with the async storage stream and the
        // cancellation token.
        return DoGetEnumeratorAsync<TDomainObject, TContext1>(m_identitiesService?.Contexts1, context, DoGetEnumeratorByContext1Async, cancellationToken);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetObjectsCountByContext1(TContext1)"/>
    public long GetObjectsCountByContext1(TContext1 context)
    {
        // Counts go through the same helper shape: the identities service's first-context index,
        // or null, plus the storage count query.
        return DoGetCount(m_identitiesService?.Contexts1, context, DoGetObjectsCountByContext1);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetObjectsCountByContext1Async(TContext1,System.Threading.CancellationToken)"/>
    public ValueTask<long> GetObjectsCountByContext1Async(TContext1 context, CancellationToken cancellationToken = default)
    {
        return DoGetCountAsync(m_identitiesService?.Contexts1, context, DoGetObjectsCountByContext1Async, cancellationToken);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetEnumeratorByContext2(TContext2)"/>
    public IEnumerable<TDomainObject> GetEnumeratorByContext2(TContext2 context)
    {
        // Mirrors the first-context methods, using the second-context index of the identities
        // service.
        return DoGetEnumerator<TDomainObject, TContext2, TMapperDto>(m_identitiesService?.Contexts2, context, DoGetEnumeratorByContext2);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetEnumeratorByContext2Async(TContext2,System.Threading.CancellationToken)"/>
    public IAsyncEnumerable<TDomainObject> GetEnumeratorByContext2Async(TContext2 context, CancellationToken cancellationToken = default)
    {
        return DoGetEnumeratorAsync<TDomainObject, TContext2>(m_identitiesService?.Contexts2, context, DoGetEnumeratorByContext2Async, cancellationToken);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetObjectsCountByContext2(TContext2)"/>
    public long GetObjectsCountByContext2(TContext2 context)
    {
        return DoGetCount(m_identitiesService?.Contexts2, context, DoGetObjectsCountByContext2);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.GetObjectsCountByContext2Async(TContext2,System.Threading.CancellationToken)"/>
    public ValueTask<long> GetObjectsCountByContext2Async(TContext2 context, CancellationToken cancellationToken = default)
    {
        return DoGetCountAsync(m_identitiesService?.Contexts2, context, DoGetObjectsCountByContext2Async, cancellationToken);
    }

    /// <inheritdoc cref="IDomainObjectRegisterStateless.FindAsync(long,CancellationToken)"/>
    public override async ValueTask<IDomainObject?> FindAsync(long identity, CancellationToken cancellationToken = default)
    {
        // Only a definite NotFound from the identities service ends the search early with null.
        // Any other result falls through to the base lookup.
        if (m_identitiesService != null)
        {
            if (m_identitiesService.Find(identity) == IdentitiesServiceResult.NotFound)
            {
                return default;
            }
        }

        return await base.FindAsync(identity, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <inheritdoc cref="Find(long)"/>
    public override IDomainObject? Find(long identity)
    {
        // Same early exit as FindAsync, so an identity unknown to the service never reaches the
        // base lookup.
        if (m_identitiesService != null)
        {
            if (m_identitiesService.Find(identity) == IdentitiesServiceResult.NotFound)
            {
                return default;
            }
        }

        return base.Find(identity);
    }

    /// <inheritdoc cref="ExistsAsync(long,CancellationToken)"/>
    public override async ValueTask<bool> ExistsAsync(long identity, CancellationToken cancellationToken = default)
    {
        if (m_identitiesService != null)
        {
            // The service result has three outcomes: NotFound gives false and Exists gives true,
            // both without touching the base. Any other value falls through to the base check.
            var res = m_identitiesService.Find(identity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return false;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                return true;
            }
        }

        return await base.ExistsAsync(identity, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <inheritdoc cref="Exists(long)"/>
    public override bool Exists(long identity)
    {
        if (m_identitiesService != null)
        {
            var res = m_identitiesService.Find(identity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return false;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                return true;
            }
        }

        return base.Exists(identity);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.FindByKey"/>
    public TDomainObject? FindByKey(TAlternativeKey key)
    {
        // A null key is rejected before any cache or service is consulted.
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (m_identitiesService != null)
        {
            // When the service exists, it resolves the key to an identity. A decisive answer here
            // ends the method without reaching the key cache or storage.
            var res = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return default;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                // Calls base.Find rather than this class's Find override, so the identities
                // service is not queried a second time for the same identity.
                IDomainObject? existsData = base.Find(existsIdentity);

                if (existsData != null)
                {
                    // Refreshes the key cache with the identity confirmed by the service.
                    m_domainObjectsByKey.Add(key, existsIdentity);

                    return (TDomainObject)existsData;
                }

                // Если данные не найдены, то не посылаем запрос к данным. Элемент не найден.
                m_domainObjectsByKey.Remove(key);

                // The service knew the key, but the object could not be loaded, so the stale cache
                // entry is dropped and null is returned.
                return default;
            }
        }

        // Counts each lookup that reaches the key cache, split below into hits and misses.
        // FindByKeyAsync records none of these counters.
        Instrumentations.Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCount?.Add(1);

        // A cache hit only gives an identity; the object still has to be found through base.Find.
        if (m_domainObjectsByKey.TryGet(key, out long identity))
        {
            Instrumentations.Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountFound?.Add(1);

            IDomainObject? existsData = base.Find(identity);

            if (existsData != null)
            {
                // Re-adding the same pair after a successful load keeps the entry in the cache.
                m_domainObjectsByKey.Add(key, identity);

                return (TDomainObject)existsData;
            }

            // The cached identity no longer resolves to an object. The entry is removed and the
            // lookup falls through to storage.
            m_domainObjectsByKey.Remove(key);
        }
        else
        {
            Instrumentations.Instrumentation?.DomainObjectRegistersCachesAlternativeKeysFindCountNotFound?.Add(1);
        }

        // Last resort: the derived class reads the object's data by key from storage.
        IMapperDto? data = DoGetByKey(key);

        if (data != null)
        {
            // The identity from storage is processed before the key cache is updated and before
            // the activator builds the object from the same data.
            DoIdentityBeforeMapperRead(data.Id);

            m_domainObjectsByKey.Add(key, data.Id);

            // Загружаем данные объекта.
            return (TDomainObject)m_dataActivator.LoadObject(data);
        }

        // Neither the service, the cache nor storage knows the key.
        return default;
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.FindByKeyAsync"/>
    public async ValueTask<TDomainObject?> FindByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (m_identitiesService != null)
        {
            var res = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return default;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                // Uses base.FindAsync for the same reason as the synchronous variant: it avoids
                // asking the identities service again.
                IDomainObject? existsData = await base.FindAsync(existsIdentity, cancellationToken)
                    .ConfigureAwait(continueOnCapturedContext: false);

                if (existsData != null)
                {
                    m_domainObjectsByKey.Add(key, existsIdentity);

                    return (TDomainObject)existsData;
                }

                // Если данные не найдены, то не посылаем запрос к данным. Элемент не найден.
                m_domainObjectsByKey.Remove(key);

                return default;
            }
        }

        // Same cache-then-storage path as FindByKey, without the instrumentation counters.
        if (m_domainObjectsByKey.TryGet(key, out long identity))
        {
            IDomainObject? existsData = await base.FindAsync(identity, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            if (existsData != null)
            {
                m_domainObjectsByKey.Add(key, identity);

                return (TDomainObject)existsData;
            }

            m_domainObjectsByKey.Remove(key);
        }

        // The async storage read by key, honouring the cancellation token.
        IMapperDto? data = await DoGetByKeyAsync(key, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);

        if (data != null)
        {
            // Awaited before the cache is updated and the object is loaded, keeping the same order
            // as the synchronous path.
            await DoIdentityBeforeMapperReadAsync(data.Id, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);

            m_domainObjectsByKey.Add(key, data.Id);

            // Загружаем данные объекта.
            return (TDomainObject)m_dataActivator.LoadObject(data);
        }

        return default;
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.ExistsByKeyAsync"/>
    public async ValueTask<bool> ExistsByKeyAsync(TAlternativeKey key, CancellationToken cancellationToken = default)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        // Unlike FindByKey, the key cache is checked first here. A cached key returns true without
        // confirming that the object still loads.
        if (m_domainObjectsByKey.Exists(key))
        {
            return true;
        }

        if (m_identitiesService != null)
        {
            // Only the result is used. The identity produced by FindKey is ignored, because
            // existence is all that is asked.
            var res = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return false;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                return true;
            }
        }

        // Reached when the key is not cached and the service is absent or gives neither NotFound
        // nor Exists.
        return await DoExistsByKeyAsync(key, cancellationToken)
            .ConfigureAwait(continueOnCapturedContext: false);
    }

    /// <inheritdoc cref="IDomainObjectRegisterWithContext2WithAlternativeKey{TDomainObject,TAlternativeKey,TContext1,TContext2}.ExistsByKey"/>
    public bool ExistsByKey(TAlternativeKey key)
    {
        if (key == null)
        {
            throw new ArgumentNullException(nameof(key));
        }

        if (m_domainObjectsByKey.Exists(key))
        {
            return true;
        }

        if (m_identitiesService != null)
        {
            var res = m_identitiesService.AlternativeKey.FindKey(key, out long existsIdentity);

            if (res == IdentitiesServiceResult.NotFound)
            {
                return false;
            }

            if (res == IdentitiesServiceResult.Exists)
            {
                return true;
            }
        }

        // Storage check by key for keys that the cache and service could not answer.
        return DoExistsByKey(key);
    }

    #endregion

    #region Методы IProxyDomainObjectRegisterFactory

    /// <inheritdoc cref="IProxyDomainObjectRegisterFactory.Create"/>
    public ProxyDomainObjectRegister Create()
    {
        // The proxy comes from the derived class's DoCreateProxy and is returned as a
        // ProxyDomainObjectRegister.
        return DoCreateProxy();
    }

    #endregion

    #region Методы IDomainObjectRegisterManagement

    /// <inheritdoc cref="IDomainObjectRegisterManagement.DomainObjectTypeId"/>
    public Guid DomainObjectTypeId => TypeId;

    /// <inheritdoc cref="IDomainObjectRegisterManagement.RemoveDomainObject(IDomainObject)"/>
    public void RemoveDomainObject(IDomainObject domainObject)
    {
        if (domainObject == null)
        {
            throw new ArgumentNullException(nameof(domainObject));
        }

        // A lambda is passed, so the commit-verifying object is built when the behaviour asks for
        // it, not at this point.
        var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(
            () => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

        // The identity and key are captured now, so the success callback uses the values the
        // object had when removal was requested.
        long identity = domainObject.Identity;

        // Декодируем объект в индексы.
        var (key, _, _) = m_decodeDomainObject(domainObject);

        // При удачном удалении доменного объекта из реестра удаляем данные из кеша.
        behaviour.SetSuccessfulAll(() => DoRemoveDomainObject(identity, key));

        // Nothing leaves the identities service or key cache until the unit of work reports
        // success.
        UnitOfWorkProvider.Instance.AddBehaviour(behaviour);
    }

    /// <inheritdoc cref="IDomainObjectRegisterManagement.AddDomainObject"/>
    public void AddDomainObject(IDomainObject domainObject)
    {
        if (domainObject == null)
        {
            throw new ArgumentNullException(nameof(domainObject));
        }

        // Same deferred commit-verifying creation as in RemoveDomainObject.
        var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(
            () => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

        long identity = domainObject.Identity;

        // Декодируем объект в индексы.
        var (key, context1, context2) = m_decodeDomainObject(domainObject);

        // При неудачном добавлении доменного объекта в реестр удаляем данные из кеша.
        behaviour.SetFailAll(() => DoRemoveDomainObject(identity, key));

        // The behaviour is registered before the indexes change, so the rollback is in place once
        // they do.
        UnitOfWorkProvider.Instance.AddBehaviour(behaviour);

        // The indexes are updated right away, before commit. For example, adding identity 42 with
        // key K records 42 with K and both contexts in the service and maps K to 42 in the cache.
        // A failed unit of work removes both.
        m_identitiesService?.Add(identity, key, context1, context2);
        // The key cache is always updated, even when no identities service is configured.
        m_domainObjectsByKey.Add(key, identity);
    }

    /// <inheritdoc cref="IDomainObjectRegisterManagement.AddDomainObjectAsync"/>
    public async ValueTask AddDomainObjectAsync(IDomainObject domainObject, CancellationToken cancellationToken = default)
    {
        if (domainObject == null)
        {
            throw new ArgumentNullException(nameof(domainObject));
        }

        var behaviour = UnitOfWorkProvider.Instance.CreateDomainBehaviourWithConfirmation(
            () => CreateUnitOfWorkCommitVerifyingDelegate(domainObject));

        long identity = domainObject.Identity;

        // Декодируем объект в индексы.
        var (key, context1, context2) = m_decodeDomainObject(domainObject);

        // При неудачном добавлении доменного объекта в реестр удаляем данные из кеша.
        behaviour.SetFailAll(() => DoRemoveDomainObject(identity, key));

        UnitOfWorkProvider.Instance.AddBehaviour(behaviour);

        // Async variant of the same sequence. The service add is awaited before the key cache is
        // updated.
        if (m_identitiesService != null)
        {
            await m_identitiesService.AddAsync(identity, key, context1, context2, cancellationToken)
                .ConfigureAwait(continueOnCapturedContext: false);
        }

        m_domainObjectsByKey.Add(key, identity);
    }

    #endregion

    #region Вспомогательные методы

    /// <summary>
    /// Shared by both the success callback of a remove and the failure callback of an add. It
    /// clears the identity from the service, when present, and the key from the cache.
    /// </summary>
    private void DoRemoveDomainObject(long identity, TAlternativeKey key)
    {
        m_identitiesService?.Remove(identity);

        m_domainObjectsByKey.Remove(key);
    }

    /// <summary>Создать объект <see cref="IUnitOfWorkCommitVerifying"/> для проверки версии доменного объекта при сохранении.</summary>
    /// <remarks>Объект реестра должен переопределить метод.</remarks>
    /// <param name="domainObject">Доменный объект. Может быть <see langword="null"/>.</param>
    protected virtual IUnitOfWorkCommitVerifying CreateUnitOfWorkCommitVerifyingDelegate(IDomainObject domainObject)
    {
        // Which factory is used is chosen in the constructor. An empty factory is used when the
        // mapper's options skip null verification or when no factory was supplied.
        return m_unitOfWorkCommitVerifyingFactory.Create<TMapper>(domainObject.Identity);
    }

    #endregion
}
