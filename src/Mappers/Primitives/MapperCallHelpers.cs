/*
 * Builds delegates that call a mapper's alternative-key methods by reflection, named from a
 * prefix, the key name and an optional "Async" suffix, so "Code" gives ExistsByCode,
 * ExistsByCodeAsync, GetByCode and GetByCodeAsync. Each public builder delegates to GetCall, which
 * finds the method once when the delegate is built and then, on each call, decodes the key into
 * argument values and invokes the method. A missing or mismatched method fails when the delegate
 * is built, not when it is called.
 */
using System.Reflection;

using Acme.Wattle.Common.DomainObjects;
using Acme.Wattle.Mappers.Interfaces;

namespace Acme.Wattle.Mappers.Primitives;

/// <summary>
/// Вызовы методов маппера по альтернативному ключу: <c>ExistsBy{name}</c>, <c>GetBy{name}</c> и их Async-формы.
/// </summary>
public static class MapperCallHelpers
{
    /// <summary>
    /// Вызов <c>bool ExistsBy{name}(IMappersSession, значения ключа...)</c>.
    /// </summary>
    public static Func<TMapper, IMappersSession, TKey, bool> GetExistsByKey<TMapper, TKey>(string name, (Type[] ArgumentTypes, Func<TKey, object[]> Decode)? decode)
        where TMapper : IMapper
    {
        // The synchronous form passes a default token, which GetCall drops because
        // withCancellation is false; the cast then unboxes the returned bool.
        var call = GetCall<TMapper, TKey>("ExistsBy" + name, typeof(bool), false, decode);
        return (mapper, session, key) => (bool)call(mapper, session, key, default)!;
    }

    /// <summary>
    /// Вызов <c>ValueTask&lt;bool&gt; ExistsBy{name}Async(IMappersSession, значения ключа..., CancellationToken)</c>.
    /// </summary>
    public static Func<TMapper, IMappersSession, TKey, CancellationToken, ValueTask<bool>> GetExistsByKeyAsync<TMapper, TKey>(string name, (Type[] ArgumentTypes, Func<TKey, object[]> Decode)? decode)
        where TMapper : IMapper
    {
        var call = GetCall<TMapper, TKey>("ExistsBy" + name + "Async", typeof(ValueTask<bool>), true, decode);
        return (mapper, session, key, cancellationToken) => (ValueTask<bool>)call(mapper, session, key, cancellationToken)!;
    }

    /// <summary>
    /// Вызов <c>IMapperDto? GetBy{name}(IMappersSession, значения ключа...)</c>.
    /// </summary>
    public static Func<TMapper, IMappersSession, TKey, IMapperDto> GetByKey<TMapper, TKey>(string name, (Type[] ArgumentTypes, Func<TKey, object[]> Decode)? decode)
        where TMapper : IMapper
    {
        // A mapper that returns null passes through as null, because casting null to an interface
        // does not throw.
        var call = GetCall<TMapper, TKey>("GetBy" + name, typeof(IMapperDto), false, decode);
        return (mapper, session, key) => (IMapperDto)call(mapper, session, key, default)!;
    }

    /// <summary>
    /// Вызов <c>ValueTask&lt;IMapperDto?&gt; GetBy{name}Async(IMappersSession, значения ключа..., CancellationToken)</c>.
    /// </summary>
    public static Func<TMapper, IMappersSession, TKey, CancellationToken, ValueTask<IMapperDto>> GetByKeyAsync<TMapper, TKey>(string name, (Type[] ArgumentTypes, Func<TKey, object[]> Decode)? decode)
        where TMapper : IMapper
    {
        var call = GetCall<TMapper, TKey>("GetBy" + name + "Async", typeof(ValueTask<IMapperDto>), true, decode);
        return (mapper, session, key, cancellationToken) => (ValueTask<IMapperDto>)call(mapper, session, key, cancellationToken)!;
    }

    /// <summary>
    /// Находит метод маппера один раз; отсутствующий метод - <see cref="MissingMethodException"/> сразу.
    /// Исключение самого маппера доходит до вызывающего без обёртки.
    /// </summary>
    private static Func<TMapper, IMappersSession, TKey, CancellationToken, object?> GetCall<TMapper, TKey>(
        string methodName,
        Type returnType,
        bool withCancellation,
        (Type[] ArgumentTypes, Func<TKey, object[]> Decode)? decode)
    {
        // When the caller gives no decode pair, AlternativeKeyIndexAttribute supplies both the
        // key's argument types and the function that splits a key into values.
        var (argumentTypes, decodeKey) = decode ?? AlternativeKeyIndexAttribute.GetDecode<TKey>();

        // The order is the session, then the key argument types, then the token for Async forms,
        // and it must match the mapper method's parameter order or the lookup fails.
        var parameterTypes = new List<Type> { typeof(IMappersSession) };
        parameterTypes.AddRange(argumentTypes);
        if (withCancellation)
        {
            parameterTypes.Add(typeof(CancellationToken));
        }

        // The return type is compared with !=, so a GetByCode declared to return a concrete DTO
        // class instead of IMapperDto is treated as missing.
        var method = typeof(TMapper).GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance, parameterTypes.ToArray());
        if (method == null || method.ReturnType != returnType)
        {
            throw new MissingMethodException(typeof(TMapper).FullName, methodName);
        }

        // decodeKey must return as many values, in the same order, as argumentTypes lists, or
        // Invoke fails at call time.
        return (mapper, session, key, cancellationToken) =>
        {
            var arguments = new List<object?> { session };
            arguments.AddRange(decodeKey(key));
            if (withCancellation)
            {
                arguments.Add(cancellationToken);
            }

            // DoNotWrapExceptions lets a mapper's exception reach the caller as thrown, not inside
            // a TargetInvocationException.
            return method.Invoke(mapper, BindingFlags.DoNotWrapExceptions, null, arguments.ToArray(), null);
        };
    }
}
