using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Xml;

namespace Elvatra.Common.Utility;

/// <summary>
/// Methods to help with serialization.
/// </summary>
public static partial class SerializationUtility
{
	#region Public Member Functions

	/// <summary>
	/// Clones the specified object by serializing it using <see cref="DataContractSerializer"/> and deserializing it.
	/// </summary>
	/// <typeparam name="T">Type of object to clone.</typeparam>
	/// <param name="toClone">Item to clone.</param>
	/// <returns>Returns a clone of the item.</returns>
	/// <remarks>
	/// <para>
	/// If <paramref name="toClone"/> is null, null will be returned. 
	/// To avoid clone issues (and improve performance), consider implementing ICloneable.
	/// </para><para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T Clone<T>(T toClone)
	{
		// Returns before a serializer is built, so a null input never reaches CloneCore.
		if (toClone == null)
		{
			// Can't clone null.
			return default(T);
		}

		// This clone method is only used for DataContract objects
		DataContractSerializer serializer = CreateSerializer(typeof(T));
		// The serializer is built for the declared T, so a derived runtime type needs the
		// knownTypes overload.
		return CloneCore(toClone, serializer);
	}

	/// <summary>
	/// Clones the specified object by serializing it using <see cref="DataContractSerializer"/> and deserializing it.
	/// </summary>
	/// <typeparam name="T">Type of object to clone.</typeparam>
	/// <param name="toClone">Item to clone.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns a clone of the item.</returns>
	/// <remarks>
	/// <para>
	/// If <paramref name="toClone"/> is null, null will be returned. 
	/// To avoid clone issues (and improve performance), consider implementing ICloneable.
	/// </para><para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T Clone<T>(T toClone, IEnumerable<Type> knownTypes)
	{
		if (toClone == null)
		{
			// Can't clone null.
			return default(T);
		}

		// This clone method is only used for DataContract objects
		DataContractSerializer serializer = CreateSerializer(typeof(T), knownTypes);
		return CloneCore(toClone, serializer);
	}

	/// <summary>
	/// Clones the specified object by serializing it using the passed serializer and deserializing it.
	/// </summary>
	/// <typeparam name="T">Type of object to clone.</typeparam>
	/// <param name="toClone">Item to clone.</param>
	/// <param name="serializer">Serializer to use.</param>
	/// <returns>Returns a clone of the item.</returns>
	/// <remarks>
	/// <para>
	/// If <paramref name="toClone"/> is null, null will be returned. 
	/// To avoid clone issues (and improve performance), consider implementing ICloneable.
	/// </para>
	/// </remarks>
	public static T Clone<T>(T toClone, DataContractSerializer serializer)
	{
		Param.RequireNotNull(serializer, "serializer");

		if (toClone == null)
		{
			// Can't clone null.
			return default(T);
		}

		return CloneCore(toClone, serializer);
	}

