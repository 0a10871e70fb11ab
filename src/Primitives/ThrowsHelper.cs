using System.Diagnostics.CodeAnalysis;

namespace Acme.Wattle.Primitives;

/// <summary>
/// Помощник для выброса исключений.
/// </summary>
public static class ThrowsHelper
{
    /// <summary>
    /// Выбросить <see cref="ArgumentNullException"/>.
    /// </summary>
    [DoesNotReturn]
    public static void ThrowArgumentNullException(string paramName) => throw new ArgumentNullException(paramName);
}
