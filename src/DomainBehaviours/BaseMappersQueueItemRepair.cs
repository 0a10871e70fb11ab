using System;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Acme.Wattle.Mappers.Interfaces;
using Acme.Wattle.Primitives;
using Acme.Wattle.QueueProcessors.Interfaces;
using Acme.Wattle.Utils;

namespace Acme.Wattle.DomainObjects.DomainBehaviours;

/// <summary>
/// Реализует восстановление события БД.
/// </summary>
public abstract class BaseMappersQueueItemRepair : IMappersQueueItemRepair, IQueueItem
{
    /// <summary>
    /// Режим обработки события.
    /// </summary>
    public enum ProcessMode
    {
        /// <summary>
        /// Пытаемся повторить транзакцию.
        /// </summary>
        TryProcess = 0,

        /// <summary>
        /// Пытаемся откатить транзакцию.
        /// </summary>
        TryRollback = 1,

        /// <summary>
        /// Выполняем обработку события принудительно.
        /// </summary>
        Process = 2
    }

    private readonly IMappers              m_mappers; // Мапперы для работы с БД
    private readonly IMappersSessionTransactionMonitor? m_transactionMonitor; // Монитор для проверки наличия транзакции в корневой сессии мапперов
    /// <summary>
    /// This flag is shared by the sync and async paths. It is cleared only after TryRepair returned
    /// null.
    /// </summary>
    private          bool                  m_needTryRepair; // Признак необходимости попытки обработки события


