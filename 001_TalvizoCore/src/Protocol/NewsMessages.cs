/*
 * Defines protocol messages that write their fields in a fixed order with PacketWriter and rebuild
 * them in the same order from a PacketReader. Most Read methods also check the decoded values and
 * throw ProtocolException on bad counts, ids, weights or offsets. The two list-carrying records
 * override Equals and GetHashCode so that they compare by list contents.
 */
namespace Talvizo.Core.Protocol;

using Talvizo.Core.Items;

using Talvizo.Core.World;

// A daily set of news entries. Empty lists are valid.
public sealed record NewsShown(IReadOnlyList<NewsEntry> Entries) : IServerMessage
{
    public const int MaxVersionChars = 11;
    public const int DateChars = 10;

    public MessageType Type => MessageType.NewsShown;

    public void WriteBody(PacketWriter w)
    {
        w.U8((byte)Entries.Count);
        // Each entry is written as version, date, title, a one-byte item count and then the items;
        // Read consumes them in exactly this order.
        foreach (NewsEntry entry in Entries)
        {
            w.String(entry.Version, MaxVersionChars)
                .String(entry.Date, DateChars)
                .String(entry.Title, 200)
                .U8((byte)entry.Items.Count);
            foreach (string item in entry.Items) w.String(item, 200);
        }
    }

    internal static NewsShown Read(ref PacketReader r)
    {
        // Only 0 to 3 entries are accepted, and the count is checked before the list is allocated.
        int count = r.ReadU8(); if (count > 3) throw new ProtocolException($"Too many news entries ({count}).");
        List<NewsEntry> entries = new(count);
        for (int e = 0; e < count; e++)
        {
            string version = r.ReadString(MaxVersionChars);
            string date = r.ReadString(DateChars);
            string title = r.ReadString(200);
            // Each entry must carry between 1 and 20 items, so a count of 0 or 21 is rejected.
            int items = r.ReadU8(); if (items is 0 or > 20) throw new ProtocolException($"Invalid news item count ({items}).");
            List<string> values = new(items);
            for (int i = 0; i < items; i++) values.Add(r.ReadString(200));
            // The entry is checked only after all of its fields are read. Version and date formats
            // are judged by NewsFeed, and an empty title or an empty item fails.
            if (!Talvizo.Core.Items.NewsFeed.IsVersion(version) || !Talvizo.Core.Items.NewsFeed.IsDate(date) ||
                title.Length == 0 || values.Any(v => v.Length == 0))
                throw new ProtocolException("Invalid news entry.");
            entries.Add(new NewsEntry(version, date, title, values));
        }
        return new NewsShown(entries);
    }

    /// <summary>
    /// Entries are compared field by field and items by sequence, because default record equality
    /// would compare the list references.
    /// </summary>
    public bool Equals(NewsShown? o) => o is not null && Entries.Count == o.Entries.Count &&
        Entries.Zip(o.Entries).All(p => p.First.Version == p.Second.Version && p.First.Date == p.Second.Date &&
            p.First.Title == p.Second.Title && p.First.Items.SequenceEqual(p.Second.Items));

    /// <summary>
    /// Hashing by count alone agrees with Equals, since equal messages always have equal counts.
    /// </summary>
    public override int GetHashCode() => Entries.Count;
}


// One species with its catch weight in hundredths of a percent.
public readonly record struct FishTop(string ItemId, uint Hundredths);

public sealed record FishTopWeights(IReadOnlyList<FishTop> Fish) : IServerMessage, IMessage
{
    public const int MaxKinds = 255;
    public const uint MaxHundredths = 1000000u;

