namespace Acme.Wattle.CodeGeneration.Common;

/// <summary>
/// Место хранения схемы маппера.
/// </summary>
public enum SchemaMapperStorage
{
    /// <summary>
    /// Встроенный ресурс.
    /// </summary>
    Embedded
}
