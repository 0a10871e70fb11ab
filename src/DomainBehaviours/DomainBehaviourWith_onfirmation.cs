/*
 * Stores one commit verifier and up to four outcome callbacks (success and fail, each sync and
 * async), which callers set once through the fluent Set methods. The base class asks DoVerify or
 * DoVerifyAsync to check a commit. This class forwards that check to the verifier, with a session
 * id made on first use and reused after that. After a direct Success close or a verification, the
 * base class calls the DoSuccessful or DoFail variants, which run the stored delegates, and a
 * missing delegate does nothing. A TargetInvocationException raised by a sync callback is rethrown
 * as its inner exception, with the inner exception's own stack trace.
 */
using System;
using System.Threading.Tasks;
using Acme.Wattle.DomainObjects.Interfaces;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.QueueProcessors.Interfaces;
using System.Runtime.CompilerServices;
using System.Reflection;
using System.Runtime.ExceptionServices;
using static Acme.Wattle.Primitives.ThrowsHelper;
using static Acme.Wattle.Common.Exceptions.WattleThrowsHelper;

namespace Acme.Wattle.DomainObjects.DomainBehaviours
{
    /// <summary>
    /// Поведение с 'Подтверждением'.<br/>
    /// Позволяет определить поведения для действия успешной фиксации unitOfWork, а также неуспешной фиксации unitOfWork.
    /// </summary>
    public class DomainBehaviourWithСonfirmation : BaseDomainBehaviourWithСonfirmation, IDomainBehaviourWithСonfirmation
    {
        #region Константы.

        /// <summary>
        /// Количество попыток перед тем как пропустить проверку, значение по умолчанию.
        /// </summary>
        public const byte DefaultMaxCountTryAndSkipVerify = 1;

        #endregion

        #region Поля.

        /// <summary>
        /// Verifier for the commit; DoVerify and DoVerifyAsync pass it the shared session id and
        /// the mappers session.
        /// </summary>
        private readonly IUnitOfWorkCommitVerifying m_verify;

        /// <summary>
        /// The four callback slots stay null until a Set method fills them. Being non-null is what
        /// marks a slot as already defined, and a null slot makes its Do method a no-op.
        /// </summary>
        private Action m_doSuccessful;
        private Action m_doFail;
        private Func<ValueTask> m_doSuccessfulAsync;
        private Func<ValueTask> m_doFailAsync;
        /// <summary>
        /// Created on the first DoVerify or DoVerifyAsync call and kept for the life of the
        /// instance, so every later verification, sync or async, passes the same id to the
        /// verifier.
        /// </summary>
        private Guid? m_sessionId;


        #endregion

        #region Конструктор.

        /// <summary>
        /// Поведение с 'Подтверждением'.
        /// <para>Создаёт экземпляр класса с указанными аргументами.</para>
        /// </summary>
        /// <param name="exceptionPolicy">Политика исключений.</param>
        /// <param name="mappers">Доступ к мапперам.</para> 
        /// <param name="queueRepair">Менеджер выполнения задач в очереди документов.</para>
        /// <param name="verify">Проверка фиксации.</param>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public DomainBehaviourWithСonfirmation(IExceptionPolicy exceptionPolicy, IMappers mappers, IQueueItemProcessor queueRepair, IUnitOfWorkCommitVerifying verify)
            : base(exceptionPolicy, mappers, queueRepair)
        {
            // Checked here because the base constructor does not check the verifier.
            if (verify is null)
                ThrowArgumentNullException(nameof(verify));

            m_verify = verify;
        }

        #endregion

        #region Определение поведения.

