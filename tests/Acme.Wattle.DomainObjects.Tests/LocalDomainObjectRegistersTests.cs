/*
 * Checks that repeated GetRegister calls for one Guid add to the same identity set, that each type
 * id keeps its own set, and that Dispose empties everything GetIdentities returns.
 */
using Acme.Wattle.DomainObjects.DomainObjectsRegisters;

namespace Acme.Wattle.DomainObjects.Tests;

public class LocalDomainObjectRegistersTests
{
    [Fact]
    public void Keeps_a_register_per_type_id_and_forgets_them_on_dispose()
    {
        var products = Guid.NewGuid();
        var orders = Guid.NewGuid();
        var registers = new LocalDomainObjectRegisters();

        registers.GetRegister(products).Add(1);
        registers.GetRegister(products).Add(2);
        registers.GetRegister(orders).Add(7);

        var identities = registers.GetIdentities();
        Assert.Equal(new long[] { 1, 2 }, identities[products].Order());
        Assert.Equal(new long[] { 7 }, identities[orders]);

        registers.Dispose();
        Assert.Empty(registers.GetIdentities());
    }
}
