/*
 * Reads values that carry their own markers. Strings and nullable values start with a bool saying
 * whether a value follows, and arrays start with an Int32 length where a negative number gives
 * null. A DateTime is an Int64 turned back by DateTime.FromBinary, which keeps its Kind, and a
 * Guid is 16 raw bytes. Every method moves the stream forward by exactly what it reads, so calls
 * must come in the order the values were written.
 */
using System;
using System.IO;
using System.Text;

namespace Elvatra.Common.Lookups;

/// <summary>
/// Reads what ExtendedBinaryWriter writes. The item serializers find its methods by name:
/// Read{Type}, ReadNullable{Type} and Read{Element}Array.
/// </summary>
public class ExtendedBinaryReader : BinaryReader
{
    public ExtendedBinaryReader(Stream input)
        : base(input)
    {
    }

    /// <summary>
    /// With leaveOpen true, the stream stays open after the reader is disposed.
    /// </summary>
    public ExtendedBinaryReader(Stream input, Encoding encoding, bool leaveOpen)
        : base(input, encoding, leaveOpen)
    {
    }

    /// <summary>
    /// Because of this override every string carries the flag, and a false flag reads nothing more
    /// and yields null.
    /// </summary>
    public override string ReadString() => ReadBoolean() ? base.ReadString() : null;

    public DateTime ReadDateTime() => DateTime.FromBinary(ReadInt64());

    public Guid ReadGuid()
    {
        // At the stream's end ReadBytes returns fewer bytes instead of throwing, so the length
        // check turns a short read into EndOfStreamException.
        byte[] bytes = ReadBytes(16);
        if (bytes.Length != 16)
            throw new EndOfStreamException();
        return new Guid(bytes);
    }

    /// <summary>
    /// The presence flag comes first, so a present value takes two bytes and null takes one.
    /// </summary>
    public bool? ReadNullableBoolean() => ReadBoolean() ? ReadBoolean() : null;

    public byte? ReadNullableByte() => ReadBoolean() ? ReadByte() : null;

    public short? ReadNullableInt16() => ReadBoolean() ? ReadInt16() : null;

    public int? ReadNullableInt32() => ReadBoolean() ? ReadInt32() : null;

    public long? ReadNullableInt64() => ReadBoolean() ? ReadInt64() : null;

    public float? ReadNullableSingle() => ReadBoolean() ? ReadSingle() : null;

    public double? ReadNullableDouble() => ReadBoolean() ? ReadDouble() : null;

    public decimal? ReadNullableDecimal() => ReadBoolean() ? ReadDecimal() : null;

    public char? ReadNullableChar() => ReadBoolean() ? ReadChar() : null;

    public sbyte? ReadNullableSByte() => ReadBoolean() ? ReadSByte() : null;

    public ushort? ReadNullableUInt16() => ReadBoolean() ? ReadUInt16() : null;

    public uint? ReadNullableUInt32() => ReadBoolean() ? ReadUInt32() : null;

    public ulong? ReadNullableUInt64() => ReadBoolean() ? ReadUInt64() : null;

    public DateTime? ReadNullableDateTime() => ReadBoolean() ? ReadDateTime() : null;

    public Guid? ReadNullableGuid() => ReadBoolean() ? ReadGuid() : null;

    public byte[] ReadByteArray()
    {
        int length = ReadInt32();
        // A length of 0 gives an empty array, not null.
        if (length < 0)
            return null;
        byte[] bytes = ReadBytes(length);
        if (bytes.Length != length)
            throw new EndOfStreamException();
        return bytes;
    }

    public int[] ReadInt32Array()
    {
        int length = ReadInt32();
        if (length < 0)
            return null;
        var items = new int[length];
        // ReadInt32 throws EndOfStreamException itself if the data ends early.
        for (int i = 0; i < length; i++)
            items[i] = ReadInt32();
        return items;
    }
}
