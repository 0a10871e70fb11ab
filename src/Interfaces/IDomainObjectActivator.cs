namespace Acme.Wattle.DomainObjects.Interfaces;

/// <summary>
/// Активатор доменных объектов.
/// </summary>
public interface IDomainObjectActivator
{
}
