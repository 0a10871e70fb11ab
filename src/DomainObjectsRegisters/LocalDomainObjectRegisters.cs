/*
 * Keeps one LocalDomainObjectRegister per type GUID, creating each on first request, and can copy
 * out the identities held by every register. The dictionary itself is allocated only when the
 * first register is requested. Dispose and the finalizer both detach the dictionary and dispose
 * each register, ignoring any exception thrown along the way.
 */
using System.Runtime.CompilerServices;
using Acme.Wattle.Utils;

namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

public sealed class LocalDomainObjectRegisters : IDisposable
{
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LocalDomainObjectRegisters() { }
    
    ~LocalDomainObjectRegisters() => DoDispose();
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Dictionary<Guid, HashSet<long>> GetIdentities()
    {
        Dictionary<Guid, HashSet<long>> result = new();
        
        // If no register was ever requested, an empty dictionary is returned rather than null.
        if (m_registers == null)
        {
            return result;
        }

        foreach (var pair in m_registers)
        {
            result.Add(pair.Key, pair.Value.GetIdentities());
        }

        return result;
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public LocalDomainObjectRegister GetRegister(Guid typeId)
    {
        if (m_registers != null)
        {
            if (m_registers.TryGetValue(typeId, out var register))
            {
                return register;
            }
        }
        else
        {
            // Created here on first use, so an unused instance allocates nothing; a call after
            // disposal starts a fresh dictionary.
            m_registers = new();
        }
        
        var result = new LocalDomainObjectRegister();
        m_registers.Add(typeId, result);
            
        return result;
    }
    
    /// <summary>
    /// Disposes of the object and suppresses the finalization of the object because the object was properly disposed.
    /// </summary>
    public void Dispose()
    {
        DoDispose();
        
        GC.SuppressFinalize(this); // Suppress finalization, as the object was properly disposed
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void DoDispose()
    {
        var registers = m_registers;
        // Clearing the field before disposing makes a second call find null and do nothing.
        m_registers = null;

        if (registers != null)
        {
            try
            {
                foreach (var pair in registers)
                {
                    pair.Value.SilentDispose();
                }
            }
            catch
            {
            }
        }
    }
    
    #region private members

    private Dictionary<Guid, LocalDomainObjectRegister> m_registers;
    
    #endregion
}
