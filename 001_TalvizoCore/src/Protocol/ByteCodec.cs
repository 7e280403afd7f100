using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Talvizo.Core.Protocol;

#if false // Out of the build: a copy of PacketWriter; the one built is PacketWriter.cs.
/// <summary>
/// Writes a message body into a growable buffer. Little-endian throughout; every
/// field occupies a fixed position except length-prefixed ones.
/// </summary>
public sealed class PacketWriter
{
    private readonly ArrayBufferWriter<byte> _buf = new();

    public PacketWriter U8(byte value)
    {
        _buf.Write([value]);
        return this;
    }

    public PacketWriter U16(ushort value)
    {
        BinaryPrimitives.WriteUInt16LittleEndian(_buf.GetSpan(2), value);
        _buf.Advance(2);
        return this;
    }

    public PacketWriter U32(uint value)
    {
        BinaryPrimitives.WriteUInt32LittleEndian(_buf.GetSpan(4), value);
        _buf.Advance(4);
        return this;
    }

    public PacketWriter I64(long value)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_buf.GetSpan(8), value);
        _buf.Advance(8);
        return this;
    }

    public PacketWriter U64(ulong value)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(_buf.GetSpan(8), value);
        _buf.Advance(8);
        return this;
    }

    public PacketWriter Bytes(ReadOnlySpan<byte> value)
    {
        var span = _buf.GetSpan(value.Length);
        value.CopyTo(span);
        _buf.Advance(value.Length);
        return this;
    }

    public PacketWriter F32(float value)
    {
        if (!float.IsFinite(value))
            throw new ProtocolException("Refusing to write a non-finite float.");
        BinaryPrimitives.WriteSingleLittleEndian(_buf.GetSpan(4), value);
        _buf.Advance(4);
        return this;
    }

    /// <summary>A length-prefixed UTF-8 string, at most 255 bytes.</summary>
    public PacketWriter String(string value)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // The limit is in bytes, not characters: a 200-character string of 2-byte characters (400
        // bytes) is refused.
        if (bytes.Length > byte.MaxValue)
            throw new ProtocolException($"String of {bytes.Length} bytes does not fit a u8 length prefix.");

        U8((byte)bytes.Length);
        Bytes(bytes);
        return this;
    }

    public PacketWriter Guid(Guid value)
    {
        // TryWriteBytes fills all 16 bytes of the span or returns false; the buffer only advances
        // after a full write.
        if (!value.TryWriteBytes(_buf.GetSpan(16)))
            throw new ProtocolException("Failed to write a Guid.");
        _buf.Advance(16);
        return this;
    }

    public PacketWriter Bool(bool value) => U8(value ? (byte)1 : (byte)0);

    /// <summary>
    /// Length-prefixed UTF-8, capped at <paramref name="maxChars"/> characters and
    /// therefore at most four times that many bytes, which must fit the u16 prefix.
    /// </summary>
    public PacketWriter String(string value, int maxChars)
    {
        var bytes = Encoding.UTF8.GetBytes(value);
        // Both checks run because the byte limit alone would let through up to 4×maxChars one-byte
        // characters. For maxChars 48, 48 characters may take up to 192 bytes.
        if (value.Length > maxChars || bytes.Length > maxChars * 4)
            throw new ProtocolException($"String exceeds {maxChars} characters.");
        // The prefix is a u16, so the encoded length must stay at or below 65,535 bytes for the
        // cast to hold.
        U16((ushort)bytes.Length);
        Bytes(bytes);
        return this;
    }

    public byte[] ToArray() => _buf.WrittenSpan.ToArray();
}
#endif

/// <summary>
/// Reads fields from a message body, throwing instead of reading past the end.
/// </summary>
public ref struct PacketReader
{
    /// <summary>
    /// The second flag makes invalid byte sequences throw instead of being replaced, so bad UTF-8
    /// is rejected rather than silently changed.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly ReadOnlySpan<byte> _data;
    private int _pos;

    public PacketReader(ReadOnlySpan<byte> data)
    {
        _data = data;
        _pos = 0;
    }

    public int Remaining => _data.Length - _pos;

    private ReadOnlySpan<byte> Take(int count)
    {
        // Every read goes through this check, so a truncated frame throws instead of reading past
        // the data or returning partial values.
        if (count < 0 || count > Remaining)
            throw new ProtocolException($"Frame truncated: needed {count} bytes, {Remaining} left.");

        var span = _data.Slice(_pos, count);
        _pos += count;
        return span;
    }

    public byte ReadU8() => Take(1)[0];
    public ushort ReadU16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
    public uint ReadU32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
    public long ReadI64() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
    public ulong ReadU64() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
    public byte[] ReadBytes(int count) => Take(count).ToArray();

    public float ReadF32()
    {
        var value = BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        if (!float.IsFinite(value))
            throw new ProtocolException("Non-finite float.");
        return value;
    }

    /// <summary>
    /// The Guid is built from the same 16-byte layout that TryWriteBytes produces on the writing
    /// side.
    /// </summary>
    public Guid ReadGuid() => new(Take(16));

    public bool ReadBool()
    {
        var value = ReadU8();
        return value switch
        {
            0 => false,
            1 => true,
            _ => throw new ProtocolException($"Invalid bool value {value}."),
        };
    }

    /// <summary>
    /// A u16-prefixed UTF-8 string of at most <paramref name="maxChars"/>
    /// characters, i.e. four times that many bytes on the wire.
    /// </summary>
    public string ReadString(int maxChars)
    {
        var length = ReadU16();
        // The byte length is checked before any bytes are taken, so an oversized prefix fails
        // without decoding. For maxChars 24, up to 96 bytes pass.
        if (length > maxChars * 4)
            throw new ProtocolException($"String of {length} bytes exceeds the {maxChars}-character limit.");

        string value;
        try
        {
            value = StrictUtf8.GetString(Take(length));
        }
        catch (DecoderFallbackException)
        {
            throw new ProtocolException("String is not valid UTF-8.");
        }

        // Characters are counted in UTF-16 units, so a character outside the basic plane counts as
        // two toward the limit.
        if (value.Length > maxChars)
            throw new ProtocolException($"String exceeds {maxChars} characters.");

        return value;
    }

    public TEnum ReadEnum<TEnum>() where TEnum : struct, Enum
    {
        var value = ReadU8();
        // ToObject accepts any byte, so an undefined value has to be caught by the IsDefined check
        // below.
        var parsed = (TEnum)Enum.ToObject(typeof(TEnum), value);
        if (!Enum.IsDefined(parsed))
            throw new ProtocolException($"Unknown {typeof(TEnum).Name} value {value}.");
        return parsed;
    }

    /// <summary>Throws if bytes were left unread at the end of a body.</summary>
    public void EnsureFullyConsumed()
    {
        // Call this after reading a body so that extra bytes after a valid message are rejected.
        if (Remaining != 0)
            throw new ProtocolException($"{Remaining} unexpected trailing bytes.");
    }
}
