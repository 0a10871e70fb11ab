// Stand-in for the framework's identities service by context and alternative key (see IdentitiesService).
using Acme.Wattle.DomainObjects.IdentitiesServices;

namespace Acme.Wattle.Stubs;

public sealed class IdentitiesWithContextWithAlternativeKeyService<TKey, TContext> : IdentitiesService, IIdentitiesWithContextWithAlternativeKeyService<TKey, TContext>
    where TKey : notnull
    where TContext : notnull
{
    private readonly KeyIndex<TKey> m_keys;
    private readonly ContextIndex<TContext> m_contexts;

    public IdentitiesWithContextWithAlternativeKeyService()
    {
        m_keys = new KeyIndex<TKey>(this);
        m_contexts = new ContextIndex<TContext>(this);
    }

    public IIdentitiesAlternativeKey<TKey> AlternativeKey => m_keys;

    public IIdentitiesContext<TContext> Contexts => m_contexts;

    public void Add(long identity, TKey key, TContext context)
        => DoAdd(identity, m_keys.Add(key, identity), m_contexts.Add(context, identity));

    public ValueTask AddAsync(long identity, TKey key, TContext context, CancellationToken cancellationToken = default)
    {
        Add(identity, key, context);
        return ValueTask.CompletedTask;
    }
}
