// A plain stand-in for the game server: the real one is not part of this repository. What players see
// of one another and of the world around them: a punch throws the player hit, a busy flag goes to the
// others in the world, locks change tier along the catalog's worth ladder, paint and varnish colour a
// tile, the heaviest catch of each fish is told to everyone, only the chunks near the body are kept
// sent, and a portal takes whoever walks into it to its world.
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public sealed partial class World
{
    /// <summary>The paint on a tile's layer, by the paint item's id.</summary>
    public readonly Dictionary<(TileCoord Tile, TileLayer Layer), string> Paints = new();
}

public sealed partial class Session
{
    public bool Busy;
    /// <summary>The chunks this player has been sent and not told to drop.</summary>
    public readonly HashSet<ChunkCoord> Chunks = new();
}

public partial class ServerBoot
{
    /// <summary>How far a punch reaches between two bodies: the client's 112 px and the server's slack.</summary>
    private const float PunchReach = 112f + ReachSlack;
    /// <summary>The throw a punch gives the player hit: sideways, away from the puncher, and up.</summary>
    private const float PunchKnockX = 260f, PunchKnockUp = 180f;
    /// <summary>The chunks kept sent: those within this many chunks of the body's chunk, either way.</summary>
    private const int ChunksAround = 2;

    /// <summary>The heaviest catch of each fish so far, in hundredths of a pound.</summary>
    private readonly Dictionary<string, int> _fishTops = new();

    /// <summary>The messages of this file; false for any other.</summary>
    private bool Effects(Session s, uint sequence, IClientMessage message)
    {
        if (s.World is not { } world || s.EnterTick != 0) return false;
        switch (message)
        {
            case PunchPlayer p:
                Punch(s, world, p.PlayerId);
                return true;
            case BusyState b:
                s.Busy = b.Busy;
                foreach (var other in InWorld(world).Where(o => o != s)) Send(other, new PlayerBusy(s.PlayerId, b.Busy));
                return true;
            case LockConvert c:
                ConvertLock(s, sequence, c.Slot, c.Up);
                return true;
        }
        return false;
    }

    /// <summary>A punch on a player in reach throws them away from the puncher; the others see the arm swing.</summary>
    private void Punch(Session s, World world, uint playerId)
    {
        if (InWorld(world).FirstOrDefault(p => p.PlayerId == playerId && p != s) is not { } hit) return;
        var (from, to) = (s.Body.State, hit.Body.State);
        float dx = to.X - from.X, dy = to.Y - from.Y;
        if (dx * dx + dy * dy > PunchReach * PunchReach) return;
        hit.Body.State.KnockbackX = dx < 0 ? -PunchKnockX : PunchKnockX;
        hit.Body.State.Vy = -PunchKnockUp;
        hit.Body.State.OnFloor = false;
        var punched = new PlayerPunched(s.PlayerId, (ushort)Math.Max(0, to.X / TileGrid.TilePixels), (ushort)Math.Max(0, to.Y / TileGrid.TilePixels));
        foreach (var other in InWorld(world).Where(o => o != s)) Send(other, punched);
    }

    /// <summary>Up: as many of the item as one of the tier above is worth, from this slot first, become one of
    /// it. Down: one becomes what it is worth.</summary>
    private void ConvertLock(Session s, uint sequence, int slot, bool up)
    {
        var inventory = s.Account.Inventory;
        if (inventory[slot] is not { } stack)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        IReadOnlyList<SlotChange> plan = null;
        if (up && _items.TierAbove(stack.ItemId) is { Worth: { } worth } above)
        {
            var spend = new List<(int, int)>();
            int left = worth.Count;
            foreach (int i in Enumerable.Range(0, inventory.Capacity).OrderBy(i => i != slot))
                if (left > 0 && inventory[i] is { } like && like.ItemId == stack.ItemId)
                {
                    int take = Math.Min(left, like.Quantity);
                    spend.Add((i, take));
                    left -= take;
                }
            if (left == 0) plan = inventory.PlanExchange(spend, above.Id, 1);
        }
        else if (!up && _items.Get(stack.ItemId)?.Worth is { } below)
            plan = inventory.PlanExchange(new[] { (slot, 1) }, below.ItemId, below.Count);
        if (plan is null) Send(s, new ActionRejected(sequence, RejectReason.CantConvert));
        else ChangeInventory(s, plan);
    }