	/// <summary>
	/// Goes through the binary XML format in memory, so the copy holds only members the data
	/// contract serializes.
	/// </summary>
	private static T CloneCore<T>(T toClone, DataContractSerializer serializer)
	{
		Param.RequireNotNull(toClone, "toClone");
		Param.RequireNotNull(serializer, "serializer");

		using (MemoryStream stream = new MemoryStream())
		{
			// The writer is disposed before the rewind so all its buffered output is flushed into
			// the stream.
			using (XmlDictionaryWriter dictionaryWriter = XmlDictionaryWriter.CreateBinaryWriter(stream, null, null, false))
			{
				serializer.WriteObject(dictionaryWriter, toClone);
			}

			// Rewinds so the reader starts from the first written byte.
			stream.Position = 0;

			// Max quotas lift the reader's size limits for this round trip of data this method
			// wrote itself.
			using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(stream, XmlDictionaryReaderQuotas.Max))
			{
				return (T)serializer.ReadObject(reader);
			}
		}
	}

	/// <summary>
	/// Two objects count as equal here only if their serialized bytes match exactly, not by Equals.
	/// </summary>
	private static bool AreEqualComplex(object item1, object item2, DataContractSerializer serializer)
	{
		Param.RequireNotNull(item1, "item1");
		Param.RequireNotNull(item2, "item2");
		Param.RequireNotNull(serializer, "serializer");

		using (MemoryStream oldStream = new MemoryStream())
		{
			using (MemoryStream newStream = new MemoryStream())
			{
				using (XmlDictionaryWriter oldBdw = XmlDictionaryWriter.CreateBinaryWriter(oldStream, null, null, false))
				{
					serializer.WriteObject(oldBdw, item1);
				}
				using (XmlDictionaryWriter newBdw = XmlDictionaryWriter.CreateBinaryWriter(newStream, null, null, false))
				{
					serializer.WriteObject(newBdw, item2);
				}

				// Length is compared first because GetBuffer returns the whole backing array,
				// which may be longer than the data.
				if (oldStream.Length != newStream.Length)
				{
					return false;
				}

				// Only the first Length bytes are compared, leaving out the unused tail of each
				// buffer.
				return ArraysAreEqual(oldStream.GetBuffer(), newStream.GetBuffer(), (int)oldStream.Length);
			}
		}
	}

	internal static bool AreEqual(DataContractSerializer serializer, byte[] serializedData, object item)
	{
		Param.RequireNotNull(serializer, "serializer");

		// Null data matches only a null item.
		if (serializedData == null)
		{
			return (item == null);
		}

		if (item == null)
		{
			return false;
		}

		int serializedDataLength = serializedData.Length;

		// Pre-sized to the known length so a matching item needs no regrowth.
		using (MemoryStream newStream = new MemoryStream(serializedDataLength))
		{
			// Uses the same writer arguments as AreEqualComplex, so both produce bytes in one
			// format.
			using (XmlDictionaryWriter newBdw = XmlDictionaryWriter.CreateBinaryWriter(newStream, null, null, false))
			{
				serializer.WriteObject(newBdw, item);
			}

			if (serializedDataLength != newStream.Length)
			{
				return false;
			}

			// GetBuffer can be larger than the data; the length passed limits the comparison to
			// the written bytes.
			return ArraysAreEqual(serializedData, newStream.GetBuffer(), serializedDataLength);
		}
	}

	/// <summary>
	/// Converts a enum of a <see cref="DataContract"/> to a string.
	/// </summary>
	/// <typeparam name="T">Some enum type decorated with <see cref="DataContractAttribute"/> for which a string representation is needed.</typeparam>
	/// <param name="value">An enumeration value to get a string for.</param>
	/// <returns>The string value of an enum with a <see cref="DataContract"/> that matches the value of the enum (via an <see cref="EnumMemberAttribute"/> or by the enum ToString operation).</returns>
	/// <remarks>This is provided for convenience as the <see cref="DataContractSerializer"/> really only provides the ability to serialize things (though it could be used this way).</remarks>
	public static string EnumToString<T>(T value)
		where T : struct, Enum
	{
		// A zero value with an empty name maps to null.
		return EnumValuesHolder<T>.GetStringByValue(value);
	}

	/// <summary>
	/// Converts an enum with a <see cref="DataContract"/> back to the enum value for the string representation.
	/// </summary>
	/// <typeparam name="T">Type of some enum.</typeparam>
	/// <param name="valueString">The string value that should be converted to the enum value.</param>
	/// <returns>An enum of the same type as T that maps to the passed in string.</returns>
	/// <exception cref="ArgumentNullException">If <paramref name="valueString"/> is <c>null</c>.</exception>
	/// <exception cref="ArgumentException">If <paramref name="valueString"/> is empty, or does not correspond to any value of enum <typeparamref name="T"/>.</exception>
	public static T EnumFromString<T>(string valueString)
		where T : struct, Enum
	{
		// Null or empty input gives the zero value instead of throwing; an unknown string throws
		// KeyNotFoundException.
		return EnumValuesHolder<T>.GetValueByString(valueString);
	}

	/// <summary>
	/// Converts an enum with a <see cref="DataContract"/> back to the enum value for the string representation.
	/// </summary>
	/// <typeparam name="T">Type of some enum.</typeparam>
	/// <param name="valueString">The string value that should be converted to the enum value, if conversion was successful.</param>
	/// <param name="value">Gets the <typeparamref name="T"/> enum if successful, otherwise the default value for type <typeparamref name="T"/> is assigned.</param>
	/// <returns>True if the conversion succeeded; false otherwise.</returns>
	public static bool TryEnumFromString<T>(string valueString, out T value)
		where T : struct, Enum
	{
		// Null or empty input returns true with the zero value.
		return EnumValuesHolder<T>.TryGetValueByString(valueString, out value);
	}

	/// <summary>
	/// Serializes an item to a byte array.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static byte[] ToByteArray<T>(T itemToSerialize)
	{
		return ToByteArray(itemToSerialize, null);
	}

	/// <summary>
	/// Serializes an item to a byte array.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static byte[] ToByteArray<T>(T itemToSerialize, IEnumerable<Type> knownTypes)
	{
		return ToByteArray(itemToSerialize, typeof(T), knownTypes);
	}

	/// <summary>
	/// Serializes an item to a byte array.
	/// </summary>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <param name="serializer">Serializer to use.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	public static byte[] ToByteArray(object itemToSerialize, DataContractSerializer serializer)
	{
		Param.RequireNotNull(serializer, "serializer");

		if (itemToSerialize == null)
		{
			// Can't serialize null.
			return null;
		}

		using (MemoryStream stream = new MemoryStream())
		{
			// Written with default binary writer arguments, which differ from the explicit nulls
			// used in the comparison helpers.
			using (XmlDictionaryWriter dictionaryWriter = XmlDictionaryWriter.CreateBinaryWriter(stream))
			{
				serializer.WriteObject(dictionaryWriter, itemToSerialize);
			}

			// ToArray copies just the written bytes, not the whole backing buffer.
			return stream.ToArray();
		}
	}

	/// <summary>
	/// Deserializes an item from a byte array.
	/// </summary>
	/// <typeparam name="T">Type of object to deserialize.</typeparam>
	/// <param name="serializedData">Serialized data to deserialize.</param>
	/// <returns>Returns the deserialized item.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T FromByteArray<T>(byte[] serializedData)
	{
		return FromByteArray<T>(serializedData, null);
	}

	/// <summary>
	/// Deserializes an item from a byte array.
	/// </summary>
	/// <typeparam name="T">Type of object to deserialize.</typeparam>
	/// <param name="serializedData">Serialized data to deserialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns the deserialized item.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T FromByteArray<T>(byte[] serializedData, IEnumerable<Type> knownTypes)
	{
		if (serializedData == null)
		{
			// Can't deserialize null.
			return default(T);
		}

		return (T)FromByteArray(serializedData, typeof(T), knownTypes);
	}

	/// <summary>
	/// Deserializes an item from a byte array.
	/// </summary>
	/// <param name="serializedData">Serialized data to deserialize.</param>
	/// <param name="serializer">Serializer to use.</param>
	/// <returns>Returns the deserialized item.</returns>
	public static object FromByteArray(byte[] serializedData, DataContractSerializer serializer)
	{
		Param.RequireNotNull(serializer, "serializer");

		// A null serializedData reaches the binary reader unchecked here; only the generic
		// overloads return the default for null.
		using (XmlDictionaryReader reader = XmlDictionaryReader.CreateBinaryReader(serializedData, XmlDictionaryReaderQuotas.Max))
		{
			return serializer.ReadObject(reader);
		}
	}

	/// <summary>
	/// Serializes an item to a string.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static string ToString<T>(T itemToSerialize)
	{
		return ToString(itemToSerialize, null);
	}

	/// <summary>
	/// Serializes an item to a string.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static string ToString<T>(T itemToSerialize, IEnumerable<Type> knownTypes)
	{
		return ToString(itemToSerialize, typeof(T), knownTypes);
	}

	/// <summary>
	/// Serializes an item to a formatted string that is human readable, not as concise.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static string ToFormattedString<T>(T itemToSerialize)
	{
		return ToFormattedString(itemToSerialize, null);
	}

	/// <summary>
	/// Serializes an item to a formatted string that is human readable, not as concise.
	/// </summary>
	/// <typeparam name="T">Type of object to serialize.</typeparam>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static string ToFormattedString<T>(T itemToSerialize, IEnumerable<Type> knownTypes)
	{
		return ToFormattedString(itemToSerialize, typeof(T), knownTypes);
	}

	/// <summary>
	/// Serializes an item to a string.
	/// </summary>
	/// <param name="itemToSerialize">Item to serialize.</param>
	/// <param name="type">Type of the item to serialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation for interfaces in the type hierarchy.</param>
	/// <param name="xmlWriterSettings">XML writer settings to format the output.</param>
	/// <returns>Returns the serialized data.  Returns null if the item passed in is null.</returns>
	public static string ToString(object itemToSerialize, Type type, IEnumerable<Type> knownTypes, XmlWriterSettings xmlWriterSettings)
	{
		if (itemToSerialize == null)
		{
			// Nothing to serialize.
			return null;
		}

		DataContractSerializer serializer = CreateSerializer(type, knownTypes);

		StringBuilder sb = new StringBuilder();
		// A null xmlWriterSettings leaves formatting to the XmlWriter defaults.
		using (XmlWriter writer = XmlWriter.Create(sb, xmlWriterSettings))
		{
			serializer.WriteObject(writer, itemToSerialize);
		}

		// The writer is disposed before this line, so all output has been flushed into the
		// builder.
		return sb.ToString();
	}

	/// <summary>
	/// Deserializes an item from a string.
	/// </summary>
	/// <typeparam name="T">Type of object to deserialize.</typeparam>
	/// <param name="serializedString">Serialized data to deserialize.</param>
	/// <returns>Returns the deserialized item.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T FromString<T>(string serializedString)
	{
		return FromString<T>(serializedString, null);
	}

	/// <summary>
	/// Deserializes an item from a string.
	/// </summary>
	/// <typeparam name="T">Type of object to deserialize.</typeparam>
	/// <param name="serializedString">Serialized data to deserialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation instead of the interface type.</param>
	/// <returns>Returns the deserialized item.</returns>
	/// <remarks>
	/// <para>
	/// Throws exceptions from the DataContractSerializer. To get around issues with 'Type 'X' with data
	/// contract name 'X:http://schemas.datacontract.org/2004/07/' is not expected', pass in the known types
	/// into the optional knownTypes parameter.  This is a list of types that may be passed as the implementation
	/// instead of the interface type. For example, you may have IFoo used in the data contract, but you
	/// actually pass in a Foo object for the property of type IFoo.  Foo is a known implementation
	/// of the IFoo interface so you would put 'typeof(Foo)' in the list of known Types for the serializer.
	/// </para>
	/// </remarks>
	public static T FromString<T>(string serializedString, IEnumerable<Type> knownTypes)
	{
		if (serializedString == null)
		{
			// Can't deserialize null.
			return default(T);
		}

		return (T)FromString(serializedString, typeof(T), knownTypes);
	}

	/// <summary>
	/// Deserializes an item from a string.
	/// </summary>
	/// <param name="serializedString">Serialized data to deserialize.</param>
	/// <param name="type">Type of the item to deserialize.</param>
	/// <param name="knownTypes">A list of types that may be passed as the implementation for interfaces in the type hierarchy.</param>
	/// <returns>Returns the deserialized item.</returns>
	public static object FromString(string serializedString, Type type, IEnumerable<Type> knownTypes)
	{
		if (serializedString == null)
		{
			// Can't deserialize null, so get a default value.
			return Default(type);
		}

		DataContractSerializer serializer = CreateSerializer(type, knownTypes);

		using (StringReader sr = new StringReader(serializedString))
		{
			using (XmlReader reader = XmlReader.Create(sr))
			{
				return serializer.ReadObject(reader);
			}
		}
	}

	/// <summary>
	/// Ensures that a type has a <see cref="DataContractAttribute"/> or is a primitive/known type that can be serialized.
	/// </summary>
	/// <typeparam name="T">Type to check for a <see cref="DataContractAttribute"/>.</typeparam>
	public static void CheckHasDataContractAttributeOrIsPrimitive<T>()
	{
		CheckHasDataContractAttributeOrIsPrimitive(typeof(T));
	}

	/// <summary>
	/// Ensures that a type has a <see cref="DataContractAttribute"/>.
	/// </summary>
	/// <typeparam name="T">Type to check for a <see cref="DataContractAttribute"/>.</typeparam>
	public static void CheckHasDataContractAttribute<T>()
	{
		CheckHasDataContractAttribute(typeof(T));
	}

	/// <summary>
	/// Determines if a type in has a <see cref="DataContractAttribute"/>.
	/// </summary>
	/// <typeparam name="T">Type to determine if there is a <see cref="DataContractAttribute"/>.</typeparam>
	/// <returns>True if there is a data contract attribute; false otherwise.</returns>
	public static bool HasDataContractAttribute<T>()
	{
		return HasDataContractAttribute(typeof(T));
	}

	public static DataContractSerializer CreateSerializer(Type type)
	{
		return CreateSerializer(type, null);
	}

	/// <summary>
	/// The serializer every method here uses; DateOnly and TimeOnly values go through their surrogates.
	/// </summary>
	public static DataContractSerializer CreateSerializer(Type type, IEnumerable<Type> knownTypes)
	{
		Param.RequireNotNull(type, "type");

		DataContractSerializer serializer = new DataContractSerializer(type, knownTypes);
		serializer.SetSerializationSurrogateProvider(DateOnlyAndTimeOnlySerializationSurrogateProvider.Instance);
		return serializer;
	}

	public static byte[] ToByteArray(object itemToSerialize, Type type, IEnumerable<Type> knownTypes)
	{
		if (itemToSerialize == null)
		{
			// Can't serialize null.
			return null;
		}

		return ToByteArray(itemToSerialize, CreateSerializer(type, knownTypes));
	}

	public static object FromByteArray(byte[] serializedData, Type type, IEnumerable<Type> knownTypes)
	{
		if (serializedData == null)
		{
			// Can't deserialize null, so get a default value.
			return Default(type);
		}

		return FromByteArray(serializedData, CreateSerializer(type, knownTypes));
	}

	public static string ToString(object itemToSerialize, Type type, IEnumerable<Type> knownTypes)
	{
		return ToString(itemToSerialize, type, knownTypes, null);
	}

	public static string ToFormattedString(object itemToSerialize, Type type, IEnumerable<Type> knownTypes)
	{
		return ToString(itemToSerialize, type, knownTypes, new XmlWriterSettings { Indent = true });
	}

	public static void CheckHasDataContractAttributeOrIsPrimitive(Type type)
	{
		Param.RequireNotNull(type, "type");

		if (!HasDataContractAttribute(type) && !IsPrimitive(type))
		{
			throw new InvalidOperationException($"Type {type.FullName} must have a [DataContract] attribute or be a primitive type.");
		}
	}

	public static void CheckHasDataContractAttribute(Type type)
	{
		Param.RequireNotNull(type, "type");

		if (!HasDataContractAttribute(type))
		{
			throw new InvalidOperationException($"Type {type.FullName} must have a [DataContract] attribute.");
		}
	}

	public static bool HasDataContractAttribute(Type type)
	{
		Param.RequireNotNull(type, "type");

		return type.IsDefined(typeof(DataContractAttribute), false);
	}

	#endregion Public Member Functions

	#region Private Member Functions

	/// <summary>
	/// Primitives, string, enums and the other framework value types that DataContractSerializer
	/// writes without a contract.
	/// </summary>
	private static bool IsPrimitive(Type type)
	{
		type = Nullable.GetUnderlyingType(type) ?? type;
		return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
			type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) ||
			type == typeof(Guid) || type == typeof(Uri) || type == typeof(DateOnly) || type == typeof(TimeOnly) ||
			type == typeof(byte[]);
	}

	private static object Default(Type type)
	{
		return (type != null) && type.IsValueType ? Activator.CreateInstance(type) : null;
	}

	private static bool ArraysAreEqual(byte[] array1, byte[] array2, int length)
	{
		return array1.AsSpan(0, length).SequenceEqual(array2.AsSpan(0, length));
	}

	#endregion Private Member Functions

	/// <summary>
	/// The static fields are built once per enum type on first use and shared after that.
	/// </summary>
	private static class EnumValuesHolder<T>
		where T : struct, Enum
	{
		#region Private Member Variables

		/// <summary>
		/// This one must be set first, since the reverse map below is built from it in field order.
		/// </summary>
		private static readonly Dictionary<T, string> stringByEnumValue = GetStringsByEnumValues();
		/// <summary>
		/// ToDictionary throws if two members map to the same string, so duplicate stored names
		/// fail on first use.
		/// </summary>
		private static readonly Dictionary<string, T> enumValueByString = stringByEnumValue.ToDictionary(kvp => kvp.Value, kvp => kvp.Key);

		#endregion Private Member Variables
		#region Public Member Functions
		public static string GetStringByValue(T value)
		{
			// The zero value is checked first, since it may be left out of the map and then gives
			// null; any other value with no entry throws KeyNotFoundException.
			return !EqualityComparer<T>.Default.Equals(value, default(T)) ? stringByEnumValue[value] : stringByEnumValue.GetValueOrDefault(value);
		}
		public static bool TryGetValueByString(string valueString, out T value)
		{
			if (String.IsNullOrEmpty(valueString))
			{
				value = default(T);
				return true;
			}

			return enumValueByString.TryGetValue(valueString, out value);
		}

		public static T GetValueByString(string valueString)
		{
			return !string.IsNullOrEmpty(valueString) ? enumValueByString[valueString] : default(T);
		}

		private static Dictionary<T, string> GetStringsByEnumValues()
		{
			return EnumUtility.GetValues<T>().
				Select(value =>
				{
					EnumMemberAttribute attr = EnumUtility.GetEnumMemberAttribute(value);
					// An explicit EnumMember value wins; otherwise the member name is used, e.g.
					// Red gives "Red".
					string name = (attr != null) && attr.IsValueSetExplicitly ? attr.Value : value.ToString();
					if (string.IsNullOrEmpty(name))
                    {
						// An empty name is allowed only on the zero value, which is left out of
						// the map and stands for null or empty text.
						if (Equals(default(T), value))
                        {
							return null;
                        }

						throw new InvalidOperationException("Null/empty [EnumMember] only supported for zero value");
					}

					return new
					{
						Value = value,
						Name = name
					};
				}).
				Where(i => i != null).
				ToDictionary(i => i.Value, i => i.Name);
		}
		#endregion
	}
}
