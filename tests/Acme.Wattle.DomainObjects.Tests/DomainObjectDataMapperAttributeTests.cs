/*
 * Checks that the mapper attribute turns its constructor string into a Guid and gives the prefix
 * "m_" when only the id is given. GetCustomAttribute on the derived class returns null, so the
 * attribute is not picked up from the base. A malformed id shows up as FormatException when
 * reflection builds the attribute.
 */
using System.Reflection;

using Acme.Wattle.DomainObjects.DomainObjects;

namespace Acme.Wattle.DomainObjects.Tests;

public class DomainObjectDataMapperAttributeTests
{
    [Fact]
    public void Mapping_metadata_is_read_back_from_the_type_that_carries_it()
    {
        var attribute = typeof(Mapped).GetCustomAttribute<DomainObjectDataMapperAttribute>();

        Assert.NotNull(attribute);
        Assert.Equal(Guid.Parse("5b0f6c1e-1d2a-4e0b-9c61-0a8d3c1f2e47"), attribute.MapperTypeId);
        Assert.Equal("m_", attribute.DtoFiledNameDomainObjectPrefix);
        Assert.Null(typeof(MappedChild).GetCustomAttribute<DomainObjectDataMapperAttribute>());
    }

    [Fact]
    public void A_malformed_mapper_id_fails_when_the_attribute_is_read()
    {
        // Attribute constructors run only when reflection builds the attribute, so the parse error
        // surfaces at this call and not when the type is declared or loaded.
        Assert.Throws<FormatException>(() => typeof(Malformed).GetCustomAttribute<DomainObjectDataMapperAttribute>());
    }

    [DomainObjectDataMapper("5b0f6c1e-1d2a-4e0b-9c61-0a8d3c1f2e47")]
    private class Mapped
    {
    }

    private class MappedChild : Mapped
    {
    }

    [DomainObjectDataMapper("not-a-guid")]
    private class Malformed
    {
    }
}