    /// <summary>A player entering a world is told who there is busy and what is painted.</summary>
    private void ShowEffects(Session s, World world)
    {
        foreach (var other in InWorld(world).Where(o => o != s && o.Busy)) Send(s, new PlayerBusy(other.PlayerId, true));
        foreach (var round in world.Paints.Chunk(PaintBatch.MaxPaints))
            Send(s, new PaintBatch(round.Select(p => new WirePaint((ushort)p.Key.Tile.X, (ushort)p.Key.Tile.Y, p.Key.Layer, p.Value)).ToList()));
    }

    /// <summary>Paint colours the front of the tile, or its wall where it has no front; varnish takes the paint off.</summary>
    private void PaintTile(Session s, World world, uint sequence, int slot, ItemDefinition used, TileCoord tile)
    {
        var layer = world.Grid.Get(tile) is not null ? TileLayer.Foreground : TileLayer.Background;
        if (layer == TileLayer.Background && world.Grid.GetBackground(tile) is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (used.Varnish) world.Paints.Remove((tile, layer));
        else world.Paints[(tile, layer)] = used.Id;
        Take(s, slot, 1);
        Broadcast(world, new PaintShown((ushort)tile.X, (ushort)tile.Y, layer, used.Id));
    }

    /// <summary>A tile broken away takes its paint with it.</summary>
    private void Unpaint(World world, TileCoord tile, TileLayer layer)
    {
        if (world.Paints.Remove((tile, layer))) Broadcast(world, new PaintShown((ushort)tile.X, (ushort)tile.Y, layer, ""));
    }

    /// <summary>A closed oven opens at a punch; an open one breaks as a block does and gives the oven back.</summary>
    private bool PunchOven(Session s, World world, TileCoord tile, ItemDefinition def)
    {
        if (def.OvenOpen is { } open && _items.Get(open) is not null) Broadcast(world, world.Change(tile, TileLayer.Foreground, open));
        else if (Broken(s, world, tile, def))
        {
            Broadcast(world, world.Change(tile, TileLayer.Foreground, null));
            Give(s, def.OvenClosed ?? def.Id, 1);
        }
        return true;
    }

    /// <summary>A new heaviest catch of its fish is told to everyone logged in.</summary>
    private void CountCatch(string fish, int weight)
    {
        if (weight <= _fishTops.GetValueOrDefault(fish)) return;
        _fishTops[fish] = weight;
        foreach (var p in _sessions.Values.Where(p => p.Account is not null)) SendFishTops(p);
    }

    private void SendFishTops(Session s)
    {
        if (_fishTops.Count > 0) Send(s, new FishTopWeights(_fishTops.Select(t => new FishTop(t.Key, (uint)t.Value)).ToList()));
    }

    /// <summary>The chunks that came near the body are sent, those left behind dropped.</summary>
    private void SendNear(Session s, World world)
    {
        var at = BodyTile(s);
        var near = new ChunkCoord(Math.Clamp(at.X, 0, World.Width - 1) / WorldDimensions.ChunkSize,
            Math.Clamp(at.Y, 0, World.Height - 1) / WorldDimensions.ChunkSize);
        foreach (var chunk in world.Chunks)
        {
            bool wanted = Math.Abs(chunk.X - near.X) <= ChunksAround && Math.Abs(chunk.Y - near.Y) <= ChunksAround;
            if (wanted && s.Chunks.Add(chunk)) Send(s, world.Snapshot(chunk));
            else if (!wanted && s.Chunks.Remove(chunk)) Send(s, new ChunkUnloaded((ushort)chunk.X, (ushort)chunk.Y));
        }
    }

    /// <summary>Each tick: the chunks near the body; a body in a portal that names a world goes there once the
    /// tick is over.</summary>
    private void Follow(Session s, World world)
    {
        SendNear(s, world);
        var at = BodyTile(s);
        if (world.Grid.Dimensions.Contains(at) && _items.Get(world.Grid.Get(at)) is { Portal: true }
            && world.Texts.GetValueOrDefault(at) is { Length: > 0 } to)
            Callable.From(() => { if (s.World == world) MoveTo(s, to); }).CallDeferred();
    }

    /// <summary>What a player says, with the admin-only marks defused for anyone below an admin.</summary>
    private static string Said(Session s, string text) =>
        s.Account.Role >= Talvizo.Core.Auth.StaffRole.Admin ? text : ChatEmojis.WithoutAdminOnly(text);
}
