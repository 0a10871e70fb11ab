namespace Acme.Wattle.DomainObjects.DomainObjectsRegisters;

/// <summary>
/// Прокси-реестр доменных объектов с контекстом и альтернативным ключом.
/// </summary>
public class AltProxyDomainObjectRegisterWithContextWithAlternativeKey<TDomainObject, TKey, TContext> : ProxyDomainObjectRegister
    where TDomainObject : class, IDomainObject
{
    /// <summary>
    /// Функция получения ключа и контекста доменного объекта.
    /// </summary>
    protected Func<IDomainObject, (TKey, TContext)>? m_decodeDomainObject;

    /// <summary>
    /// Инициализировать прокси функцией получения ключа и контекста доменного объекта.
    /// </summary>
    public void Initialize(Func<IDomainObject, (TKey, TContext)> decodeDomainObject) => m_decodeDomainObject = decodeDomainObject;
}
