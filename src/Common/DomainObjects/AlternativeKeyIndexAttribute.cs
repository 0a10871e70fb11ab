using System.Reflection;

namespace Acme.Wattle.Common.DomainObjects;

/// <summary>
/// Состав альтернативного ключа: поля или свойства ключа, передаваемые мапперу по порядку.
/// </summary>
[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, Inherited = false)]
public sealed class AlternativeKeyIndexAttribute : Attribute
{
    private readonly string[] m_memberNames; // Имена полей или свойств ключа

    /// <summary>
    /// Создаёт атрибут с именами полей или свойств ключа.
    /// </summary>
    public AlternativeKeyIndexAttribute(params string[] memberNames)
    {
        m_memberNames = memberNames;
    }

    /// <summary>
    /// Получить типы и значения ключа <typeparamref name="TKey"/>: по атрибуту - его поля или свойства,
    /// без атрибута - сам ключ как одно значение.
    /// </summary>
    public static (Type[] ArgumentTypes, Func<TKey, object[]> Decode) GetDecode<TKey>()
    {
        var attribute = typeof(TKey).GetCustomAttribute<AlternativeKeyIndexAttribute>();
        if (attribute == null)
        {
            return (new[] { typeof(TKey) }, key => new object[] { key! });
        }

        var members = attribute.m_memberNames
                               .Select(name => typeof(TKey).GetField(name) as MemberInfo
                                               ?? typeof(TKey).GetProperty(name)
                                               ?? throw new MissingMemberException(typeof(TKey).FullName, name))
                               .ToArray();
        var types = members.Select(member => member is FieldInfo field ? field.FieldType : ((PropertyInfo)member).PropertyType)
                           .ToArray();

        return (types, key => members.Select(member => member is FieldInfo field ? field.GetValue(key) : ((PropertyInfo)member).GetValue(key))
                                     .ToArray()!);
    }
}
