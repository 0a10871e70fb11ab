namespace Acme.Wattle.CodeGeneration.Common;

/// <summary>
/// Цель генерации данных доменного объекта.
/// </summary>
public enum DomainObjectDataTarget
{
}
