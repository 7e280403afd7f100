// A plain stand-in for the game server: the real one is not part of this repository. Play in a
// world: the world, its players and the player's own things are sent a tick after the join; bodies
// move with the Core's PlayerSimulation from the players' inputs; tiles break and are placed with
// the Core's items and inventory; drops are picked up by walking over them; chat goes to everyone in
// the world.
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>JoinWorldResult goes out first: the client builds its view from it before the world comes.</summary>
    private const uint EnterAfterTicks = 2;
    /// <summary>Snapshots go out every other tick, 30 a second.</summary>
    private const uint SnapshotEveryTicks = 2;
    /// <summary>Inputs run one a tick. This many may wait, or be caught up after quiet ticks; more come
    /// faster than a player can press, and are dropped.</summary>
    private const int MaxQueuedInputs = 30;
    /// <summary>The server's copy of a body runs a little behind the client's: reach is a tile longer here.</summary>
    private const float ReachSlack = TileGrid.TilePixels;
    /// <summary>Chat: this many lines within the window, then RateLimited.</summary>
    private const int ChatBurst = 5;
    private const ulong ChatWindowMs = 5000;
    /// <summary>How often a broken block gives its seed where the item names no chance of its own.</summary>
    private const double SeedChance = 0.25;
    private static readonly string[] StarterOutfit = { "wear.tank_top", "wear.plain_briefs" };

    private readonly Random _random = new();
    private uint _tick;

    /// <summary>
    /// The client's res://data/items.json, the file the client reads too. The stand-in has no res:// of
    /// its own: the file is data/items.json in the working folder, else 002_TalvizoClient/data/items.json
    /// in the working folder, the server's own folder or a folder above either.
    /// </summary>
    private static ItemCatalog LoadItems()
    {
        var path = DataFile("items.json") ?? throw new InvalidOperationException("res://data/items.json not found.");
        var (catalog, problems) = ItemCatalog.Parse(File.ReadAllText(path));
        return catalog ?? throw new InvalidOperationException($"{path} is invalid: " + string.Join("; ", problems));
    }

    /// <summary>Where the client's res://data/NAME is found, as items.json is; null when it is nowhere.</summary>
    private static string DataFile(string name) =>
        new[] { Path.Combine("data", name) }
            .Concat(new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory }
                .SelectMany(d => Upwards(new DirectoryInfo(d)))
                .Select(d => Path.Combine(d.FullName, "002_TalvizoClient", "data", name)))
            .FirstOrDefault(File.Exists);

    /// <summary>What the wearer hears of the gear worn, and whether the body flies.</summary>
    private static YourGear GearOf(Session s, Gear gear) =>
        new(s.Account.Worn, (byte)gear.AirJumps, gear.RunSpeedPermille, (byte)gear.BreakBonus, gear.SlowFall, s.Body.Flying);

    private static IEnumerable<DirectoryInfo> Upwards(DirectoryInfo d)
    {
        for (; d is not null; d = d.Parent) yield return d;
    }

    /// <summary>A first login gets the starter outfit, worn and in the bag.</summary>
    private void GiveStarter(Account account)
    {
        if (account.Inventory is not null) return;
        account.Inventory = new Inventory(_items);
        account.Worn = StarterOutfit.Where(id => _items.Get(id) is not null).ToList();
        foreach (var id in account.Worn)
            if (account.Inventory.PlanAdd(id, 1) is { } plan) account.Inventory.Apply(plan);
    }

    /// <summary>The messages of play in a world; false for any other.</summary>
    private bool Play(Session s, uint sequence, IClientMessage message)
    {
        if (s.World is not { } world) return false;
        switch (message)
        {
            case MoveInput m:
                for (int i = 0; i < m.Inputs.Count; i++)
                {
                    uint at = m.FirstSequence + (uint)i;
                    if (at <= s.LastQueued) continue; // one already had
                    s.LastQueued = at;
                    if (s.Inputs.Count < MaxQueuedInputs) s.Inputs.Enqueue((at, m.Inputs[i]));
                }
                return true;
            case HotbarSelectRequest h when h.Index < Inventory.HotbarSlots:
                s.Account.Inventory.SelectedHotbar = h.Index;
                Send(s, new HotbarSelected(h.Index));
                return true;
            case RequestInventory:
                Send(s, InventoryOf(s.Account));
                return true;
            case RequestChunk r when world.Grid.Dimensions.Contains(new ChunkCoord(r.ChunkX, r.ChunkY)):
                Send(s, world.Snapshot(new ChunkCoord(r.ChunkX, r.ChunkY)));
                return true;
            case TileBreakRequest b:
                Break(s, world, sequence, new TileCoord(b.X, b.Y));
                return true;
            case UseItemRequest u:
                Use(s, world, sequence, new TileCoord(u.X, u.Y));
                return true;
            case ChatSendRequest c:
                Chat(s, world, sequence, c.Text);
                return true;
        }
        return false;
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_worlds is null) return;
        _tick++;
        foreach (var world in _worlds.All)
        {
            foreach (var s in world.Players)
            {
                if (s.EnterTick != 0)
                {
                    if (_tick >= s.EnterTick) Enter(s);
                    continue;
                }
                Move(s);
                PickUp(s, world);
                Watch(s, world);
                Follow(s, world);
            }
            Dev(world);
            if (_tick % SnapshotEveryTicks == 0) SendSnapshots(world);
        }
    }

    /// <summary>The world's chunks and drops, the players in it and the player's own things.</summary>
    private void Enter(Session s)
    {
        var world = s.World;
        s.EnterTick = 0;
        SendNear(s, world);
        foreach (var batch in DropBatch.Of(world.Drops.Values.Select(d => (d.Id, d.ItemId, (ushort)d.Quantity, d.X, d.Y))))
            Send(s, batch);
        var spawned = Spawned(s);
        Send(s, spawned with { Role = s.Account.Role });
        foreach (var other in InWorld(world).Where(p => p != s))
        {
            if (Sees(s, other)) Send(s, Spawned(other));
            if (Sees(other, s)) Send(other, spawned);
        }
        Send(s, InventoryOf(s.Account));
        Send(s, GearOf(s, Gear.From(_items, s.Account.Worn)));
        SendStatus(s);
        ShowObjects(s);
        ShowEffects(s, world);
        SendProgress(s);
    }

    /// <summary>Runs the queued inputs, each one tick of the Core's simulation, as many as the ticks
    /// since allow.</summary>
    private static void Move(Session s)
    {
        s.Credit = Math.Min(s.Credit + 1, MaxQueuedInputs);
        while (s.Credit > 0 && s.Inputs.TryDequeue(out var input))
        {
            s.Body.Step(Frozen(s) ? InputBits.None : input.Bits, s.World.Grid);
            s.Ack = input.Sequence;
            s.Credit--;
        }
    }

    private const string Gem = "currency.gem";
    /// <summary>A fresh drop lies a moment before a body takes it, so the players are shown it first: one made
    /// under a player's feet shows, with its count, before it goes. The thrower is told the wait as the
    /// drop's WaitMs, which the client waits out before it counts its own drop landed.</summary>
    private const ulong FreshDropMs = 400;

    /// <summary>A drop the body touches goes into the bag when there is room for it.</summary>
    private void PickUp(Session s, World world)
    {
        var body = s.Body.State;
        var size = s.Body.Movement;
        foreach (var drop in world.Drops.Values.ToList())
        {
            if (Time.GetTicksMsec() - drop.MadeMs < FreshDropMs
                || Math.Abs(drop.X - body.X) >= size.HalfWidth + SharedRules.DropHalfSize
                || Math.Abs(drop.Y - body.Y) >= size.HalfHeight + SharedRules.DropHalfSize)
                continue;
            // Gems go to the purse, anything else into the bag when it has room.
            IReadOnlyList<SlotChange> plan = null;
            if (drop.ItemId != Gem && (plan = s.Account.Inventory.PlanAdd(drop.ItemId, drop.Quantity)) is null) continue;
            world.Drops.Remove(drop.Id);
            Broadcast(world, new DropRemoved(drop.Id, DropRemovedReason.PickedUp));
            if (plan is null)
            {
                s.Account.Gems += (uint)drop.Quantity;
                Send(s, new GemBalance(s.Account.Gems));
                Counted(s, Stat.Gems, 0, drop.Quantity);
            }
            else ChangeInventory(s, plan);
        }
    }

    private void SendSnapshots(World world)
    {
        var players = InWorld(world).Select(p => (Session: p, Entry: Entry(p))).ToList();
        foreach (var p in InWorld(world))
            Send(p, new PlayerSnapshot(_tick, p.Ack, players.Where(o => Sees(p, o.Session)).Select(o => o.Entry).ToList()));
    }

    private static PlayerSnapshotEntry Entry(Session p)
    {
        var b = p.Body.State;
        var flags = (b.OnFloor ? PlayerFlags.OnFloor : 0) | (b.FacingLeft ? PlayerFlags.FacingLeft : 0)
            | (b.JumpHeld ? PlayerFlags.JumpHeld : 0) | (b.AirJumpUsed ? PlayerFlags.AirJumpUsed : 0)
            | (p.Body.HurtTicksLeft > 0 ? PlayerFlags.Hurt : 0) | (Frozen(p) ? PlayerFlags.Frozen : 0) | Seated(p);
        return new PlayerSnapshotEntry(p.PlayerId, b.X, b.Y, b.Vx, b.Vy, b.KnockbackX, flags, p.Body.TeleportEpoch);
    }

    /// <summary>A punch: the foreground first, then the background behind it. Hits count up to what the
    /// item and the worn gear need; the last one breaks the tile and drops what the item gives.</summary>
    private void Break(Session s, World world, uint sequence, TileCoord tile)
    {
        if (Refused(s, world, sequence, tile)) return;
        foreach (var other in InWorld(world).Where(p => p != s))
            Send(other, new PlayerPunched(s.PlayerId, (ushort)tile.X, (ushort)tile.Y));
        if (BreakObject(s, world, sequence, tile)) return;
        var layer = world.Grid.Get(tile) is not null ? TileLayer.Foreground : TileLayer.Background;
        var id = layer == TileLayer.Foreground ? world.Grid.Get(tile) : world.Grid.GetBackground(tile);
        if (id is null) return; // a swing at the air
        if (_items.Get(id) is not { Breakable: true } def)
        {
            Send(s, new ActionRejected(sequence, RejectReason.Unbreakable));
            return;
        }
        ulong now = Time.GetTicksMsec();
        if (!world.Hits.TryGetValue(tile, out var damage) || damage.Id != id || damage.Layer != layer
            || now - damage.LastMs > (ulong)SharedRules.DamageDecay.TotalMilliseconds)
            world.Hits[tile] = damage = new Damage { Id = id, Layer = layer };
        damage.Hits++;
        damage.LastMs = now;
        int needed = Gear.From(_items, s.Account.Worn).HitsNeeded(def);
        if (damage.Hits < needed)
        {
            Send(s, new TileHit((ushort)tile.X, (ushort)tile.Y, (byte)damage.Hits, (byte)needed));
            return;
        }
        world.Hits.Remove(tile);
        Broadcast(world, world.Change(tile, layer, null));
        Unpaint(world, tile, layer);
        Counted(s, Stat.Breaks, def.Rarity);
        // The block itself when it comes back whole or by its chance, and its seed beside it.
        float x = tile.X * TileGrid.TilePixels + 16f, y = tile.Y * TileGrid.TilePixels + 16f;
        if (def.ComesBackWhole || _options.DevAlwaysDrop || _random.NextDouble() < def.SelfDropChance)
            Broadcast(world, Spawned(world.AddDrop(def.Id, 1, x - 6f, y)));
        if (def.Seed is { } seed && _items.Get(seed) is not null
            && (_options.DevAlwaysSeed || _random.NextDouble() < (def.SeedChanceOverride ?? SeedChance)))
            Broadcast(world, Spawned(world.AddDrop(seed, 1, x + 6f, y)));
        // Gems, up to the block's most.
        if (def.GemsMax is > 0 and var most)
            Broadcast(world, Spawned(world.AddDrop(Gem, _random.Next(1, most + 1), x, y - 6f)));
    }

    /// <summary>Places the block or background in the hand (the hotbar slot last confirmed) on an empty
    /// layer, never a solid block into a body.</summary>
    private void Use(Session s, World world, uint sequence, TileCoord tile)
    {
        if (UseObject(s, world, sequence, tile)) return;
        if (Refused(s, world, sequence, tile)) return;
        var inventory = s.Account.Inventory;
        int slot = inventory.SelectedHotbar;
        if (inventory[slot] is not { } held)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (_items.Get(held.ItemId) is not { IsTile: true, Placeable: true } def)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotPlaceable));
            return;
        }
        var layer = def.Kind == ItemKind.Background ? TileLayer.Background : TileLayer.Foreground;
        if ((layer == TileLayer.Foreground ? world.Grid.Get(tile) : world.Grid.GetBackground(tile)) is not null
            || layer == TileLayer.Foreground && world.Grid.Properties.IsSolid(def.Id) && InWorld(world).Any(p => Covers(p, tile)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.TileOccupied));
            return;
        }
        Broadcast(world, world.Change(tile, layer, def.Id));
        ChangeInventory(s, new[] { inventory.PlanRemove(slot, 1).Value });
        Counted(s, Stat.Places, def.Rarity);
    }

    /// <summary>A tile outside the world, or out of the body's reach, is refused.</summary>
    private bool Refused(Session s, World world, uint sequence, TileCoord tile)
    {
        var body = s.Body.State;
        float dx = tile.X * TileGrid.TilePixels + 16f - body.X, dy = tile.Y * TileGrid.TilePixels + 16f - body.Y;
        const float reach = SharedRules.ReachPixels + ReachSlack;
        if (world.Grid.Dimensions.Contains(tile) && dx * dx + dy * dy <= reach * reach) return LockedOut(s, world, sequence, tile);
        Send(s, new ActionRejected(sequence,
            world.Grid.Dimensions.Contains(tile) ? RejectReason.OutOfReach : RejectReason.OutOfRange));
        return true;
    }

    private static bool Covers(Session p, TileCoord tile)
    {
        var b = p.Body.State;
        var m = p.Body.Movement;
        return b.X + m.HalfWidth > tile.X * TileGrid.TilePixels && b.X - m.HalfWidth < (tile.X + 1) * TileGrid.TilePixels
            && b.Y + m.HalfHeight > tile.Y * TileGrid.TilePixels && b.Y - m.HalfHeight < (tile.Y + 1) * TileGrid.TilePixels;
    }

    /// <summary>A line for everyone in the world, the sender too, cleaned by the Core's chat rules; more
    /// than ChatBurst lines within the window are refused.</summary>
    private void Chat(Session s, World world, uint sequence, string raw)
    {
        ulong now = Time.GetTicksMsec();
        while (s.ChatTimes.Count > 0 && now - s.ChatTimes.Peek() > ChatWindowMs) s.ChatTimes.Dequeue();
        if (s.ChatTimes.Count >= ChatBurst)
        {
            Send(s, new ActionRejected(sequence, RejectReason.RateLimited));
            return;
        }
        s.ChatTimes.Enqueue(now);
        if (ChatText.Clean(raw) is not { } text)
        {
            Send(s, new ActionRejected(sequence, RejectReason.ChatInvalid));
            return;
        }
        if (Muted(s, sequence)) return;
        LogChat(s.Account, world.Name, text);
        Broadcast(world, new ChatMessage(s.Account.Name, Said(s, text), StaffRules.Shown(s.Account.Role, s.Account.Hidden)));
    }

    /// <summary>The players the world has been sent to.</summary>
    private static IEnumerable<Session> InWorld(World world) => world.Players.Where(p => p.EnterTick == 0);

    /// <summary>To everyone in the world; a tile change only to those who hold its chunk, as the others get the
    /// chunk whole when they come near it.</summary>
    private void Broadcast(World world, IServerMessage message)
    {
        ChunkCoord? chunk = message is TileChangeEvent t && world.Grid.Dimensions.TryGetChunk(new TileCoord(t.X, t.Y), out var c) ? c : null;
        foreach (var p in InWorld(world).Where(p => chunk is not { } held || p.Chunks.Contains(held))) Send(p, message);
    }

    private PlayerSpawned Spawned(Session p) => new(p.PlayerId, p.Account.Name, LookOf(p.Account), StaffRules.Shown(p.Account.Role, p.Account.Hidden));

    private static DropSpawned Spawned(Drop d) => new(d.Id, d.ItemId, (ushort)d.Quantity, d.X, d.Y);

    private static InventorySnapshot InventoryOf(Account a) =>
        new(a.InventoryRevision, a.Inventory.Snapshot().Select(Wire).ToList());

    private void ChangeInventory(Session s, IReadOnlyList<SlotChange> changes)
    {
        s.Account.Inventory.Apply(changes);
        Send(s, new InventoryDelta(++s.Account.InventoryRevision, changes.Select(Wire).ToList()));
    }

    private static WireSlot Wire(SlotChange c) =>
        new((byte)c.Slot, c.Stack?.ItemId, (ushort)(c.Stack?.Quantity ?? 0), (uint)(c.Stack?.Weight ?? 0));
}
