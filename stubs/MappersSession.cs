// Stand-in for a mappers session over a database connection: only its transaction's state.
using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Сессия мапперов с транзакцией: открыта, зафиксирована или откачена. Сама же - монитор своей транзакции.
/// </summary>
public sealed class MappersSession : IMappersSession, IMappersSessionTransactionMonitor
{
    public enum TransactionState
    {
        Open,
        Committed,
        RolledBack
    }

    public TransactionState State { get; private set; }

    /// <summary>
    /// Ошибка, которую <see cref="Commit"/> выбросит уже после применения, как при обрыве соединения.
    /// </summary>
    public Exception? CommitError { get; set; }

    public void Commit()
    {
        State = TransactionState.Committed;
        if (CommitError != null)
        {
            throw CommitError;
        }
    }

    public void Rollback()
    {
        if (State == TransactionState.Open)
        {
            State = TransactionState.RolledBack;
        }
    }

    public IMappersSessionTransactionMonitor GetTransactionMonitor() => this;

    public ValueTask<IMappersSessionTransactionMonitor> GetTransactionMonitorAsync(CancellationToken cancellationToken) => ValueTask.FromResult<IMappersSessionTransactionMonitor>(this);

    public bool Exists(IMappersSession mappersSession) => State == TransactionState.Open;

    public ValueTask<bool> ExistsAsync(IMappersSession mappersSession) => ValueTask.FromResult(Exists(mappersSession));

    public void Dispose() => Rollback();

    public ValueTask DisposeAsync()
    {
        Rollback();
        return ValueTask.CompletedTask;
    }
}