    public MessageType Type => MessageType.FishTopWeights;
    public void WriteBody(PacketWriter w)
    {
        w.U8((byte)Fish.Count);
        foreach (var fish in Fish) w.String(fish.ItemId, 48).U32(fish.Hundredths);
    }
    internal static FishTopWeights Read(ref PacketReader r)
    {
        // Any count from 0 to 255 is accepted, and 0 yields an empty list.
        int count = r.ReadU8();
        List<FishTop> fish = new(count);
        for (int i = 0; i < count; i++)
        {
            FishTop value = new(r.ReadString(48), r.ReadU32());
            // The id must pass ChunkCodec.IsValidId, and Hundredths must lie between 1 and
            // MaxHundredths, so a value of 0 or 1000001 throws.
            if (!ChunkCodec.IsValidId(value.ItemId) || value.Hundredths is 0 or > MaxHundredths)
                throw new ProtocolException("Invalid fish top weight.");
            fish.Add(value);
        }
        return new FishTopWeights(fish);
    }

    /// <summary>
    /// SequenceEqual compares each FishTop by value, because record structs have member-wise
    /// equality.
    /// </summary>
    public bool Equals(FishTopWeights? o) => o is not null && Fish.SequenceEqual(o.Fish);

    public override int GetHashCode() => Fish.Count;
}

public sealed record DisplayShown(ushort X, ushort Y, string ItemId, uint Weight = 0) : IServerMessage
{
    public MessageType Type => MessageType.DisplayShown;
    public void WriteBody(PacketWriter w) => w.U16(X).U16(Y).String(ItemId, 48).U32(Weight);
    internal static DisplayShown Read(ref PacketReader r)
    {
        ushort x = r.ReadU16(), y = r.ReadU16();
        string item = r.ReadString(48);
        uint weight = r.ReadU32();
        // An empty ItemId means nothing is displayed and skips the id check; a non-empty id must
        // pass it.
        if (item.Length > 0 && !ChunkCodec.IsValidId(item)) throw new ProtocolException("Invalid display item.");
        // An empty display must have weight 0, so ("", 5) is rejected, and no weight may exceed
        // ItemStack.MaxWeight.
        if (weight > ItemStack.MaxWeight || (item.Length == 0 && weight != 0)) throw new ProtocolException("Invalid display weight.");
        return new DisplayShown(x, y, item, weight);
    }
}

// Server to client: a level and how far through it the player is, measured against the
// level's own XP range.
public sealed record YourLevel(ushort Level, uint Xp, uint LevelStartXp, uint NextLevelXp) : IServerMessage
{
    public MessageType Type => MessageType.YourLevel;
    public void WriteBody(PacketWriter w) => w.U16(Level).U32(Xp).U32(LevelStartXp).U32(NextLevelXp);
    /// <summary>
    /// The four values are taken as read, with no range or ordering checks.
    /// </summary>
    internal static YourLevel Read(ref PacketReader r) => new(r.ReadU16(), r.ReadU32(), r.ReadU32(), r.ReadU32());
}

// Client to server, to fetch one player's profile sheet by name.
public sealed record ProfileRequest(string Name) : IClientMessage
{
    public MessageType Type => MessageType.ProfileRequest;
    public void WriteBody(PacketWriter w) => w.String(Name, 20);
    /// <summary>
    /// The 20-character limit matches the one used in WriteBody.
    /// </summary>
    internal static ProfileRequest Read(ref PacketReader r) => new(r.ReadString(20));
}

public sealed record RevealBurst(ushort TileX, ushort TileY, byte OffsetX, byte OffsetY) : IServerMessage
{
    public MessageType Type => MessageType.RevealBurst;
    public void WriteBody(PacketWriter w) => w.U16(TileX).U16(TileY).U8(OffsetX).U8(OffsetY);
    internal static RevealBurst Read(ref PacketReader r)
    {
        var value = new RevealBurst(r.ReadU16(), r.ReadU16(), r.ReadU8(), r.ReadU8());
        // Each offset must be between 0 and 31, so an OffsetX of 32 throws.
        if (value.OffsetX >= 32 || value.OffsetY >= 32) throw new ProtocolException("Invalid reveal offset.");
        return value;
    }
}
