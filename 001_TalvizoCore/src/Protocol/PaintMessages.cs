/*
 * Defines client and server messages for tile text, respawning, display slots and paint updates.
 * Each record's WriteBody emits its fields in a fixed order through PacketWriter, and its static
 * Read consumes them in that same order from a PacketReader, so the two must be changed together.
 * After parsing, server messages are checked and throw ProtocolException on bad input: text must
 * come back unchanged from ChatText.Clean, layers must be defined TileLayer values, and paint ids
 * must pass ChunkCodec.IsValidId.
 */
using System.Buffers.Binary;
using Talvizo.Core.Items;
using Talvizo.Core.World;

namespace Talvizo.Core.Protocol;

public sealed record TileText(ushort X, ushort Y, string Text) : IServerMessage
{
    public MessageType Type => MessageType.TileText;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(Text, 120);

    internal static TileText Read(ref PacketReader r)
    {
        ushort x = r.ReadU16();
        ushort y = r.ReadU16();
        string text = r.ReadString(120);
        // Empty text skips the cleanliness check and is accepted as is.
        if (text.Length > 0 && ChatText.Clean(text) != text) throw new ProtocolException("Tile text must be clean plain text.");
        return new TileText(x, y, text);
    }
}

public sealed record RespawnRequest : IClientMessage
{
    public MessageType Type => MessageType.RespawnRequest;
    /// <summary>
    /// The message has no body; its type alone carries the request.
    /// </summary>
    public void WriteBody(PacketWriter w) { }
    internal static RespawnRequest Read(ref PacketReader r) => new();
}

public sealed record DisplayPut(ushort X, ushort Y, byte Slot) : IClientMessage
{
    public MessageType Type => MessageType.DisplayPut;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U8(Slot);
    internal static DisplayPut Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16(), r.ReadU8());
}

public sealed record DisplayTake(ushort X, ushort Y) : IClientMessage
{
    public MessageType Type => MessageType.DisplayTake;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y);
    internal static DisplayTake Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU16());
}

public sealed record PaintShown(ushort X, ushort Y, TileLayer Layer, string PaintId) : IServerMessage
{
    public MessageType Type => MessageType.PaintShown;

    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).U8((byte)Layer).String(PaintId, 48);

    internal static PaintShown Read(ref PacketReader r)
    {
        ushort x = r.ReadU16();
        ushort y = r.ReadU16();
        TileLayer layer = (TileLayer)r.ReadU8();
        string paintId = r.ReadString(48);
        if (!Enum.IsDefined(layer)) throw new ProtocolException("Invalid paint layer.");
        // An empty paint id is accepted here without the id check, whereas a batch entry must
        // always pass IsValidId.
        if (paintId.Length > 0 && !ChunkCodec.IsValidId(paintId)) throw new ProtocolException("Invalid paint item.");
        return new PaintShown(x, y, layer, paintId);
    }
}

public readonly record struct WirePaint(ushort X, ushort Y, TileLayer Layer, string PaintId);

public sealed record PaintBatch(IReadOnlyList<WirePaint> Paints) : IServerMessage
{
    public const int MaxPaints = 256;

    public MessageType Type => MessageType.PaintBatch;

    public void WriteBody(PacketWriter w)
    {
        // The count is capped at MaxPaints, so a list of 300 paints writes 256 and sends only the
        // first 256 entries.
        w.U16((ushort)Math.Min(MaxPaints, Paints.Count));
        foreach (WirePaint paint in Paints.Take(MaxPaints)) w.U16(paint.X).U16(paint.Y).U8((byte)paint.Layer).String(paint.PaintId, 48);
    }

    internal static PaintBatch Read(ref PacketReader r)
    {
        int count = r.ReadU16();
        // Counts over 256 are rejected before the list is allocated, which bounds its capacity.
        if (count > MaxPaints) throw new ProtocolException($"Too many paints ({count}).");
        List<WirePaint> paints = new(count);
        for (int i = 0; i < count; i++)
        {
            ushort x = r.ReadU16();
            ushort y = r.ReadU16();
            TileLayer layer = (TileLayer)r.ReadU8();
            string paintId = r.ReadString(48);
            if (!Enum.IsDefined(layer) || !ChunkCodec.IsValidId(paintId)) throw new ProtocolException("Invalid paint in a batch.");
            paints.Add(new WirePaint(x, y, layer, paintId));
        }
        return new PaintBatch(paints);
    }

    /// <summary>
    /// Compares the lists element by element rather than by reference, so two batches with the same
    /// paints in the same order are equal.
    /// </summary>
    public bool Equals(PaintBatch? o) => o is not null && Paints.SequenceEqual(o.Paints);

    /// <summary>
    /// Only the count is hashed, which stays consistent with Equals because equal sequences have
    /// equal lengths.
    /// </summary>
    public override int GetHashCode() => Paints.Count;
}
