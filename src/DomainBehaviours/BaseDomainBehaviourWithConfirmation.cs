using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

/// <summary>
/// Реализует поведение процессов, запускающих в себе транзакции с обработкой результата.
/// </summary>
public abstract class BaseDomainBehaviourWithConfirmation: IDomainBehaviour
{
    private readonly IExceptionPolicy m_exceptionPolicy; // Политика обработки исключений

    private readonly IMappers m_mappers; // Мапперы для работы с БД
    private readonly IQueueItemProcessor? m_queueRepair; // Менеджер для регистрации процедуры восстановления результата транзакции
    private DomainBehaviour? m_domainBehaviour; // Поведение домена
    private IMappersSessionTransactionMonitor? m_transactionMonitor; // Монитор для проверки наличия транзакции в корневой сессии мапперов

    /// <summary>
    /// Метод проверки успешности закрытия транзакции. Должен реализовывать перепроведение транзакции.
    /// </summary>
    /// <param name="mappersSession">Сессия мапперов для регистрации изменений обновлением БД.</param>
    /// <returns>Результат проверки закрытия транзакции.</returns>
    protected abstract UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession);

    /// <summary>
    /// Метод проверки успешности закрытия транзакции. Должен реализовывать перепроведение транзакции.
    /// </summary>
    /// <param name="mappersSession">Сессия мапперов для регистрации изменений обновлением БД.</param>
    /// <returns>Результат проверки закрытия транзакции.</returns>
    protected abstract ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession);

    /// <summary>
    /// Метод обработки успешного закрытия транзакции.
    /// </summary>
    protected abstract void DoSuccessful();

    /// <summary>
    /// Метод обработки успешного закрытия транзакции.
    /// </summary>
    protected abstract ValueTask DoSuccessfulAsync();

    /// <summary>
    /// Метод обработки некорректного закрытия транзакции.
    /// </summary>
    protected abstract void DoFail();

    /// <summary>
    /// Метод обработки некорректного закрытия транзакции.
    /// </summary>
    protected abstract ValueTask DoFailAsync();

    /// <summary>
    /// Инициализация нового экземпляра объекта <see cref="BaseDomainBehaviourWithConfirmation"/>.
    /// </summary>
    /// <param name="exceptionPolicy">Политика обработки исключений.</param>
    /// <param name="mappers">Мапперы для работы с БД.</param>
    /// <param name="queueRepair">Менеджер для регистрации процедуры восстановления результата транзакции.</param>
    /// <exception cref="ArgumentNullException">
    /// Если <paramref name="exceptionPolicy"/>, или <paramref name="mappers"/> имеет значение <c>null</c>.
    /// </exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected BaseDomainBehaviourWithConfirmation(
        IExceptionPolicy exceptionPolicy,
        IMappers mappers,
        IQueueItemProcessor? queueRepair)
    {
        m_exceptionPolicy = exceptionPolicy ?? throw new ArgumentNullException(nameof(exceptionPolicy));

        m_mappers = mappers ?? throw new ArgumentNullException(nameof(mappers));
        // This may be null here; the repair behaviour, built on the first unsuccessful close, rejects null.
        m_queueRepair = queueRepair; // Менеджер для регистрации процедуры восстановления результата транзакции
    }


    /// <inheritdoc/>
    public void Commit(IUnitOfWork unitOfWork)
    {
    }


    /// <inheritdoc/>
    public ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;

    /// <inheritdoc/>
    public async ValueTask SaveAsync(IMappersSession mappersSession, CancellationToken cancellationToken = default)
    {
        var transactionMonitor = await mappersSession
                                     .GetTransactionMonitorAsync(cancellationToken)
                                     .ConfigureAwait(false);

        // Each Save overwrites the monitor. Only the value stored when the repair behaviour is
        // first created ever reaches it.
        m_transactionMonitor = transactionMonitor;
    }

    /// <inheritdoc/>
    public void Save(IMappersSession mappersSession) => m_transactionMonitor = mappersSession.GetTransactionMonitor();

    /// <inheritdoc/>
    public ValueTask CommitedAsync(UnitOfWorkStages value) => ValueTask.CompletedTask;

    /// <inheritdoc/>
    public void Commited(UnitOfWorkStages value) {}

    /// <inheritdoc />
    public ValueTask CloseAsync(UnitOfWorkStages value)
    {
        if (value != UnitOfWorkStages.Success)
        {
            // Created only once, on the first non-successful close, and reused after that. It
            // keeps whatever monitor the latest Save stored before that moment, so a later Save
            // never reaches it. If Save was never called, the monitor passed here is null.
            m_domainBehaviour ??= new DomainBehaviour(this, m_exceptionPolicy, m_mappers, m_queueRepair, m_transactionMonitor);

            return m_domainBehaviour.CloseAsync(value);
        }

        // A successful stage skips the repair behaviour entirely, so no verification runs and no
        // repair item is queued.
        return DoSuccessfulAsync(); // Это успешная транзакция, выполняем успешную обработку (коммит транзакции может не быть)
    }

    /// <inheritdoc />
    public void Close(UnitOfWorkStages value)
    {
        if (value != UnitOfWorkStages.Success)
        {
            // This uses the same lazy instance as CloseAsync, so the sync and async close paths
            // share one repair behaviour and one captured monitor.
            m_domainBehaviour ??= new DomainBehaviour(this, m_exceptionPolicy, m_mappers, m_queueRepair, m_transactionMonitor);
            m_domainBehaviour.Close(value);
        }
        else
        {
            // Это успешная транзакция, выполняем успешную обработку (коммит транзакции может не быть)
            DoSuccessful();
        }
    }

    private class DomainBehaviour: BaseMappersRepairDomainBehaviour
    {
        private readonly BaseDomainBehaviourWithConfirmation m_owner; // Владелец поведения домена
        private readonly IMappers m_mappers; // Мапперы для работы с БД

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DomainBehaviour(
            BaseDomainBehaviourWithConfirmation owner,
            IExceptionPolicy exceptionPolicy,
            IMappers mappers,
            IQueueItemProcessor? queueRepair,
            IMappersSessionTransactionMonitor? transactionMonitor) : base(exceptionPolicy, queueRepair)
        {
            m_owner = owner;

            m_mappers = mappers ?? throw new ArgumentNullException(nameof(mappers));

            // The monitor, which may be null when Save never ran, is handed to the base behaviour
            // here.
            DoInitialize(transactionMonitor);
        }


        //--- IDomainBehaviour implementation --------------------------

        /// <inheritdoc/>
        public override ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default) => ValueTask.CompletedTask;


        //--- Own implementation ---------------------------------------

        /// <inheritdoc />
        public override void Commit(IUnitOfWork unitOfWork) {}


        /// <summary>
        /// Each call builds a new item bound to the same owner, so verification and the success or
        /// failure handling always run on the owner's overrides.
        /// </summary>
        protected override IMappersQueueItemRepair NewQueueItemRepair(IMappersSessionTransactionMonitor? transactionMonitor) => new QueueItem(m_owner, m_mappers, transactionMonitor);

        /// <inheritdoc />
        protected override void DoCommitSuccessful() => m_owner.DoSuccessful();

        /// <inheritdoc />
        protected override ValueTask DoCommitSuccessfulAsync() => m_owner.DoSuccessfulAsync();

        /// <inheritdoc />
        protected override void DoNotInitialized() {}

        /// <inheritdoc />
        protected override ValueTask DoNotInitializedAsync() => ValueTask.CompletedTask;
    }

    /// <summary>
    /// This class forwards every step to the owner, so one subclass supplies both the immediate
    /// close handling and the deferred repair.
    /// </summary>
    private class QueueItem: MappersQueueItemRepair
    {
        private readonly BaseDomainBehaviourWithConfirmation m_owner; // Владелец поведения

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public QueueItem(
            BaseDomainBehaviourWithConfirmation owner,
            IMappers mappers,
            IMappersSessionTransactionMonitor? transactionMonitor) : base(mappers, transactionMonitor) => m_owner = owner;


        protected override UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession) => m_owner.DoVerify(mappersSession);

        protected override ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession) => m_owner.DoVerifyAsync(mappersSession);

        protected override void DoSuccessful() => m_owner.DoSuccessful();

        protected override ValueTask DoSuccessfulAsync() => m_owner.DoSuccessfulAsync();

        protected override void DoFail() => m_owner.DoFail();

        protected override ValueTask DoFailAsync() => m_owner.DoFailAsync();
    }
}
