/*
 * Builds a little-endian binary packet by appending fixed-size numbers, raw bytes, enum bytes and
 * length-prefixed UTF-8 strings into one growable buffer. Each write method asks Grow for a span
 * of exactly its size, fills it and returns the writer, so calls chain. ToArray copies out only
 * the bytes written so far.
 */
using System.Buffers.Binary;
using System.Text;

namespace Talvizo.Core.Protocol;

/// <summary>
/// Little-endian writer. Enums go over the wire as an <c>unsigned byte</c> of their value,
/// so a numeric value must stay stable — only ever append entries.
/// </summary>
public sealed class PacketWriter
{
    private byte[] _buffer = new byte[64];
    private int _length;

    public int Length => _length;

    /// <summary>
    /// No byte-order mark, and invalid text such as a lone surrogate throws instead of being
    /// silently replaced.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, throwOnInvalidBytes: true);

    private Span<byte> Grow(int count)
    {
        if (_length + count > _buffer.Length)
        {
            // Capacity doubles, or jumps straight to the needed size when one write needs more
            // than double: a 64-byte buffer holding 60 bytes and given a 100-byte write resizes to
            // max(128, 160) = 160.
            Array.Resize(ref _buffer, Math.Max(_buffer.Length * 2, _length + count));
        }
        var span = _buffer.AsSpan(_length, count);
        // The length advances before the caller fills the span, so every caller must write the
        // whole span at once.
        _length += count;
        return span;
    }

    public PacketWriter U8(byte v) { Grow(1)[0] = v; return this; }
    public PacketWriter U16(ushort v) { BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), v); return this; }
    public PacketWriter U32(uint v) { BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), v); return this; }
    public PacketWriter I64(long v) { BinaryPrimitives.WriteInt64LittleEndian(Grow(8), v); return this; }
    public PacketWriter U64(ulong v) { BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), v); return this; }
    public PacketWriter F32(float v) { BinaryPrimitives.WriteSingleLittleEndian(Grow(4), v); return this; }
    public PacketWriter Bool(bool v) => U8(v ? (byte)1 : (byte)0);
    public PacketWriter Guid(Guid v) { v.TryWriteBytes(Grow(16)); return this; }

    public PacketWriter Bytes(ReadOnlySpan<byte> v) { v.CopyTo(Grow(v.Length)); return this; }

    /// <summary>
    /// Convert.ToByte throws an OverflowException for an enum value below 0 or above 255.
    /// </summary>
    public PacketWriter Enum<TEnum>(TEnum v) where TEnum : struct, Enum => U8(Convert.ToByte(v));

    public PacketWriter String(string value, int maxChars)
    {
        // maxChars counts UTF-16 chars, not bytes; the byte length is checked separately below.
        if (value.Length > maxChars)
        {
            throw new ArgumentException($"String exceeds {maxChars} characters.", nameof(value));
        }
        var byteCount = Utf8.GetByteCount(value);
        if (byteCount > ushort.MaxValue)
        {
            throw new ArgumentException("String too long to encode.", nameof(value));
        }
        // The prefix holds the UTF-8 byte count, not the char count, so a reader knows exactly how
        // many bytes to take.
        U16((ushort)byteCount);
        Utf8.GetBytes(value, Grow(byteCount));
        return this;
    }

    public byte[] ToArray() => _buffer.AsSpan(0, _length).ToArray();
}
