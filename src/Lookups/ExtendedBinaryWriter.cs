using System;
using System.IO;
using System.Text;

namespace Elvatra.Common.Lookups;

/// <summary>
/// A BinaryWriter that also writes DateTime, Guid, nullable values, null strings and arrays. The
/// item serializers find its methods by name: Write(X), WriteNullable(X?) and Write{Element}Array.
/// Int and long keep BinaryWriter's fixed widths, and nothing is buffered.
/// </summary>
public class ExtendedBinaryWriter : BinaryWriter
{
    public ExtendedBinaryWriter(Stream output)
        : base(output)
    {
    }

    public ExtendedBinaryWriter(Stream output, Encoding encoding, bool leaveOpen)
        : base(output, encoding, leaveOpen)
    {
    }

    /// <summary>
    /// A flag, then the string, so a null string reads back as null.
    /// </summary>
    public new void Write(string value)
    {
        base.Write(value != null);
        if (value != null)
            base.Write(value);
    }

    /// <summary>
    /// Ticks and kind, as DateTime.ToBinary gives them.
    /// </summary>
    public void Write(DateTime value) => base.Write(value.ToBinary());

    /// <summary>
    /// Exactly 16 bytes.
    /// </summary>
    public void Write(Guid value)
    {
        Span<byte> bytes = stackalloc byte[16];
        value.TryWriteBytes(bytes);
        base.Write(bytes);
    }

    public void WriteNullable(bool? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(byte? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(short? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(int? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(long? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(float? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(double? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(decimal? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(char? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(sbyte? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(ushort? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(uint? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(ulong? value) { if (WriteHasValue(value.HasValue)) base.Write(value.GetValueOrDefault()); }

    public void WriteNullable(DateTime? value) { if (WriteHasValue(value.HasValue)) Write(value.GetValueOrDefault()); }

    public void WriteNullable(Guid? value) { if (WriteHasValue(value.HasValue)) Write(value.GetValueOrDefault()); }

    /// <summary>
    /// The length, -1 for null, then the bytes.
    /// </summary>
    public void WriteByteArray(byte[] value)
    {
        base.Write(value?.Length ?? -1);
        if (value != null)
            base.Write(value);
    }

    public void WriteInt32Array(int[] value)
    {
        base.Write(value?.Length ?? -1);
        if (value != null)
        {
            foreach (int item in value)
                base.Write(item);
        }
    }

    private bool WriteHasValue(bool hasValue)
    {
        base.Write(hasValue);
        return hasValue;
    }
}
