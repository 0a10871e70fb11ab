// Stand-in for the framework's workflow exception policy: the registers take it and call none of its members.
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.Stubs;

public sealed class WorkflowExceptionPolicy : IWorkflowExceptionPolicy
{
}
