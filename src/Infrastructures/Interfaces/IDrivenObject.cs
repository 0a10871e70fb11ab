namespace Acme.Wattle.Infrastructures.Interfaces;

/// <summary>
/// Управляемый объект: запуск и остановка.
/// </summary>
public interface IDrivenObject
{
    /// <summary>
    /// Запустить объект.
    /// </summary>
    void Start();

    /// <summary>
    /// Начать остановку объекта.
    /// </summary>
    void BeginStop();

    /// <summary>
    /// Остановить объект.
    /// </summary>
    void Stop();

    /// <summary>
    /// Дождаться остановки объекта.
    /// </summary>
    void WaitStop();
}
