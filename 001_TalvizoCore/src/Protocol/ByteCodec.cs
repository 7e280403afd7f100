using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Talvizo.Core.Protocol;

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
