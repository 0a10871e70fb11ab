namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Политика исключений рабочих процессов.
/// </summary>
public interface IWorkflowExceptionPolicy
{
}