    /// <param name="mappers">Мапперы для работы с БД.</param>
    /// <param name="transactionMonitor">Монитор для проверки наличия транзакции в корневой сессии мапперов, если есть.</param>
    /// <exception cref="ArgumentNullException">
    /// Если <c>null</c> указаны зависимости <paramref name="mappers"/>.
    /// </exception>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    protected BaseMappersQueueItemRepair(
        IMappers mappers,
        IMappersSessionTransactionMonitor? transactionMonitor)
    {

        m_mappers = mappers ?? throw new ArgumentNullException(nameof(mappers));
        m_transactionMonitor = transactionMonitor;

        // The flag starts set so the first run always attempts TryRepair before falling back to
        // the forced Repair.
        m_needTryRepair = true;
    }

    /// <inheritdoc />
    public IQueueItem QueueItem => this;

    /// <inheritdoc />
    QueueItemProcessResult IQueueItem.Process(IQueueItemProcessor queueProcessor)
    {
        if (queueProcessor is null)
            ThrowsHelper.ThrowArgumentNullException(nameof(queueProcessor));

        // Processing driven by the queue itself always uses Process mode, while the public
        // TryProcess and TryRollback entry points pass their own modes.
        return DoProcess(queueProcessor, ProcessMode.Process);
    }


    /// <inheritdoc />
    public virtual async ValueTask<bool> TryProcessAsync(IQueueItemProcessor queue)
    {
        if (queue is null)
            ThrowsHelper.ThrowArgumentNullException(nameof(queue));

        var result = await DoProcessAsync(queue, ProcessMode.TryProcess)
                         .ConfigureAwait(false);

        // Only Successful counts as true. Repair and every other result give false.
        return result == QueueItemProcessResult.Successful;
    }


    /// <inheritdoc />
    public virtual bool TryProcess(IQueueItemProcessor queue)
    {
        if (queue is null)
            ThrowsHelper.ThrowArgumentNullException(nameof(queue));

        var result = DoProcess(queue, ProcessMode.TryProcess);

        return result == QueueItemProcessResult.Successful;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public async ValueTask<bool> TryRollbackAsync(IQueueItemProcessor queue)
    {
        if (queue is null)
            ThrowsHelper.ThrowArgumentNullException(nameof(queue));

        var result = await DoProcessAsync(queue, ProcessMode.TryRollback)
                         .ConfigureAwait(false);

        return result == QueueItemProcessResult.Successful;
    }

    /// <inheritdoc />
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public bool TryRollback(IQueueItemProcessor queue)
    {
        if (queue is null)
            ThrowsHelper.ThrowArgumentNullException(nameof(queue));

        var result = DoProcess(queue, ProcessMode.TryRollback);

        return result == QueueItemProcessResult.Successful;
    }


    /// <summary> Метод попытки обработки события, который должен реализовывать перепроведение транзакции.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="mappersSession">Корневая сессия мапперов, в которой необходимо перепроводить транзакцию.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Значение <c>null</c>, если событие не удалось обработать попыткой восстановления события успешно, иначе - результат обработки события.</returns>
    protected abstract QueueItemProcessResult? TryRepair(IQueueItemProcessor queue, IMappersSession mappersSession, ProcessMode processMode);

    /// <summary> Метод попытки обработки события, который должен реализовывать перепроведение транзакции.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="mappersSession">Корневая сессия мапперов, в которой необходимо перепроводить транзакцию.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Значение <c>null</c>, если событие не удалось обработать попыткой восстановления события успешно, иначе - результат обработки события.</returns>
    protected abstract ValueTask<QueueItemProcessResult?> TryRepairAsync(IQueueItemProcessor queue, IMappersSession mappersSession, ProcessMode processMode);

    /// <summary>
    /// Метод обработки события, которая не смогла быть обработана методом <see cref="TryRepair"/>.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Результат обработки события.</returns>
    protected abstract QueueItemProcessResult Repair(IQueueItemProcessor queue, ProcessMode processMode);

    /// <summary>
    /// Метод обработки события, которая не смогла быть обработана методом <see cref="TryRepair"/>.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Результат обработки события.</returns>
    protected abstract ValueTask<QueueItemProcessResult> RepairAsync(IQueueItemProcessor queue, ProcessMode processMode);

    /// <summary> Метод установки признака необходимости попытки обработки события методом <see cref="TryRepair"/>.
    /// </summary>
    protected virtual void SetNeedTryRepair() => m_needTryRepair = true;

    /// <summary>
    /// Метод обработки события.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Результат обработки события.</returns>
    protected virtual QueueItemProcessResult DoProcess(IQueueItemProcessor queue, ProcessMode processMode)
    {
        // TryRollback mode, or a missing monitor, skips the open-transaction check and goes
        // straight to TryRepair in a fresh session.
        if (m_needTryRepair)
        {
            // Выполняем попытку обработки события
            if (    processMode != ProcessMode.TryRollback
                 && m_transactionMonitor != null)
            {
                // The using block disposes the session on each early return as well as on normal
                // exit.
                using (var mappersSession = m_mappers.OpenSession(null))
                {
                    // While the root session still reports an open transaction, neither TryRepair
                    // nor Repair runs. The flag stays set, so the next run checks again.
                    if (m_transactionMonitor.Exists(mappersSession))
                        return QueueItemProcessResult.Repair; // Ошибка восстановления: сессия с незакрытой транзакцией - требуется повторная обработка

                    // Any non-null result ends processing at once and leaves the flag set, so a
                    // later run calls TryRepair again rather than the forced Repair.
                    if (TryRepair(queue, mappersSession, processMode) is { } result)
                        return result;
                }
            }
            else
            {
                using (var mappersSession = m_mappers.OpenSession(null))
                {
                    if (TryRepair(queue, mappersSession, processMode) is { } result)
                        return result;
                }
            }

            // This is reached only when TryRepair returned null. From then on every run goes
            // straight to Repair until SetNeedTryRepair sets the flag again.
            m_needTryRepair = false;
        }

        // Выполняем обработку события
        return Repair(queue, processMode);
    }

    /// <summary>
    /// Метод обработки события.
    /// </summary>
    /// <param name="queue">Менеджер для регистрации повторной обработки события.</param>
    /// <param name="processMode">Режим обработки события.</param>
    /// <returns>Результат обработки события.</returns>
    protected virtual async ValueTask<QueueItemProcessResult> DoProcessAsync(IQueueItemProcessor queue, ProcessMode processMode)
    {
        // This mirrors DoProcess step for step and shares its flag, so a change to one path must
        // be made to the other.
        if (m_needTryRepair)
        {
            // Выполняем попытку обработки события
            if (    processMode != ProcessMode.TryRollback
                 && m_transactionMonitor != null)
            {
                // The session is disposed in the finally block so it is released on both early
                // returns and on exceptions.
                var mappersSession = m_mappers.OpenSession(null);
                try
                {
                    if (await m_transactionMonitor.ExistsAsync(mappersSession).ConfigureAwait(false))
                        return QueueItemProcessResult.Repair; // Ошибка восстановления: сессия с незакрытой транзакцией - требуется повторная обработка

                    if (await TryRepairAsync(queue, mappersSession, processMode).ConfigureAwait(false) is { } result)
                        return result;
                }
                finally
                {
                    await mappersSession.SilentDisposeAsync().ConfigureAwait(false);
                }
            }
            else
            {
                var mappersSession = m_mappers.OpenSession(null);
                try
                {
                    if (await TryRepairAsync(queue, mappersSession, processMode).ConfigureAwait(false) is { } result)
                        return result;
                }
                finally
                {
                    await mappersSession.SilentDisposeAsync().ConfigureAwait(false);
                }
            }

            m_needTryRepair = false;
        }

        // Выполняем обработку события
        return await RepairAsync(queue, processMode).ConfigureAwait(false);
    }
}
