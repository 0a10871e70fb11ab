// Stand-in for the framework's read-only domain objects cache: the registers take it and call none of its members.
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.Stubs;

public sealed class ReadOnlyDomainObjectsMemoryCache : IReadOnlyDomainObjectsMemoryCache
{
}
