using System.Reflection;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;

/// <summary>
/// Writes lookup items in a binary layout identified by TypeHash, so both ends can confirm they
/// share one schema.
/// </summary>
public interface ILookupItemSerializer
{
  /// <summary>
  /// <para>
  /// Something to identify a data structure for the lookup (i.e. which serializer to use).
  /// </para>
  /// <para>
  /// A hash is an extreme way of doing this.
  /// More obvious implementations might use a type name, property name or a version number.
  /// However, the P&amp;C server may be running an older or newer version of code than table clients.
  /// As such, this is intended to be an extreme version that detects any change in the schema
  /// (besides a database column reordering, which is detected separately because it is a lesser issue).
  /// </para>
  /// </summary>
  long TypeHash { get; }

  Type LookupItemType { get; }

  /// <summary>
  /// Reader and writer must agree on the property order given by SerializedProperties.
  /// </summary>
  void Serialize(ExtendedBinaryWriter writer, IList<LookupItem> items);

  LookupItem[] Deserialize(ExtendedBinaryReader reader);

  string SchemaDebuggingInformation { get; }

  /// <summary>
  /// The properties written, in order; a change to this list changes the layout TypeHash must
  /// detect.
  /// </summary>
  IList<PropertyInfo> SerializedProperties { get; }
}
