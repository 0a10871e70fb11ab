namespace Acme.Wattle.Mappers.Primitives;

/// <summary>
/// Опции маппера.
/// </summary>
[Flags]
public enum MapperOptions
{
    /// <summary>
    /// Нет опций.
    /// </summary>
    None = 0,

    /// <summary>
    /// Только чтение.
    /// </summary>
    ReadOnly = 1,

    /// <summary>
    /// Без политики гарантированной записи.
    /// </summary>
    DisableGuarantyWritePolicy = 2,

    /// <summary>
    /// Проверка на null не требуется.
    /// </summary>
    IsNotNeedNullVerify = 4,

    /// <summary>
    /// Без unitOfWork.
    /// </summary>
    NoUnitOfWork = 8
}