        /// <summary>
        /// Определить действие для 'при любом результате'.
        /// </summary>
        /// <param name="action">Синхронное действие.</param>
        /// <param name="actionAsync">Асинхронное действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetAny(Action action, Func<ValueTask> actionAsync)
        {
            if (action is null)
                ThrowArgumentNullException(nameof(action));
            if (actionAsync is null)
                ThrowArgumentNullException(nameof(actionAsync));

            // SetAny fills all four slots, so it refuses if any one of them is already set; after
            // SetSuccessful, SetAny is rejected while SetFail is still allowed.
            if (m_doSuccessful is not null || m_doSuccessfulAsync is not null || m_doFail is not null || m_doFailAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            // The same pair goes into both outcome slots, so the action runs whether the commit is
            // confirmed or fails.
            m_doSuccessful = action;
            m_doSuccessfulAsync = actionAsync;

            m_doFail = action;
            m_doFailAsync = actionAsync;

            return this;
        }

        /// <summary>
        /// Определить действие для 'при любом результате'.
        /// </summary>
        /// <param name="action">Действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetAnyAll(Action action)
        {
            if (action is null)
                ThrowArgumentNullException(nameof(action));

            if (m_doSuccessful is not null || m_doSuccessfulAsync is not null || m_doFail is not null || m_doFailAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            m_doSuccessful = action;
            // The async form reads m_doSuccessful when it is called, not when it is built, and
            // runs it synchronously. An exception from the action is therefore thrown straight out
            // of the delegate, not returned as a faulted ValueTask.
            m_doSuccessfulAsync = () =>
            {
                try
                {
                    m_doSuccessful?.Invoke();
                }
                catch (TargetInvocationException ex)
                {
                    // Rethrows the inner exception with its original stack trace; with no inner
                    // exception, the wrapper itself is rethrown with its trace kept.
                    if (ex.InnerException is not null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    // Not reached, because the line above always throws; it stops the catch block
                    // from falling through to the return.
                    throw;
                }
                return ValueTask.CompletedTask;
            };

            m_doFail = action;
            // Same wrapping as above, for the fail path, which reads m_doFail when it is called.
            m_doFailAsync = () =>
            {
                try
                {
                    m_doFail?.Invoke();
                }
                catch (TargetInvocationException ex)
                {
                    if (ex.InnerException is not null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }

                return ValueTask.CompletedTask;
            };

            return this;
        }

        /// <summary>
        /// Определить действие для 'успешной фиксации' объекта unitOfWork.
        /// </summary>
        /// <param name="successful">Синхронное действие.</param>
        /// <param name="successfulAsync">Асинхронное действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetSuccessful(Action successful, Func<ValueTask> successfulAsync)
        {
            if (successful is null)
                ThrowArgumentNullException(nameof(successful));
            if (successfulAsync is null)
                ThrowArgumentNullException(nameof(successfulAsync));

            // SetSuccessful checks only the success slots, so it can be paired with SetFail or
            // SetFailAll in either order, but not with SetAny or SetAnyAll.
            if (m_doSuccessful is not null || m_doSuccessfulAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            m_doSuccessful = successful;
            m_doSuccessfulAsync = successfulAsync;

            return this;
        }

        /// <summary>
        /// Определить действие для 'успешной фиксации' объекта unitOfWork.
        /// </summary>
        /// <param name="successful">Действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetSuccessfulAll(Action successful)
        {
            if (successful is null)
                ThrowArgumentNullException(nameof(successful));

            if (m_doSuccessful is not null || m_doSuccessfulAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            m_doSuccessful = successful;
            // As in SetAnyAll, the async delegate wraps the sync field, so both paths run the same
            // action.
            m_doSuccessfulAsync = () =>
            {
                try
                {
                    m_doSuccessful?.Invoke();
                }
                catch (TargetInvocationException ex)
                {
                    if (ex.InnerException is not null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
                return ValueTask.CompletedTask;
            };

            return this;
        }

        /// <summary>
        /// Определить действие для когда 'фиксация' объекта unitOfWork завершилась неуспешно.
        /// </summary>
        /// <param name="fail">Синхронное действие.</param>
        /// <param name="failAsync">Асинхронное действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetFail(Action fail, Func<ValueTask> failAsync)
        {
            if (fail is null)
                ThrowArgumentNullException(nameof(fail));
            if (failAsync is null)
                ThrowArgumentNullException(nameof(failAsync));

            // Only the fail slots are checked; a success action already defined does not block
            // this call.
            if (m_doFail is not null || m_doFailAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            m_doFail = fail;
            m_doFailAsync = failAsync;

            return this;
        }

        /// <summary>
        /// Определить действие для 'неуспешной фиксации' объекта unitOfWork.
        /// </summary>
        /// <param name="fail">Действие.</param>
        /// <returns>Возвращает контракт 'Поведение с Подтверждением'.</returns>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public IDomainBehaviourWithСonfirmation SetFailAll(Action fail)
        {
            if (fail is null)
                ThrowArgumentNullException(nameof(fail));

            if (m_doFail is not null || m_doFailAsync is not null)
                ThrowInternalException("Поведение уже определено.");

            m_doFail = fail;
            // The synchronous action is wrapped as a completed ValueTask, so an awaiting caller
            // sees any exception thrown directly.
            m_doFailAsync = () =>
            {
                try
                {
                    m_doFail?.Invoke();
                }
                catch (TargetInvocationException ex)
                {
                    if (ex.InnerException is not null)
                        ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                    ExceptionDispatchInfo.Capture(ex).Throw();
                    throw;
                }
                return ValueTask.CompletedTask;
            };

            return this;
        }

        #endregion



        #region Контракт.

        /// <summary>
        /// Called through the nested queue item during close when the stage is not Success; the
        /// result decides whether the success or the fail action runs.
        /// </summary>
        protected override UnitOfWorkCommitVerifyingResult DoVerify(IMappersSession mappersSession)
        {
            // The id is made lazily; two DoVerify calls on this instance send the same Guid, and a
            // new id comes only with a new instance.
            if (m_sessionId is null)
            {
                m_sessionId = Guid.NewGuid();
            }
            return m_verify.Verify(m_sessionId.Value, mappersSession);
        }

        protected override ValueTask<UnitOfWorkCommitVerifyingResult> DoVerifyAsync(IMappersSession mappersSession)
        {
            if (m_sessionId is null)
            {
                m_sessionId = Guid.NewGuid();
            }
            // The verifier's ValueTask is returned unawaited, so its result and any error reach
            // the caller directly.
            return m_verify.VerifyAsync(m_sessionId.Value, mappersSession);
        }

        /// <summary>
        /// Reached on a direct Success close and after a successful verification, so it may run on
        /// either path. With no success action set, nothing happens.
        /// </summary>
        protected override void DoSuccessful()
        {
            try
            {
                m_doSuccessful?.Invoke();
            }
            catch (TargetInvocationException ex)
            {
                // Unwraps reflection wrappers so callers catch the exception the action itself
                // threw.
                if (ex.InnerException is not null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        /// <summary>
        /// Returns the stored delegate's ValueTask without awaiting it; with no delegate set, a
        /// completed ValueTask is returned.
        /// </summary>
        protected override ValueTask DoSuccessfulAsync()
        {
            return m_doSuccessfulAsync?.Invoke() ?? ValueTask.CompletedTask;
        }

        /// <summary>
        /// Runs the fail action set by SetFail, SetFailAll, SetAny or SetAnyAll; when none is set,
        /// it does nothing.
        /// </summary>
        protected override void DoFail()
        {
            try
            {
                m_doFail?.Invoke();
            }
            catch (TargetInvocationException ex)
            {
                if (ex.InnerException is not null)
                    ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                ExceptionDispatchInfo.Capture(ex).Throw();
                throw;
            }
        }

        /// <summary>
        /// Like DoSuccessfulAsync, it passes the delegate's ValueTask through, or returns a
        /// completed one when none is set.
        /// </summary>
        protected override ValueTask DoFailAsync()
        {
            return m_doFailAsync?.Invoke() ?? ValueTask.CompletedTask;
        }

        #endregion        
    }
}
