using System.Diagnostics.CodeAnalysis;

namespace Acme.Wattle.Common.Exceptions;

/// <summary>
/// Помощник для выброса внутренних исключений.
/// </summary>
public static class WattleThrowsHelper
{
    /// <summary>
    /// Выбросить внутреннее исключение (<see cref="InvalidOperationException"/>).
    /// </summary>
    [DoesNotReturn]
    public static void ThrowInternalException(string message) => throw new InvalidOperationException(message);
}
