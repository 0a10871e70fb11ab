using System;
using System.Threading;
using System.Threading.Tasks;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;
using System.Runtime.CompilerServices;

namespace Acme.Wattle.DomainObjects.DomainBehaviours
{
    /// <summary>
    /// Базовое поведение с 'Подтверждением'.
    /// <br/>Базовый пользовательский класс поведений.
    /// </summary>
    public abstract class BaseDomainBehaviourWithСonfirmation : IDomainBehaviour
    {
        #region Поля.

        /// <summary>
        /// The exception policy, mappers and queue processor are passed unchanged to the nested
        /// DomainBehaviour when it is first created in Close or CloseAsync.
        /// </summary>
        private readonly IExceptionPolicy m_exceptionPolicy;
        private readonly IMappers m_mappers;
        private readonly IQueueItemProcessor m_queueRepair;

        /// <summary>
        /// This is created lazily on the first non-commit close and reused afterwards, so it keeps
        /// the transaction monitor that was current at that moment.
        /// </summary>
        private DomainBehaviour m_domainBehaviour;

        /// <summary>
        /// This is set by Save or SaveAsync. If neither has run before a non-commit close, the
        /// nested behaviour is initialized with null.
        /// </summary>
        private IMappersSessionTransactionMonitor m_transactionMonitor;

        #endregion

        #region Конструктор.

        /// <summary>
        /// Базовое поведение с. 'Подтверждением'.
        /// <para>Создаёт экземпляр класса с указанными аргументами.</para>
        /// </summary>
        /// <param name="exceptionPolicy">Политика исключений.</param>
        /// <param name="mappers">Доступ к мапперам.</para> 
        /// <param name="queueRepair">Менеджер выполнения задач в очереди документов.</para>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        protected BaseDomainBehaviourWithСonfirmation(IExceptionPolicy exceptionPolicy, IMappers mappers, IQueueItemProcessor queueRepair)
        {
            // Exception policy and mappers are required, but queueRepair may be null and is passed
            // on as it is.
            m_exceptionPolicy = exceptionPolicy ?? throw new ArgumentNullException(nameof(exceptionPolicy));
            m_mappers = mappers ?? throw new ArgumentNullException(nameof(mappers));

            m_queueRepair = queueRepair;
        }

        #endregion

        #region Исполнение. Основной сценарий.

        /// <summary>
        /// Commit is a no-op here. The success and failure actions run only from Close or
        /// CloseAsync.
        /// </summary>
        public void Commit(IUnitOfWork unitOfWork)
        {
        }

        public ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default)
        {
            return ValueTask.CompletedTask;
        }

        /// <summary>
        /// The monitor must be captured before the unit of work closes. CloseAsync hands it to the
        /// nested behaviour, which builds its verification queue item from it.
        /// </summary>
        public async ValueTask SaveAsync(IMappersSession mappersSession, CancellationToken cancellationToken = default)
        {
            var transactionMonitor = await mappersSession.GetTransactionMonitorAsync(cancellationToken).ConfigureAwait(false);
            m_transactionMonitor = transactionMonitor;
        }

        public void Save(IMappersSession mappersSession)
        {
            m_transactionMonitor = mappersSession.GetTransactionMonitor();
        }

        #endregion

        #region Жизненный цикл unitOfWork.

        #region Действия после фиксации unitOfWork.

        public ValueTask CommitedAsync(UnitOfWorkStages value)
        {
            return ValueTask.CompletedTask;
        }

        public void Commited(UnitOfWorkStages value)
        {
        }

        #endregion

        #region Действия по закрытию unitOfWork.

        /// <summary>
        /// A Success stage runs the success action directly, without verification. Any other stage
        /// is handed to the nested behaviour, which may verify the commit and then run the success
        /// or failure action.
        /// </summary>
        public ValueTask CloseAsync(UnitOfWorkStages value)
        {
            if (value == UnitOfWorkStages.Success)
                return DoSuccessfulAsync();

            // The monitor is read only when the nested behaviour is created. A later Save does not
            // update an instance that already exists.
            m_domainBehaviour ??= new DomainBehaviour(this, m_exceptionPolicy, m_mappers, m_queueRepair, m_transactionMonitor);
            return m_domainBehaviour.CloseAsync(value);
        }

        /// <summary>
        /// This is the synchronous twin of CloseAsync and follows the same branching, so the two
        /// must be kept in step.
        /// </summary>
        public void Close(UnitOfWorkStages value)
        {
            if (value == UnitOfWorkStages.Success)
            {
                DoSuccessful();
            }
            else
            {
                m_domainBehaviour ??= new DomainBehaviour(this, m_exceptionPolicy, m_mappers, m_queueRepair, m_transactionMonitor);
                m_domainBehaviour.Close(value);
            }
        }

        #endregion

        #endregion

        #region Класс 'DomainBehaviour'.

        /// <summary>
        /// 'Поведение'.
        /// </summary>
        class DomainBehaviour : BaseMappersRepairDomainBehaviour
        {
            #region Поля.

