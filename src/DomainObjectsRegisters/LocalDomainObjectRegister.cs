using System.Runtime.CompilerServices;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Локальный реестр идентификаторов доменных объектов одного типа.
/// </summary>
public sealed class LocalDomainObjectRegister : IDisposable
{
    private readonly HashSet<long> m_identities = new();

    /// <summary>
    /// Добавить идентификатор.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void Add(long identity) => m_identities.Add(identity);

    /// <summary>
    /// Получить копию множества идентификаторов.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public HashSet<long> GetIdentities() => new(m_identities);

    /// <summary>
    /// Очистить реестр.
    /// </summary>
    public void Dispose() => m_identities.Clear();
}
