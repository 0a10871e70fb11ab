namespace Acme.Wattle.Utils;

/// <summary>
/// Общие расширения.
/// </summary>
public static class CommonWattleExtensions
{
    /// <summary>
    /// Освободить объект, подавив исключение.
    /// </summary>
    public static void SilentDispose(this IDisposable disposable)
    {
        try
        {
            disposable.Dispose();
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Асинхронно освободить объект, подавив исключение.
    /// </summary>
    public static async ValueTask SilentDisposeAsync(this IAsyncDisposable disposable)
    {
        try
        {
            await disposable.DisposeAsync().ConfigureAwait(false);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Обнулить ссылку, затем освободить объект, если он освобождаемый, подавив исключение.
    /// </summary>
    public static void SilentDisposeAndFree<T>(ref T? value) where T : class
    {
        var temp = value;
        value = null;

        (temp as IDisposable)?.SilentDispose();
    }
}