            private readonly BaseDomainBehaviourWithСonfirmation m_owner;
            private readonly IMappers m_mappers;

            #endregion

            #region Конструктор.

            /// <summary>
            /// 'Поведение'.
            /// <para>Создаёт экземпляр класса с указанными аргументами.</para>
            /// </summary>
            /// <param name="owner">Класс владелец.</param>
            /// <param name="queueRepair">Менеджер выполнения задач в очереди сообщений.</para> 
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public DomainBehaviour(BaseDomainBehaviourWithСonfirmation owner,
                IExceptionPolicy exceptionPolicy,
                IMappers mappers,
                IQueueItemProcessor queueRepair, IMappersSessionTransactionMonitor transactionMonitor)
                : base(exceptionPolicy, queueRepair)
            {
                m_owner = owner;
                m_mappers = mappers ?? throw new ArgumentNullException(nameof(mappers));

                // Initialization receives the monitor captured by Save. A null monitor still marks
                // the behaviour initialized, and the repair item then skips the open-transaction check.
                DoInitialize(transactionMonitor);
            }

            #endregion

            #region Поведение.

            public override ValueTask CommitAsync(IUnitOfWork unitOfWork, CancellationToken cancellationToken = default)
            {
                return ValueTask.CompletedTask;
            }

            public override void Commit(IUnitOfWork unitOfWork)
            {
            }

            /// <summary>
            /// Each repair queue item wraps the owner, so verification and the success and failure
            /// actions come from the owner's abstract methods.
            /// </summary>
            protected override IMappersQueueItemRepair NewQueueItemRepair(IMappersSessionTransactionMonitor transactionMonitor)
            {
                return new QueueItem(m_owner, m_mappers, transactionMonitor);
            }

            protected override void DoCommitSuccessful()
            {
                m_owner.DoSuccessful();
            }

            protected override ValueTask DoCommitSuccessfulAsync()
            {
                return m_owner.DoSuccessfulAsync();
            }

            #region Не проинициализированно.

            /// <summary>
            /// Not reached here: the constructor always initializes the behaviour, even with a null
            /// monitor.
            /// </summary>
            protected override void DoNotInitialized()
            {
                // Пустое
            }

            protected override ValueTask DoNotInitializedAsync()
            {
                // Пустое
                return ValueTask.CompletedTask;
            }

            #endregion

            #endregion
        }

        #endregion

        #region Класс 'QueueItem'.

        /// <summary>
        /// Класс <see cref="BaseDomainBehaviourWithСonfirmation"/>.<see cref="MappersQueueItemRepair"/>.
        /// </summary>
        class QueueItem : MappersQueueItemRepair
        {
            #region Поля.

            private readonly BaseDomainBehaviourWithСonfirmation m_owner;

            #endregion

            #region Конструктор.

            /// <summary>
            /// Класс <see cref="BaseDomainBehaviourWithСonfirmation"/>.<see cref="MappersQueueItemRepair"/>.
            /// <para>Создаёт экземпляр класса с указанными аргументами.</para>
            /// </summary>
            /// <param name="owner">Класс владелец.</param>
            /// <param name="mappers">Мапперы.</param>
            /// <param name="transactionMonitor">Менеджер транзакции.</param>
            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public QueueItem(BaseDomainBehaviourWithСonfirmation owner, IMappers mappers, IMappersSessionTransactionMonitor transactionMonitor)
                : base(mappers, transactionMonitor)
            {
                m_owner = owner;
            }

            #endregion

            #region Поведение.

            protected override UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession)
            {
                return m_owner.DoVerify(mappersSession);
            }

            protected override ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession)
            {
                return m_owner.DoVerifyAsync(mappersSession);
            }

            protected override void DoSuccessful()
            {
                m_owner.DoSuccessful();
            }

            protected override ValueTask DoSuccessfulAsync()
            {
                return m_owner.DoSuccessfulAsync();
            }

            protected override void DoFail()
            {
                m_owner.DoFail();
            }

            protected override ValueTask DoFailAsync()
            {
                return m_owner.DoFailAsync();
            }

            #endregion
        }

        #endregion

        #region Контракт.

        /// <summary>
        /// Сделать проверку 'фиксации'.<br/>
        /// Перегрузить для использования в пользовательском классе.
        /// </summary>
        /// <param name="mappersSession">Сессия мапперов.</param>
        /// <returns>Возвращает результат проверки фиксации.</returns>
        protected abstract UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession);

        /// <summary>
        /// Сделать проверку 'фиксации'.<br/>
        /// Перегрузить для использования в пользовательском классе.
        /// </summary>
        /// <param name="mappersSession">Сессия мапперов.</param>
        /// <returns>Возвращает результат проверки фиксации.</returns>
        protected abstract ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession);

        /// <summary>
        /// This is called both on a direct Success close and after a successful verification, so it
        /// may run on either path.
        /// </summary>
        protected abstract void DoSuccessful();

        protected abstract ValueTask DoSuccessfulAsync();

        protected abstract void DoFail();

        protected abstract ValueTask DoFailAsync();

        #endregion
    }
}
