/*
 * Builds, at construction, a binary serializer for one lookup item type from its [DataMember]
 * properties. The constructor picks and orders those properties, hashes their type names and names
 * into a schema hash, and compiles two expression-tree delegates. The first writes each property
 * with a matching ExtendedBinaryWriter method. The second creates a new item and fills each
 * property from a matching ExtendedBinaryReader method. Both delegates walk the same ordered list,
 * so data read back matches data written only while the properties, their types and the
 * serialization version stay the same.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using Elvatra.Common.Utility;

namespace Elvatra.Common.Lookups;

internal sealed partial class DynamicLookupItemSerializer<T>
    : LookupItemSerializer<T>
    where T : LookupItem, new()
{
    /// <summary>
    /// Ordered property list shared by the hash, the writer, the reader and SerializedProperties;
    /// its order is the field order in the data.
    /// </summary>
    private readonly List<PropertyInfo> properties;
    private readonly long typeHash;
    private readonly Action<ExtendedBinaryWriter, T> serializeItem;
    private readonly Func<ExtendedBinaryReader, T> deserializeItem;

    public DynamicLookupItemSerializer(int serializationVersion)
        : base(serializationVersion)
    {
        // The hash and both delegates are all built from the list made here, so it has to come
        // first.
        properties = GetPropertiesToSerialize();
        typeHash = GetTypeHash(properties);
        serializeItem = CreateItemSerializer(LookupItemType, properties);
        deserializeItem = CreateItemDeserializer(LookupItemType, properties);
    }

    public override long TypeHash => typeHash;

    protected override void SerializeItem(ExtendedBinaryWriter writer, T item)
        => serializeItem(writer, item);

    protected override T DeserializeItem(ExtendedBinaryReader reader)
        => deserializeItem(reader);

    public override IList<PropertyInfo> SerializedProperties => properties;

    private string GetTypeNameForHash(Type propertyType)
    {
        // Version 1 and below hash the raw type name, which for a nullable int is the generic
        // "Nullable`1", so all nullable value types hash alike; later versions hash "Int32?"
        // instead.
        if (SerializationVersion <= 1)
            return propertyType.Name;

        Type? underlyingType = Nullable.GetUnderlyingType(propertyType);
        return underlyingType != null ? underlyingType.Name + "?" : propertyType.Name;
    }

    private long GetTypeHash(List<PropertyInfo> properties)
    {
        Param.RequireNotNull(properties, nameof(properties));

        // A djb2-style string hash seeded with 5381 is fed the type name, then the property name,
        // for each property in order, so renaming, retyping or reordering a property changes the
        // result.
        ulong hash = 5381;

        foreach(PropertyInfo property in properties)
        {
            Hash(GetTypeNameForHash(property.PropertyType), ref hash);
            Hash(property.Name, ref hash);
        }

        // Overflow in Hash wraps silently because of unchecked, so large values come out negative
        // after this cast.
        return (long)hash;
    }

    private static void Hash(string s, ref ulong hash)
    {
        Param.RequireNotNull(s, nameof(s));

        // Each step computes hash * 33 + c; for "A" starting from 5381 it gives 5381 * 33 + 65 =
        // 177638.
        foreach(char c in s)
            hash = unchecked((hash << 5) + hash + c);
    }

    private List<PropertyInfo> GetPropertiesToSerialize()
    {
        var properties = LookupItemType.GetProperties();
        // Version 1 sorts names by invariant-culture rules and later versions by ordinal character
        // codes. These orders can differ: ordinal puts "Zeta" before "alpha", while invariant
        // culture puts "alpha" first. A different order changes both the hash and the field order.
        var comparer = SerializationVersion == 1 ? StringComparer.InvariantCulture : StringComparer.Ordinal;
        var orderedProperties = properties.Where(p => p.GetCustomAttribute(typeof(DataMemberAttribute)) != null)
                                        .OrderBy(p => p.Name, comparer)
                                        .ToList();
        // A type with no [DataMember] properties fails here, at serializer construction.
        if (orderedProperties.Count == 0)
            throw new InvalidOperationException("Could not find any properties to serialize");

        return orderedProperties;
    }

    /// <summary>
    /// These attributes keep the writer's and item's members from being trimmed, since they are
    /// reached only through reflection.
    /// </summary>
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(ExtendedBinaryWriter))]
    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(LookupItem))]
    private static Action<ExtendedBinaryWriter, T> CreateItemSerializer(Type type, List<PropertyInfo> properties)
    {
        Param.RequireNotNull(type, nameof(type));
        Param.RequireNotNull(properties, nameof(properties));

        ParameterExpression writerParam = Expression.Parameter(typeof(ExtendedBinaryWriter), "writer");
        ParameterExpression itemParam = Expression.Parameter(typeof(T), "item");

        // Compiles to the equivalent of writer.WriteX(item.P1); writer.WriteX(item.P2); and so on,
        // in list order.
        return Expression.Lambda<Action<ExtendedBinaryWriter, T>>(
            Expression.Block(GetItemSerializerBlockExpressions(writerParam, itemParam, properties)),
            writerParam, itemParam)
            .Compile();
    }

    private static IEnumerable<Expression> GetItemSerializerBlockExpressions(ParameterExpression writerParam, ParameterExpression itemParam, List<PropertyInfo> properties)
    {
        Param.RequireNotNull(writerParam, nameof(writerParam));
        Param.RequireNotNull(itemParam, nameof(itemParam));
        Param.RequireNotNull(properties, nameof(properties));

        foreach(PropertyInfo property in properties)
            yield return SerializeProperty(writerParam, itemParam, property);
    }

    private static MethodCallExpression SerializeProperty(ParameterExpression writerParam, ParameterExpression itemParam, PropertyInfo property)
    {
        Param.RequireNotNull(writerParam, nameof(writerParam));
        Param.RequireNotNull(itemParam, nameof(itemParam));
        Param.RequireNotNull(property, nameof(property));

        // Looks up the writer method whose single parameter is exactly the property's type, such
        // as Write(string) or WriteNullable(int?), and passes it the property value.
        return Expression.Call(writerParam, GetMethod(writerParam.Type, GetWriteMethodName(property.PropertyType), new[] { property.PropertyType }), Expression.Property(itemParam, property));
    }

    public static string GetWriteMethodName(Type type)
    {
        // Plain types use a Write overload and nullable value types a WriteNullable overload;
        // arrays take their name from the element type, so int[] gives "WriteInt32Array".
        string methodName = Nullable.GetUnderlyingType(type) != null ? "WriteNullable" : "Write";
        if (type.IsArray)
            methodName = "Write" + type.GetElementType()!.Name + "Array";
        return methodName;
    }

    [DynamicDependency(DynamicallyAccessedMemberTypes.All, typeof(LookupItem))]
    private static Func<ExtendedBinaryReader, T> CreateItemDeserializer(Type type, List<PropertyInfo> properties)
    {
        Param.RequireNotNull(type, nameof(type));
        Param.RequireNotNull(properties, nameof(properties));

        ParameterExpression readerParam = Expression.Parameter(typeof(ExtendedBinaryReader), "reader");
        ParameterExpression itemParam = Expression.Parameter(type, "item");

        // The block declares item as a local; its last expression, item, is the block's value and
        // so the delegate's return value.
        return Expression.Lambda<Func<ExtendedBinaryReader, T>>(
            Expression.Block(new[] { itemParam }, GetItemDeserializerBlockExpressions(readerParam, itemParam, properties)),
            readerParam)
            .Compile();
    }

    private static IEnumerable<Expression> GetItemDeserializerBlockExpressions(ParameterExpression readerParam, ParameterExpression itemParam, List<PropertyInfo> properties)
    {
        Param.RequireNotNull(readerParam, nameof(readerParam));
        Param.RequireNotNull(itemParam, nameof(itemParam));
        Param.RequireNotNull(properties, nameof(properties));

        // The new item is created first so that every property assignment below has a target.
        yield return Expression.Assign(itemParam, Expression.New(itemParam.Type));

        foreach(PropertyInfo property in properties)
            yield return DeserializeProperty(readerParam, itemParam, property);

        yield return itemParam;
    }

    private static BinaryExpression DeserializeProperty(ParameterExpression readerParam, ParameterExpression itemParam, PropertyInfo property)
    {
        Param.RequireNotNull(readerParam, nameof(readerParam));
        Param.RequireNotNull(itemParam, nameof(itemParam));
        Param.RequireNotNull(property, nameof(property));

        // Reader methods take no arguments, so they are found by name alone, and each result is
        // assigned to the property.
        return Expression.Assign(Expression.Property(itemParam, property), Expression.Call(readerParam, GetMethod(readerParam.Type, GetReadMethodName(property.PropertyType), Type.EmptyTypes)));
    }

    private static string GetReadMethodName(Type type)
    {
        // For example, int? gives "ReadNullableInt32", int[] gives "ReadInt32Array" and string
        // gives "ReadString".
        Type? underlyingType = Nullable.GetUnderlyingType(type);
        if (underlyingType != null)
            return "ReadNullable" + underlyingType.Name;
        if (type.IsArray)
            return "Read" + type.GetElementType()!.Name + "Array";
        return "Read" + type.Name;
    }

    private static MethodInfo GetMethod(Type type, string methodName, Type[] args)
    {
        Param.RequireNotNull(type, nameof(type));
        Param.RequireNotNull(methodName, nameof(methodName));
        Param.RequireNotNull(args, nameof(args));

        // Matches only public instance methods whose parameter types equal args exactly; no
        // conversion is considered.
        MethodInfo method = type.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.InvokeMethod, null, args, null);
        // A missing reader or writer method surfaces here, during construction, with the method
        // and argument types in the message.
        if (method == null)
            throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "Could not find method {0}.{1}({2})", type, methodName, string.Join(", ", args.Select(t => t.Name))));
        return method;
    }

    public override string SchemaDebuggingInformation
    {
        get
        {
            var output = new StringBuilder();
            output.AppendLine("Type: " + LookupItemType.Name);
            output.AppendFormat(CultureInfo.InvariantCulture, "Hash: 0x{0:X}", typeHash);
            output.AppendLine();

            // The list is rebuilt by the same rules as the field, so it shows the same order and
            // type names that went into the hash.
            foreach(var property in GetPropertiesToSerialize())
            {
                output.AppendLine("    " + GetTypeNameForHash(property.PropertyType) + " " + property.Name);
            }
            return output.ToString();
        }
    }
}

internal sealed class DynamicLookupItemSerializerFactory : LookupItemSerializerFactory
{
    public DynamicLookupItemSerializerFactory(int serializationVersion)
        : base(serializationVersion)
    {
    }

    /// <summary>
    /// lookupId is not used; each call builds a new serializer and compiles both delegates again.
    /// </summary>
    public override LookupItemSerializer<T> Create<T>(int lookupId)
        => new DynamicLookupItemSerializer<T>(SerializationVersion);
}
