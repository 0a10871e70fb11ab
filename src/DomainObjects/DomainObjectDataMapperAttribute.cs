using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Acme.Wattle.CodeGeneration.Common;
using Acme.Wattle.DomainObjects.DomainObjects;
using Acme.Wattle.DomainObjects.Interfaces;

namespace Acme.Wattle.DomainObjects.DomainObjects;

/// <summary>
/// Derived types do not inherit this, so each mapped type must carry its own attribute.
/// </summary>
[AttributeUsage(AttributeTargets.Struct | AttributeTargets.Class, Inherited = false)]
public sealed class DomainObjectDataMapperAttribute : Attribute
{
  public DomainObjectDataMapperAttribute(params DomainObjectDataTarget[] dataTargets)
  {
    // This is null for a Guid?, meaning no id was supplied.
    MapperTypeId = default;
    // Duplicate targets collapse into one entry. Passing no targets leaves the set empty.
    DataTargets = new HashSet<DomainObjectDataTarget>(dataTargets);
    Debug = true;
    DtoFiledNameDomainObjectPrefix = "m_";
    SchemaMapperStorage = SchemaMapperStorage.Embedded;
    FailIfNoDataTargets = true;
  }

  public DomainObjectDataMapperAttribute(string mapperTypeId, params DomainObjectDataTarget[] dataTargets)
  {
    // Guid.Parse throws on a string that is not a GUID, so a malformed id fails when the attribute
    // is instantiated.
    MapperTypeId = Guid.Parse(mapperTypeId);
    DataTargets = new HashSet<DomainObjectDataTarget>(dataTargets);
    Debug = true;
    DtoFiledNameDomainObjectPrefix = "m_";
    SchemaMapperStorage = SchemaMapperStorage.Embedded;
    FailIfNoDataTargets = true;
  }

  /// <summary>
  /// Unique ID of the mapper.
  /// It needs to be unique in the Containerizer.
  /// </summary>
  public Guid? MapperTypeId { get; set; }

  /// <summary>
  /// Builds Mapper Targets to give additional functionality.
  /// </summary>
  public HashSet<DomainObjectDataTarget> DataTargets { get; }

  /// <summary>
  /// Warns or fails if Data Menu is empty.
  /// </summary>
  public bool Debug { get; set; }

  public string? SchemaModelResource { get; set; }
  public SchemaMapperStorage SchemaMapperStorage { get; set; }

  public string DtoFiledNameDomainObjectPrefix { get; set; }

  public bool FailIfNoDataTargets { get; set; }
}
