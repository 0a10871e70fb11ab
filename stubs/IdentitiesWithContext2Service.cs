// Stand-in for the framework's identities service by two contexts (see IdentitiesService).
using Acme.Wattle.DomainObjects.IdentitiesServices;

namespace Acme.Wattle.Stubs;

public sealed class IdentitiesWithContext2Service<TContext1, TContext2> : IdentitiesService, IIdentitiesWithContext2Service<TContext1, TContext2>
    where TContext1 : notnull
    where TContext2 : notnull
{
    private readonly ContextIndex<TContext1> m_contexts1;
    private readonly ContextIndex<TContext2> m_contexts2;

    public IdentitiesWithContext2Service()
    {
        m_contexts1 = new ContextIndex<TContext1>(this);
        m_contexts2 = new ContextIndex<TContext2>(this);
    }

    public IIdentitiesContext<TContext1> Contexts1 => m_contexts1;

    public IIdentitiesContext<TContext2> Contexts2 => m_contexts2;

    public void Add(long identity, TContext1 context1, TContext2 context2)
        => DoAdd(identity, m_contexts1.Add(context1, identity), m_contexts2.Add(context2, identity));

    public ValueTask AddAsync(long identity, TContext1 context1, TContext2 context2, CancellationToken cancellationToken = default)
    {
        Add(identity, context1, context2);
        return ValueTask.CompletedTask;
    }
}
