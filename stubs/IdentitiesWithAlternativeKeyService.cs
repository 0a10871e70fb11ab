// Stand-in for the framework's identities service by alternative key (see IdentitiesService).
using Acme.Wattle.DomainObjects.IdentitiesServices;

namespace Acme.Wattle.Stubs;

public sealed class IdentitiesWithAlternativeKeyService<TKey> : IdentitiesService, IIdentitiesWithAlternativeKeyService<TKey>
    where TKey : notnull
{
    private readonly KeyIndex<TKey> m_keys;

    public IdentitiesWithAlternativeKeyService() => m_keys = new KeyIndex<TKey>(this);

    public IIdentitiesAlternativeKey<TKey> AlternativeKey => m_keys;

    public void Add(long identity, TKey key) => DoAdd(identity, m_keys.Add(key, identity));

    public ValueTask AddAsync(long identity, TKey key, CancellationToken cancellationToken = default)
    {
        Add(identity, key);
        return ValueTask.CompletedTask;
    }
}
