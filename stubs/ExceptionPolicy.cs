// Stand-in for the framework's exception policy: keeps what it is told.
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.Stubs;

/// <summary>
/// Политика исключений, запоминающая сообщённые исключения.
/// </summary>
public sealed class ExceptionPolicy : IExceptionPolicy
{
    public List<Exception> Exceptions { get; } = new();

    public void Notfy(Exception exception) => Exceptions.Add(exception);

    public ValueTask NotfyAsync(Exception exception)
    {
        Notfy(exception);
        return ValueTask.CompletedTask;
    }
}
