// A plain stand-in for the game server: the real one is not part of this repository. World objects,
// gardening, fishing, surgery, snowballs and events. What a placed thing holds is kept per world,
// keyed by its tile, and is good only while the grid still holds that thing there. The Core's items,
// inventory and rules decide (locks, vending, fish weights, the surgery's words, world events); where
// the Core has no rule (how far a lock reaches, a splice's recipe, when a fish bites, how a patient
// answers a tool) the plainest one that lets the client's code run.
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

/// <summary>A lock in a world: its owner, who else may build, and the tiles it claims.</summary>
public sealed class PlacedLock
{
    public TileCoord At;
    public string ItemId;
    public string Owner;
    public bool Realm, Public, OnlyBlocks;
    public readonly List<string> Access = new();
    public List<TileCoord> Tiles = new();

    public bool Owns(string name) => string.Equals(Owner, name, StringComparison.OrdinalIgnoreCase);
    public bool Has(string name) => Owns(name) || Access.Contains(name, StringComparer.OrdinalIgnoreCase);
}

/// <summary>An owner's offer of a lock's access, waiting for the player's answer.</summary>
public sealed record AccessOffer(Guid Id, World World, PlacedLock Lock);

public sealed class Vend
{
    public string Owner;
    public string ItemId = "";
    public int Stock, Price, Earnings;
    public bool PerLock;
}

public sealed class Board
{
    public string Owner;
    public bool Closed;
    public readonly List<BoardNoteInfo> Notes = new();
}

public sealed class Tower
{
    public string Owner;
    public string ItemId = "";
    public int Quantity;
    public ulong ReadyAtMs;
}

public sealed class Tree
{
    public string SeedId;
    public ulong PlantedMs;
    public long GrowMs;
    public int Fruit;
    public bool Spliced;

    public long RemainingMs(ulong now) => Math.Max(0, GrowMs - (long)(now - PlantedMs));
}

public sealed class Cast
{
    public FishingPhase Phase;
    public TileCoord At;
    public ulong NextMs;
}

public sealed class Operation
{
    public Session Surgeon, Patient;
    public string PatientName;
    public SurgeryCase Case;
    public PatientState State;
    public int Step;
    public string Result = "";
    public SurgeryOutcome Outcome;
    public TileCoord Dummy;
    public bool Practice;
}

public sealed partial class World
{
    public readonly Dictionary<TileCoord, PlacedLock> Locks = new();
    public readonly Dictionary<TileCoord, string> Texts = new();
    public readonly Dictionary<TileCoord, Vend> Vends = new();
    public readonly Dictionary<TileCoord, Board> Boards = new();
    public readonly Dictionary<TileCoord, (string ItemId, int Weight)> Displays = new();
    public readonly Dictionary<TileCoord, Tower> Towers = new();
    public readonly Dictionary<TileCoord, List<WireFish>> Tanks = new();
    public readonly Dictionary<TileCoord, List<string>> Mannequins = new();
    public readonly Dictionary<TileCoord, Tree> Trees = new();
    public string Weather = "";
    public WorldEventKind Event;
    public ulong EventEndsMs;

    public PlacedLock Realm => Locks.Values.FirstOrDefault(l => l.Realm);

    /// <summary>The lock whose area holds the tile, else the world's own lock, else none.</summary>
    public PlacedLock LockOver(TileCoord tile) => Locks.Values.FirstOrDefault(l => !l.Realm && l.Tiles.Contains(tile)) ?? Realm;
}

public sealed partial class Session
{
    /// <summary>Set by the staff's creative mode: the palette's picks are answered.</summary>
    public bool Creative;
    public Cast Fishing;
    public Operation Operation;
    public (float X, float Y) DiedAt;
    public HauntedRunStatus Run;
    public ulong RunStartMs;
}

public sealed partial class Account
{
    public readonly List<AccessOffer> Offers = new();
}

public partial class ServerBoot
{
    /// <summary>A tree grows this long when its seed names no time of its own; --dev-fast-growth makes it a tenth.</summary>
    private const int TreeGrowSeconds = 30;
    private const int TreeHarvestMax = 4;
    private const int BellTowerWaitSeconds = 3600;
    private const int MaxAccessNames = 25;
    private const int BoardMaxNotes = 50;
    private const ushort HauntedRunSeconds = 120;
    /// <summary>Vending machines are paid in world locks.</summary>
    private const string RealmLockId = "block.lock_realm";

    /// <summary>Splices the stand-in knows: two seeds (either order) and the seed they make.</summary>
    private static readonly Dictionary<(string, string), string> SpliceRecipes = new()
    {
        [("seed.soil", "seed.stone")] = "seed.sand",
    };

    /// <summary>The splice two seeds make, in either order; null when they don't splice.</summary>
    private static string Spliced(string a, string b) =>
        SpliceRecipes.GetValueOrDefault((a, b)) ?? SpliceRecipes.GetValueOrDefault((b, a));

    /// <summary>The messages of the things placed in a world; false for any other message.</summary>
    private bool Objects(Session s, uint sequence, IClientMessage message)
    {
        if (s.World is not { } world || s.EnterTick != 0) return false;
        switch (message)
        {
            case LockInfoRequest r:
                if (world.Locks.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } shown) Send(s, LockInfoFor(s, shown));
                else Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
                return true;
            case LockAccessRequest r:
                LockAccess(s, world, sequence, r);
                return true;
            case LockPublicRequest r when OwnLock(s, world, sequence, r.X, r.Y) is { } l:
                l.Public = r.Public;
                LockChanged(s, world, l);
                return true;
            case LockOnlyBlocksRequest r when OwnLock(s, world, sequence, r.X, r.Y) is { Realm: false } l:
                l.OnlyBlocks = r.On;
                l.Tiles = Claim(world, l, _items.Get(l.ItemId)!.LockTiles);
                LockChanged(s, world, l);
                return true;
            case LockPublicRequest or LockOnlyBlocksRequest:
                return true;
            case AccessRespond r:
                AnswerOffer(s, r.OfferId, r.Accept);
                return true;
            case VendInfoRequest r:
                if (world.Vends.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } shownVend) Send(s, VendInfoFor(s, r.X, r.Y, shownVend));
                return true;
            case VendStock r:
                StockVend(s, world, sequence, r);
                return true;
            case VendWithdraw r when OwnVend(s, world, sequence, r.X, r.Y) is { } vend:
                if (r.Quantity < 1 || r.Quantity > vend.Stock) Send(s, new ActionRejected(sequence, RejectReason.InvalidQuantity));
                else if (!Give(s, vend.ItemId, r.Quantity)) Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
                else
                {
                    vend.Stock -= r.Quantity;
                    VendChanged(s, world, r.X, r.Y, vend);
                }
                return true;
            case VendSetPrice r when OwnVend(s, world, sequence, r.X, r.Y) is { } vend:
                vend.PerLock = r.PerLock;
                vend.Price = r.Price;
                VendChanged(s, world, r.X, r.Y, vend);
                return true;
            case VendCollect r when OwnVend(s, world, sequence, r.X, r.Y) is { } vend:
                if (vend.Earnings > 0 && !Give(s, RealmLockId, vend.Earnings))
                    Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
                else
                {
                    vend.Earnings = 0;
                    VendChanged(s, world, r.X, r.Y, vend);
                }
                return true;
            case VendWithdraw or VendSetPrice or VendCollect:
                return true;
            case VendBuy r:
                BuyFromVend(s, world, sequence, r);
                return true;
            case TileTextSet r:
                SetText(s, world, sequence, r);
                return true;
            case BoardOpen r when world.Boards.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } board:
                Send(s, BoardFor(s, world, r.X, r.Y, board));
                return true;
            case BoardPost r when world.Boards.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } board:
                if (board.Closed && !ManagesBoard(s, world, board, r.X, r.Y) || board.Notes.Count >= BoardMaxNotes)
                    Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
                else if (ChatText.Clean(r.Text) is not { } words)
                    Send(s, new ActionRejected(sequence, RejectReason.ChatInvalid));
                else
                {
                    board.Notes.Add(new BoardNoteInfo(Guid.NewGuid(), s.Account.Name, words, DateTimeOffset.UtcNow.ToUnixTimeSeconds()));
                    BoardChanged(world, r.X, r.Y, board);
                }
                return true;
            case BoardManage r when world.Boards.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } board:
                if (!ManagesBoard(s, world, board, r.X, r.Y))
                {
                    Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
                    return true;
                }
                switch (r.Op)
                {
                    case BoardOp.Remove: board.Notes.RemoveAll(n => n.Id == r.NoteId); break;
                    case BoardOp.Clear: board.Notes.Clear(); break;
                    case BoardOp.Close: board.Closed = true; break;
                    case BoardOp.Open: board.Closed = false; break;
                }
                BoardChanged(world, r.X, r.Y, board);
                return true;
            case BoardOpen or BoardPost or BoardManage:
                Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
                return true;
            case DisplayPut r:
                PutOnDisplay(s, world, sequence, new TileCoord(r.X, r.Y), r.Slot);
                return true;
            case DisplayTake r:
                TakeFromDisplay(s, world, sequence, new TileCoord(r.X, r.Y));
                return true;
            case BellTowerInfo r when world.Towers.GetValueOrDefault(new TileCoord(r.X, r.Y)) is { } tower:
                Send(s, TowerShown(r.X, r.Y, tower));
                return true;
            case BellTowerChoose r when OwnTower(s, world, sequence, r.X, r.Y) is { } tower:
                if (tower.Quantity > 0) Send(s, new ActionRejected(sequence, RejectReason.NotEmpty));
                else if (_items.Get(r.ItemId) is not { StaysInBag: false }) Send(s, new ActionRejected(sequence, RejectReason.NoSuchItem));
                else
                {
                    tower.ItemId = r.ItemId;
                    Send(s, TowerShown(r.X, r.Y, tower));
                }
                return true;
            case BellTowerRing r when OwnTower(s, world, sequence, r.X, r.Y) is { } tower:
                RingTower(s, world, sequence, r.X, r.Y, tower);
                return true;
            case BellTowerTake r when OwnTower(s, world, sequence, r.X, r.Y) is { } tower:
                int room = Math.Min(tower.Quantity, s.Account.Inventory.RoomFor(tower.ItemId));
                if (room < 1 || !Give(s, tower.ItemId, room)) Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
                else tower.Quantity -= room;
                Send(s, TowerShown(r.X, r.Y, tower));
                return true;
            case BellTowerInfo or BellTowerChoose or BellTowerRing or BellTowerTake:
                return true;
            case ItemRainSet r:
                SetItemRain(s, world, sequence, r);
                return true;
            case WeatherToggle r:
                ToggleWeather(s, world, sequence, new TileCoord(r.X, r.Y));
                return true;
            case TankTake r:
                TakeFromTank(s, world, sequence, r);
                return true;
            case WorldNameItemUse r:
                UseWorldName(s, world, sequence, r);
                return true;
            case CreativePick r:
                if (!s.Creative || _items.Get(r.ItemId) is not { } picked || !CreativePalette.Offers(picked, DateTimeOffset.UtcNow))
                    Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
                else if (!Give(s, picked.Id, Math.Max(1, s.Account.Inventory.RoomFor(picked.Id))))
                    Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
                return true;
            case GateToggle r:
                ToggleGate(s, world, sequence, new TileCoord(r.X, r.Y));
                return true;
            case MannequinDress r:
                Dress(s, world, sequence, new TileCoord(r.X, r.Y), r.Slot);
                return true;
            case FishReel:
                Reel(s, world);
                return true;
            case SurgeryPractice r:
                StartSurgery(s, world, sequence, null, new TileCoord(r.X, r.Y));
                return true;
            case SurgeryStart r:
                StartSurgery(s, world, sequence, InWorld(world).FirstOrDefault(p => p.PlayerId == r.PatientId), default);
                return true;
            case SurgeryUseTool r:
                Operate(s, sequence, r.Tool);
                return true;
            case SurgeryGiveUp when s.Operation is { Outcome: SurgeryOutcome.None } op:
                op.Outcome = SurgeryOutcome.GaveUp;
                op.Result = "You put the tools down.";
                ShowOperation(op);
                return true;
            case SurgeryGiveUp:
                return true;
            // The Event Horn's menu asks as the staff's /event does: a held horn is used up, an admin needs none.
            case StaffCommandRequest { Command: StaffCommand.Event } r
                when SlotOf(s, i => i.Tool == ToolEffect.Horn) is { } || Rank(s) >= StaffRules.Needs(StaffCommand.Event):
                BlowHorn(s, world, sequence, r.Text);
                return true;
            // Creative mode hands out the palette's blocks.
            case StaffCommandRequest { Command: StaffCommand.Creative } when Rank(s) >= StaffRules.Needs(StaffCommand.Creative):
                s.Creative = !s.Creative;
                Send(s, new YourCreative(s.Creative));
                return true;
        }
        return false;
    }

    // ---- Hooks from play: using the held item, punching, each tick, entering ----------------------

    /// <summary>The held item used on a tile, where it is one of the things this file answers: snowballs,
    /// bait, seeds and mist, fish for a Fishport, and the objects that keep a state; false leaves it to
    /// plain placing.</summary>
    private bool UseObject(Session s, World world, uint sequence, TileCoord tile)
    {
        var inventory = s.Account.Inventory;
        int slot = inventory.SelectedHotbar;
        if (!world.Grid.Dimensions.Contains(tile) || inventory[slot] is not { } held || _items.Get(held.ItemId) is not { } def)
            return false;
        if (def.Tool == ToolEffect.Snowball)
        {
            ThrowSnowball(s, world, sequence, slot, tile);
            return true;
        }
        if (def.Tool == ToolEffect.Bait)
        {
            CastLine(s, world, sequence, slot, tile);
            return true;
        }
        if (Refused(s, world, sequence, tile)) return true;
        var there = _items.Get(world.Grid.Get(tile));
        if (def.Weighed && there is { Fishport: true })
        {
            PutInTank(s, world, sequence, slot, held, tile);
            return true;
        }
        if (def.Paint is not null || def.Varnish)
        {
            PaintTile(s, world, sequence, slot, def, tile);
            return true;
        }
        if (def.Kind == ItemKind.Seed || def.GrowthMist is not null)
        {
            Garden(s, world, sequence, slot, def, tile);
            return true;
        }
        if (!def.IsTile || !def.Placeable) return false;
        var layer = def.Kind == ItemKind.Background ? TileLayer.Background : TileLayer.Foreground;
        if (layer == TileLayer.Foreground && world.Trees.ContainsKey(tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.TileOccupied));
            return true;
        }
        if (layer == TileLayer.Foreground && world.Grid.Get(tile) is null) Forget(world, tile);
        if (def.IsLock)
        {
            PlaceLock(s, world, sequence, slot, def, tile);
            return true;
        }
        if (!def.Vending && !def.BellTower && !def.NoticeBoard && def.Text != TileTextKind.Monitor) return false;
        if (!Placed(s, world, sequence, slot, def, tile)) return true;
        if (def.Vending)
        {
            world.Vends[tile] = new Vend { Owner = s.Account.Name };
            Broadcast(world, new VendShown((ushort)tile.X, (ushort)tile.Y, "", false, false));
        }
        if (def.BellTower) world.Towers[tile] = new Tower { Owner = s.Account.Name };
        if (def.NoticeBoard) world.Boards[tile] = new Board { Owner = s.Account.Name };
        if (def.Text == TileTextKind.Monitor)
        {
            world.Texts[tile] = $"{(byte)s.Account.Role}|{s.Account.Name}";
            Broadcast(world, new TileText((ushort)tile.X, (ushort)tile.Y, world.Texts[tile]));
            Broadcast(world, new MonitorShown((ushort)tile.X, (ushort)tile.Y, true));
        }
        return true;
    }

    /// <summary>A punch that the things here answer: a tree, a door's way out, what a lock or a full
    /// machine keeps from breaking, the ground under a tree; false leaves it to plain breaking.</summary>
    private bool BreakObject(Session s, World world, uint sequence, TileCoord tile)
    {
        if (world.Trees.TryGetValue(tile, out var tree))
        {
            HitTree(s, world, sequence, tile, tree);
            return true;
        }
        if (_items.Get(world.Grid.Get(tile)) is not { } def) return false;
        if (def.Text == TileTextKind.Door && world.Texts.GetValueOrDefault(tile) is { Length: > 0 } to && Covers(s, tile))
        {
            MoveTo(s, to);
            return true;
        }
        if (world.Trees.ContainsKey(new TileCoord(tile.X, tile.Y - 1)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.SupportsTree));
            return true;
        }
        if (def.Oven) return PunchOven(s, world, tile, def);
        if (world.Locks.GetValueOrDefault(tile) is { } l)
        {
            if (!l.Owns(s.Account.Name)) Send(s, new ActionRejected(sequence, RejectReason.NotYourLock));
            else if (Broken(s, world, tile, def))
            {
                world.Locks.Remove(tile);
                Broadcast(world, world.Change(tile, TileLayer.Foreground, null));
                Broadcast(world, new LockRemoved((ushort)tile.X, (ushort)tile.Y));
                if (l.Realm) SendWorldAccess(world);
                Give(s, def.Id, 1);
            }
            return true;
        }
        if (world.Vends.GetValueOrDefault(tile) is { } vend)
        {
            if (!string.Equals(vend.Owner, s.Account.Name, StringComparison.OrdinalIgnoreCase))
                Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            else if (vend.Stock > 0 || vend.Earnings > 0) Send(s, new ActionRejected(sequence, RejectReason.NotEmpty));
            else if (Broken(s, world, tile, def))
            {
                world.Vends.Remove(tile);
                Broadcast(world, world.Change(tile, TileLayer.Foreground, null));
                Give(s, def.Id, 1);
            }
            return true;
        }
        bool holds = world.Displays.ContainsKey(tile) || world.Mannequins.GetValueOrDefault(tile) is { Count: > 0 }
            || world.Tanks.GetValueOrDefault(tile) is { Count: > 0 } || world.Towers.GetValueOrDefault(tile) is { Quantity: > 0 };
        if (holds)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotEmpty));
            return true;
        }
        return false;
    }

    /// <summary>Each tick for each player in a world: a death, a checkpoint, the line's phases, the
    /// event's and the run's clocks.</summary>
    private void Watch(Session s, World world)
    {
        ulong now = Time.GetTicksMsec();
        var body = s.Body;
        if (body.DiedAt != s.DiedAt)
        {
            s.DiedAt = body.DiedAt;
            Broadcast(world, new PlayerDied(s.PlayerId, (ushort)Math.Clamp(body.DiedAt.X, 0, ushort.MaxValue),
                (ushort)Math.Clamp(body.DiedAt.Y, 0, ushort.MaxValue)));
        }
        var at = new TileCoord((int)MathF.Floor(body.State.X / TileGrid.TilePixels), (int)MathF.Floor(body.State.Y / TileGrid.TilePixels));
        if (world.Grid.Dimensions.Contains(at) && world.Grid.Properties.IsCheckpoint(world.Grid.Get(at)) && body.Checkpoint != at)
        {
            body.Checkpoint = at;
            Send(s, new CheckpointReached((ushort)at.X, (ushort)at.Y));
            if (s.Run == HauntedRunStatus.Running)
            {
                s.Run = HauntedRunStatus.Won;
                Send(s, new HauntedRunState(s.Run, HauntedRunSeconds, (uint)(now - s.RunStartMs)));
            }
        }
        if (s.Run == HauntedRunStatus.Running && now - s.RunStartMs >= HauntedRunSeconds * 1000UL)
        {
            s.Run = HauntedRunStatus.TimedOut;
            Send(s, new HauntedRunState(s.Run, HauntedRunSeconds, HauntedRunSeconds * 1000U));
        }
        if (s.Fishing is { } line && now >= line.NextMs) NextPhase(s, world, line, now);
        if (world.Event != WorldEventKind.None && now >= world.EventEndsMs)
        {
            world.Event = WorldEventKind.None;
            Broadcast(world, new WorldEventState(WorldEventKind.None, 0));
        }
    }

    /// <summary>A player entering a world is shown what stands in it, and what goes on there.</summary>
    private void ShowObjects(Session s)
    {
        var world = s.World;
        string IdAt(TileCoord t) => world.Grid.Get(t);
        foreach (var (tile, tree) in world.Trees) Send(s, Planted(tile, tree));
        foreach (var (tile, text) in world.Texts.Where(t => _items.Get(IdAt(t.Key)) is { Text: not TileTextKind.None }))
            Send(s, new TileText((ushort)tile.X, (ushort)tile.Y, text));
        foreach (var l in world.Locks.Values) Send(s, LockStateFor(s, l));
        SendWorldAccess(world);
        foreach (var (tile, vend) in world.Vends) Send(s, VendShownFor(tile, vend));
        foreach (var (tile, shown) in world.Displays.Where(d => _items.Get(IdAt(d.Key)) is { Display: true }))
            Send(s, new DisplayShown((ushort)tile.X, (ushort)tile.Y, shown.ItemId, (uint)shown.Weight));
        foreach (var (tile, fish) in world.Tanks.Where(t => _items.Get(IdAt(t.Key)) is { Fishport: true }))
            Send(s, new TankShown((ushort)tile.X, (ushort)tile.Y, fish));
        foreach (var (tile, worn) in world.Mannequins.Where(m => _items.Get(IdAt(m.Key)) is { Mannequin: true }))
            Send(s, new MannequinShown((ushort)tile.X, (ushort)tile.Y, worn));
        foreach (var (tile, text) in world.Texts.Where(t => _items.Get(IdAt(t.Key)) is { Text: TileTextKind.Monitor }))
            Send(s, new MonitorShown((ushort)tile.X, (ushort)tile.Y, Online(text[(text.IndexOf('|') + 1)..]).Any()));
        s.Fishing = null;
        s.Operation = null;
        Send(s, new Season(_options.DevFestival || DateTime.UtcNow.Month is 12 or 1 ? SeasonKind.Winter : SeasonKind.None));
        if (world.Weather.Length > 0) Send(s, new WorldWeather(world.Weather));
        if (RainOf(world) is { } rain) Send(s, rain);
        if (world.Event != WorldEventKind.None)
            Send(s, new WorldEventState(world.Event, (ushort)((world.EventEndsMs - Time.GetTicksMsec()) / 1000)));
        s.Run = WorldNames.BaseOf(world.Name) == WorldNames.HauntedRun ? HauntedRunStatus.Running : HauntedRunStatus.None;
        s.RunStartMs = Time.GetTicksMsec();
        if (s.Run == HauntedRunStatus.Running) Send(s, new HauntedRunState(s.Run, HauntedRunSeconds, 0));
    }

    /// <summary>A body lying or sitting still on a seat block, for the snapshot's flags.</summary>
    private static PlayerFlags Seated(Session p)
    {
        var b = p.Body.State;
        var grid = p.World.Grid;
        var at = new TileCoord((int)MathF.Floor(b.X / TileGrid.TilePixels), (int)MathF.Floor(b.Y / TileGrid.TilePixels));
        if (!b.OnFloor || b.Vx != 0 || !grid.Dimensions.Contains(at)) return 0;
        return grid.Properties.SeatOf(grid.Get(at)) switch
        {
            SeatKind.Lie => PlayerFlags.Lying,
            SeatKind.Sit => PlayerFlags.Sitting,
            _ => 0,
        };
    }

    /// <summary>A tile under a lock the player may not build on, or any tile of a protected world for a player, is refused
    /// (NoAccess); true when it was.</summary>
    private bool LockedOut(Session s, World world, uint sequence, TileCoord tile)
    {
        // Crust gives way to anyone, under any lock.
        if (_items.Get(world.Grid.Get(tile)) is { Crust: true }
            || MayBuild(s, world, tile) && (world.Mode != 1 || s.Bypass || Rank(s) > StaffRole.Player)) return false;
        Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
        return true;
    }

    // ---- Shared pieces ---------------------------------------------------------------------------

    private bool Give(Session s, string itemId, int quantity)
    {
        if (s.Account.Inventory.PlanAdd(itemId, quantity) is not { } plan) return false;
        ChangeInventory(s, plan);
        return true;
    }

    private bool Take(Session s, int slot, int quantity)
    {
        if (s.Account.Inventory.PlanRemove(slot, quantity) is not { } change) return false;
        ChangeInventory(s, new[] { change });
        return true;
    }

    /// <summary>The first bag slot whose item passes the test.</summary>
    private int? SlotOf(Session s, Func<ItemDefinition, bool> test)
    {
        var inventory = s.Account.Inventory;
        for (int i = 0; i < inventory.Capacity; i++)
            if (inventory[i] is { } stack && _items.Get(stack.ItemId) is { } def && test(def)) return i;
        return null;
    }

    private IEnumerable<Session> Online(string name) =>
        _sessions.Values.Where(x => x.Account is { } a && string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));

    private static bool IsOwner(Session s, string owner) => string.Equals(owner, s.Account.Name, StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the player may build at the tile by the locks over it (any, with /bypass).</summary>
    private static bool MayBuild(Session s, World world, TileCoord tile) =>
        s.Bypass || world.LockOver(tile) is not { } l || l.Public || l.Has(s.Account.Name);

    /// <summary>Puts the held block on an empty tile, as plain placing does; false (refused) when it can't go there.</summary>
    private bool Placed(Session s, World world, uint sequence, int slot, ItemDefinition def, TileCoord tile)
    {
        if (world.Grid.Get(tile) is not null
            || world.Grid.Properties.IsSolid(def.Id) && InWorld(world).Any(p => Covers(p, tile)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.TileOccupied));
            return false;
        }
        Broadcast(world, world.Change(tile, TileLayer.Foreground, def.Id));
        Take(s, slot, 1);
        Counted(s, Stat.Places, def.Rarity);
        return true;
    }

    /// <summary>The hits a tile takes, counted as plain breaking counts them; true on the hit that breaks it.</summary>
    private bool Broken(Session s, World world, TileCoord tile, ItemDefinition def)
    {
        ulong now = Time.GetTicksMsec();
        if (!world.Hits.TryGetValue(tile, out var damage) || damage.Id != def.Id || damage.Layer != TileLayer.Foreground
            || now - damage.LastMs > (ulong)SharedRules.DamageDecay.TotalMilliseconds)
            world.Hits[tile] = damage = new Damage { Id = def.Id, Layer = TileLayer.Foreground };
        damage.Hits++;
        damage.LastMs = now;
        int needed = Gear.From(_items, s.Account.Worn).HitsNeeded(def);
        if (damage.Hits < needed)
        {
            Send(s, new TileHit((ushort)tile.X, (ushort)tile.Y, (byte)damage.Hits, (byte)needed));
            return false;
        }
        world.Hits.Remove(tile);
        return true;
    }

    /// <summary>What a tile kept from a thing that no longer stands there goes before something new is put down.</summary>
    private void Forget(World world, TileCoord tile)
    {
        if (world.Texts.Remove(tile)) Broadcast(world, new TileText((ushort)tile.X, (ushort)tile.Y, ""));
        if (world.Displays.Remove(tile)) Broadcast(world, new DisplayShown((ushort)tile.X, (ushort)tile.Y, ""));
        if (world.Mannequins.Remove(tile)) Broadcast(world, new MannequinShown((ushort)tile.X, (ushort)tile.Y, Array.Empty<string>()));
        if (world.Tanks.Remove(tile)) Broadcast(world, new TankShown((ushort)tile.X, (ushort)tile.Y, Array.Empty<WireFish>()));
        world.Vends.Remove(tile);
        world.Boards.Remove(tile);
        world.Towers.Remove(tile);
    }

    /// <summary>Leaves this world for another: the client joins the one named.</summary>
    private void MoveTo(Session s, string worldName)
    {
        Send(s, new WorldTransfer(worldName));
        LeaveWorld(s);
        Send(s, new LeftWorld(LeftWorldReason.Moved));
    }

    // ---- Locks -----------------------------------------------------------------------------------

    private void PlaceLock(Session s, World world, uint sequence, int slot, ItemDefinition def, TileCoord tile)
    {
        if (WorldNames.Splits(WorldNames.BaseOf(world.Name)) || WorldNames.IsEventWorld(world.Name) || world.Name == WorldNames.Jail || world.Mode == 2)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        if (def.LockWorld ? world.Realm is not null : world.Locks.Values.Any(l => !l.Realm && l.Tiles.Contains(tile)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.AlreadyLocked));
            return;
        }
        if (!Placed(s, world, sequence, slot, def, tile)) return;
        var placed = new PlacedLock { At = tile, ItemId = def.Id, Owner = s.Account.Name, Realm = def.LockWorld };
        world.Locks[tile] = placed;
        if (!placed.Realm) placed.Tiles = Claim(world, placed, def.LockTiles);
        foreach (var p in InWorld(world)) Send(p, LockStateFor(p, placed));
        if (placed.Realm) SendWorldAccess(world);
    }

    /// <summary>The tiles an area lock claims: spreading from its own tile to the neighbours of what it has,
    /// nearest first, past no other lock's tiles; with only-blocks on, through tiles that hold something.</summary>
    private static List<TileCoord> Claim(World world, PlacedLock l, int count)
    {
        var taken = world.Locks.Values.Where(o => o != l && !o.Realm).SelectMany(o => o.Tiles).ToHashSet();
        var tiles = new List<TileCoord> { l.At };
        var seen = new HashSet<TileCoord> { l.At };
        var next = new Queue<TileCoord>();
        next.Enqueue(l.At);
        while (next.Count > 0 && tiles.Count < count)
        {
            var t = next.Dequeue();
            foreach (var n in new[] { new TileCoord(t.X, t.Y - 1), new TileCoord(t.X - 1, t.Y), new TileCoord(t.X + 1, t.Y), new TileCoord(t.X, t.Y + 1) })
            {
                if (tiles.Count >= count || !world.Grid.Dimensions.Contains(n) || !seen.Add(n) || taken.Contains(n)) continue;
                if (l.OnlyBlocks && world.Grid.Get(n) is null && world.Grid.GetBackground(n) is null) continue;
                tiles.Add(n);
                next.Enqueue(n);
            }
        }
        return tiles;
    }

    private static LockState LockStateFor(Session p, PlacedLock l) =>
        new((ushort)l.At.X, (ushort)l.At.Y, l.ItemId, l.Owner, l.Public, l.Realm,
            l.Tiles.Select(t => ((ushort)t.X, (ushort)t.Y)).ToList(), l.Has(p.Account.Name));

    private static LockInfo LockInfoFor(Session p, PlacedLock l) =>
        new((ushort)l.At.X, (ushort)l.At.Y, l.ItemId, l.Owner, l.Public, l.Realm,
            (ushort)(l.Realm ? World.Width * World.Height : l.Tiles.Count), l.Owns(p.Account.Name), l.Has(p.Account.Name),
            l.Has(p.Account.Name) ? l.Access.ToList() : Array.Empty<string>(), l.OnlyBlocks);

    /// <summary>Who in the world may build under its world lock, and its owner; nobody without one.</summary>
    private void SendWorldAccess(World world)
    {
        var realm = world.Realm;
        var players = InWorld(world).ToList();
        var access = new WorldAccess(realm is null ? Array.Empty<uint>() : players.Where(p => realm.Has(p.Account.Name)).Select(p => p.PlayerId).ToList(),
            players.FirstOrDefault(p => realm?.Owns(p.Account.Name) == true)?.PlayerId ?? 0);
        foreach (var p in players) Send(p, access);
        foreach (var p in players) SendGatePasses(p);
    }

    private PlacedLock OwnLock(Session s, World world, uint sequence, ushort x, ushort y)
    {
        if (world.Locks.GetValueOrDefault(new TileCoord(x, y)) is { } l && l.Owns(s.Account.Name)) return l;
        Send(s, new ActionRejected(sequence, RejectReason.NotYourLock));
        return null;
    }

    /// <summary>Everyone sees the lock as it is now; the one who changed it gets its panel again.</summary>
    private void LockChanged(Session s, World world, PlacedLock l)
    {
        foreach (var p in InWorld(world)) Send(p, LockStateFor(p, l));
        if (l.Realm) SendWorldAccess(world);
        if (s is not null) Send(s, LockInfoFor(s, l));
    }

    private void LockAccess(Session s, World world, uint sequence, LockAccessRequest r)
    {
        if (world.Locks.GetValueOrDefault(new TileCoord(r.X, r.Y)) is not { } l)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        // Leaving: a name-less Remove, or Leave, takes the asker off the list.
        if (r.Op == LockAccessOp.Leave || r.Op == LockAccessOp.Remove && r.PlayerName.Length == 0)
        {
            l.Access.RemoveAll(n => string.Equals(n, s.Account.Name, StringComparison.OrdinalIgnoreCase));
            LockChanged(s, world, l);
            return;
        }
        if (!l.Owns(s.Account.Name))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotYourLock));
            return;
        }
        if (r.Op == LockAccessOp.Remove)
        {
            l.Access.RemoveAll(n => string.Equals(n, r.PlayerName, StringComparison.OrdinalIgnoreCase));
            LockChanged(s, world, l);
            return;
        }
        if (_accounts.Find(r.PlayerName) is not { } member || l.Has(member.Name))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoSuchPlayer));
            return;
        }
        if (l.Access.Count >= MaxAccessNames)
        {
            Send(s, new ActionRejected(sequence, RejectReason.AccessListFull));
            return;
        }
        // The player is asked; the access is theirs once they accept.
        member.Offers.RemoveAll(o => o.Lock == l);
        member.Offers.Add(new AccessOffer(Guid.NewGuid(), world, l));
        foreach (var p in Online(member.Name)) Send(p, OffersOf(member));
    }

    private static AccessOffers OffersOf(Account a) =>
        new(a.Offers.Select(o => new AccessOfferInfo(o.Id, o.Lock.Owner, o.World.Name, o.Lock.ItemId)).ToList());

    private void AnswerOffer(Session s, Guid id, bool accept)
    {
        var offer = s.Account.Offers.FirstOrDefault(o => o.Id == id);
        if (offer is null) return;
        s.Account.Offers.Remove(offer);
        Send(s, OffersOf(s.Account));
        var (world, l) = (offer.World, offer.Lock);
        if (!accept || world.Locks.GetValueOrDefault(l.At) != l || l.Has(s.Account.Name)) return;
        l.Access.Add(s.Account.Name);
        var granted = new LockAccessGranted(world.Name, l.Owner, s.Account.Name);
        foreach (var p in Online(l.Owner).Append(s).Distinct()) Send(p, granted);
        foreach (var p in InWorld(world)) Send(p, LockStateFor(p, l));
        if (l.Realm) SendWorldAccess(world);
        foreach (var owner in Online(l.Owner).Where(o => o.World == world)) Send(owner, LockInfoFor(owner, l));
    }

    // ---- Vending machines ------------------------------------------------------------------------

    private static VendShown VendShownFor(TileCoord tile, Vend v) =>
        new((ushort)tile.X, (ushort)tile.Y, v.ItemId, v.Stock > 0, v.Stock > 0 && v.Price > 0);

    private static VendInfo VendInfoFor(Session s, ushort x, ushort y, Vend v) =>
        new(x, y, v.Owner, IsOwner(s, v.Owner), v.ItemId, (ushort)v.Stock, v.PerLock, (ushort)v.Price, (uint)v.Earnings);

    private Vend OwnVend(Session s, World world, uint sequence, ushort x, ushort y)
    {
        if (world.Vends.GetValueOrDefault(new TileCoord(x, y)) is { } v && IsOwner(s, v.Owner)) return v;
        Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
        return null;
    }

    private void VendChanged(Session s, World world, ushort x, ushort y, Vend v)
    {
        Send(s, VendInfoFor(s, x, y, v));
        Broadcast(world, VendShownFor(new TileCoord(x, y), v));
    }

    private void StockVend(Session s, World world, uint sequence, VendStock r)
    {
        if (OwnVend(s, world, sequence, r.X, r.Y) is not { } v) return;
        if (s.Account.Inventory[r.Slot] is not { } stack || r.Quantity < 1 || stack.Quantity < r.Quantity)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InvalidQuantity));
            return;
        }
        if (_items.Get(stack.ItemId) is not { Tradeable: true, Weighed: false } || stack.ItemId == RealmLockId)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotTradeable));
            return;
        }
        if (v.Stock > 0 && v.ItemId != stack.ItemId)
        {
            Send(s, new ActionRejected(sequence, RejectReason.VendOtherItem));
            return;
        }
        Take(s, r.Slot, r.Quantity);
        v.ItemId = stack.ItemId;
        v.Stock += r.Quantity;
        VendChanged(s, world, r.X, r.Y, v);
    }

    private void BuyFromVend(Session s, World world, uint sequence, VendBuy r)
    {
        if (world.Vends.GetValueOrDefault(new TileCoord(r.X, r.Y)) is not { } v)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        RejectReason? refusal =
            v.Price == 0 || v.ItemId.Length == 0 ? RejectReason.NotForSale
            : v.ItemId != r.ItemId || v.PerLock != r.PerLock || v.Price != r.Price ? RejectReason.VendPriceChanged
            : r.Quantity < 1 || v.PerLock && r.Quantity % v.Price != 0 ? RejectReason.InvalidQuantity
            : r.Quantity > v.Stock ? RejectReason.VendSoldOut
            : null;
        int cost = v.PerLock ? r.Quantity / Math.Max(1, v.Price) : r.Quantity * v.Price;
        var wallet = SlotOf(s, i => i.Id == RealmLockId);
        if (refusal is null && (wallet is null || s.Account.Inventory[wallet.Value]!.Value.Quantity < cost))
            refusal = RejectReason.NotEnoughLocks;
        if (refusal is { } why)
        {
            Send(s, new ActionRejected(sequence, why));
            return;
        }
        if (s.Account.Inventory.PlanExchange(new[] { (wallet.Value, cost) }, v.ItemId, r.Quantity) is not { } plan)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
            return;
        }
        ChangeInventory(s, plan);
        v.Stock -= r.Quantity;
        v.Earnings += cost;
        VendChanged(s, world, r.X, r.Y, v);
        foreach (var owner in Online(v.Owner).Where(o => o.World == world && o != s)) Send(owner, VendInfoFor(owner, r.X, r.Y, v));
    }

    // ---- Texts, boards, display cases, mannequins, gates, monitors ----------------------------------

    private void SetText(Session s, World world, uint sequence, TileTextSet r)
    {
        var tile = new TileCoord(r.X, r.Y);
        var kind = _items.Get(world.Grid.Get(tile))?.Text ?? TileTextKind.None;
        var text = r.Text.Trim();
        if (kind is not (TileTextKind.Sign or TileTextKind.Door))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        string saved = text.Length == 0 ? "" : kind == TileTextKind.Door ? WorldNames.Normalize(text) : ChatText.Clean(text);
        if (saved is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.BadText));
            return;
        }
        if (saved.Length == 0) world.Texts.Remove(tile);
        else world.Texts[tile] = saved;
        Broadcast(world, new TileText(r.X, r.Y, saved));
    }

    private bool ManagesBoard(Session s, World world, Board board, ushort x, ushort y) =>
        IsOwner(s, board.Owner) || world.LockOver(new TileCoord(x, y))?.Owns(s.Account.Name) == true
        || s.Account.Role >= StaffRole.Moderator;

    private BoardState BoardFor(Session s, World world, ushort x, ushort y, Board board) =>
        new(x, y, board.Closed, ManagesBoard(s, world, board, x, y), board.Notes.ToList());

    private void BoardChanged(World world, ushort x, ushort y, Board board)
    {
        foreach (var p in InWorld(world)) Send(p, BoardFor(p, world, x, y, board));
    }

    private void PutOnDisplay(Session s, World world, uint sequence, TileCoord tile, byte slot)
    {
        if (_items.Get(world.Grid.Get(tile)) is not { Display: true })
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        if (world.Displays.ContainsKey(tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.DisplayFull));
            return;
        }
        if (s.Account.Inventory[slot] is not { } stack || _items.Get(stack.ItemId) is { StaysInBag: true })
        {
            Send(s, new ActionRejected(sequence, s.Account.Inventory[slot] is null ? RejectReason.NothingThere : RejectReason.Bound));
            return;
        }
        Take(s, slot, 1);
        world.Displays[tile] = (stack.ItemId, stack.Weight);
        Broadcast(world, new DisplayShown((ushort)tile.X, (ushort)tile.Y, stack.ItemId, (uint)stack.Weight));
    }

    private void TakeFromDisplay(Session s, World world, uint sequence, TileCoord tile)
    {
        if (!world.Displays.TryGetValue(tile, out var shown))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        if (s.Account.Inventory.PlanAdd(new ItemStack(shown.ItemId, 1, shown.Weight)) is not { } plan)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
            return;
        }
        ChangeInventory(s, plan);
        world.Displays.Remove(tile);
        Broadcast(world, new DisplayShown((ushort)tile.X, (ushort)tile.Y, ""));
    }

    /// <summary>Puts a piece of clothing on the mannequin; what it wore in that slot comes back to the bag.</summary>
    private void Dress(Session s, World world, uint sequence, TileCoord tile, byte slot)
    {
        if (_items.Get(world.Grid.Get(tile)) is not { Mannequin: true })
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        if (s.Account.Inventory[slot] is not { } stack || _items.Get(stack.ItemId) is not { Wear: { } wear } piece)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotWearable));
            return;
        }
        var worn = world.Mannequins.TryGetValue(tile, out var list) ? list : world.Mannequins[tile] = new List<string>();
        var off = worn.FirstOrDefault(id => _items.Get(id)?.Wear?.Slot == wear.Slot);
        var changes = s.Account.Inventory.PlanRemove(slot, 1) is { } removed ? new List<SlotChange> { removed } : null;
        if (changes is null) return;
        if (off is not null)
        {
            var after = s.Account.Inventory.Copy();
            after.Apply(changes);
            if (after.PlanAdd(off, 1) is not { } back)
            {
                Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
                return;
            }
            changes = changes.Concat(back).GroupBy(c => c.Slot).Select(g => g.Last()).ToList();
            worn.Remove(off);
        }
        ChangeInventory(s, changes);
        worn.Add(piece.Id);
        // The last one of something worn goes on the mannequin off the player.
        if (s.Account.Worn.Contains(piece.Id) && !s.Account.Inventory.Snapshot().Any(c => c.Stack?.ItemId == piece.Id))
        {
            s.Account.Worn.Remove(piece.Id);
            Dressed(s, world);
        }
        Broadcast(world, new MannequinShown((ushort)tile.X, (ushort)tile.Y, worn.ToList()));
    }

    /// <summary>A gate opens or shuts for whoever may build there: its other form takes the tile.</summary>
    private void ToggleGate(Session s, World world, uint sequence, TileCoord tile)
    {
        if (_items.Get(world.Grid.Get(tile)) is not { } gate || (gate.Gate ?? gate.VariantOf) is not { } other || _items.Get(other) is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        Broadcast(world, world.Change(tile, TileLayer.Foreground, other));
        foreach (var p in InWorld(world)) SendGatePasses(p);
    }

    /// <summary>The gate tiles this player may walk through: those where they may build.</summary>
    private void SendGatePasses(Session p)
    {
        var world = p.World;
        var passes = new HashSet<TileCoord>();
        for (int y = 0; y < World.Height; y++)
        for (int x = 0; x < World.Width; x++)
        {
            var t = new TileCoord(x, y);
            if (world.Grid.Properties.IsGate(world.Grid.Get(t)) && MayBuild(p, world, t)) passes.Add(t);
        }
        p.Body.MayPassGate = (x, y) => passes.Contains(new TileCoord(x, y));
        Send(p, new GatePasses(passes.Select(t => ((ushort)t.X, (ushort)t.Y)).ToList()));
    }

    // ---- Bell towers, item rain and weather, Fishports ----------------------------------------------

    private static BellTowerShown TowerShown(ushort x, ushort y, Tower t)
    {
        ulong now = Time.GetTicksMsec();
        return new(x, y, t.ItemId, (uint)t.Quantity, t.ReadyAtMs > now ? (uint)((t.ReadyAtMs - now + 999) / 1000) : 0);
    }

    private Tower OwnTower(Session s, World world, uint sequence, ushort x, ushort y)
    {
        if (world.Towers.GetValueOrDefault(new TileCoord(x, y)) is { } t && IsOwner(s, t.Owner)) return t;
        Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
        return null;
    }

    /// <summary>The bell gathers every pile of its item lying in the world.</summary>
    private void RingTower(Session s, World world, uint sequence, ushort x, ushort y, Tower tower)
    {
        if (tower.ItemId.Length == 0 || tower.ReadyAtMs > Time.GetTicksMsec())
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotReady));
            return;
        }
        var piles = world.Drops.Values.Where(d => d.ItemId == tower.ItemId).ToList();
        foreach (var d in piles)
        {
            if (tower.Quantity + d.Quantity > BellTowerShown.MaxQuantity) break;
            tower.Quantity += d.Quantity;
            world.Drops.Remove(d.Id);
            Broadcast(world, new DropRemoved(d.Id, DropRemovedReason.Merged));
        }
        tower.ReadyAtMs = Time.GetTicksMsec() + BellTowerWaitSeconds * 1000UL;
        Broadcast(world, new BellTowerRang(x, y, tower.ItemId,
            piles.Select(d => ((ushort)(d.X / TileGrid.TilePixels), (ushort)(d.Y / TileGrid.TilePixels))).ToList()));
        Send(s, TowerShown(x, y, tower));
    }

    /// <summary>The item a rain machine's text names, with its speeds ("item|fall|spin").</summary>
    private static (string Item, byte Fall, byte Spin) RainSettings(string text, string machine) =>
        text?.Split('|') is [var item, var f, var sp] && byte.TryParse(f, out var fall) && byte.TryParse(sp, out var spin)
            ? (item, fall, spin) : (machine, (byte)3, (byte)3);

    /// <summary>The sky's rain while a rain machine's weather is on.</summary>
    private ItemRainSky RainOf(World world)
    {
        if (world.Weather.Length == 0) return null;
        for (int y = 0; y < World.Height; y++)
        for (int x = 0; x < World.Width; x++)
        {
            var tile = new TileCoord(x, y);
            if (_items.Get(world.Grid.Get(tile)) is not { Text: TileTextKind.ItemRain } machine || machine.Weather != world.Weather) continue;
            var (item, fall, spin) = RainSettings(world.Texts.GetValueOrDefault(tile), machine.Id);
            return new ItemRainSky(item, fall, spin);
        }
        return null;
    }

    private void SetItemRain(Session s, World world, uint sequence, ItemRainSet r)
    {
        var tile = new TileCoord(r.X, r.Y);
        if (_items.Get(world.Grid.Get(tile)) is not { Text: TileTextKind.ItemRain } machine || !MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        var item = r.Slot == ItemRainSet.KeepItem ? RainSettings(world.Texts.GetValueOrDefault(tile), machine.Id).Item
            : s.Account.Inventory[r.Slot]?.ItemId;
        if (item is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        byte fall = Math.Clamp(r.Fall, ItemRainSet.MinSpeed, ItemRainSet.MaxSpeed), spin = Math.Clamp(r.Spin, ItemRainSet.MinSpeed, ItemRainSet.MaxSpeed);
        world.Texts[tile] = $"{item}|{fall}|{spin}";
        Broadcast(world, new TileText(r.X, r.Y, world.Texts[tile]));
        var sky = new ItemRainSky(item, fall, spin);
        if (machine.Weather == world.Weather) Broadcast(world, sky);
        else Send(s, sky);
    }

    /// <summary>A weather machine turns its weather on, or off again.</summary>
    private void ToggleWeather(Session s, World world, uint sequence, TileCoord tile)
    {
        if (_items.Get(world.Grid.Get(tile)) is not { Weather: { } weather } || !MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoAccess));
            return;
        }
        world.Weather = world.Weather == weather ? "" : weather;
        Broadcast(world, new WorldWeather(world.Weather));
        if (RainOf(world) is { } rain) Broadcast(world, rain);
    }

    private void PutInTank(Session s, World world, uint sequence, int slot, ItemStack fish, TileCoord tile)
    {
        var tank = world.Tanks.TryGetValue(tile, out var list) ? list : world.Tanks[tile] = new List<WireFish>();
        if (!MayBuild(s, world, tile) || world.LockOver(tile) is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotWorldOwner));
            return;
        }
        if (tank.Count >= SharedRules.TankMaxFish || tank.Sum(f => (long)f.Weight) + fish.Weight > SharedRules.TankMaxWeight)
        {
            Send(s, new ActionRejected(sequence, RejectReason.TargetFull));
            return;
        }
        Take(s, slot, 1);
        tank.Add(new WireFish(fish.ItemId, (uint)fish.Weight));
        Broadcast(world, new TankShown((ushort)tile.X, (ushort)tile.Y, tank.ToList()));
    }

    private void TakeFromTank(Session s, World world, uint sequence, TankTake r)
    {
        var tile = new TileCoord(r.X, r.Y);
        if (!world.Tanks.TryGetValue(tile, out var tank) || tank.IndexOf(new WireFish(r.ItemId, r.Weight)) is var i && i < 0)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (!MayBuild(s, world, tile))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotWorldOwner));
            return;
        }
        if (s.Account.Inventory.PlanAdd(new ItemStack(r.ItemId, 1, (int)r.Weight)) is not { } plan)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
            return;
        }
        ChangeInventory(s, plan);
        tank.RemoveAt(i);
        Broadcast(world, new TankShown(r.X, r.Y, tank.ToList()));
    }

    // ---- World-name deeds ------------------------------------------------------------------------

    /// <summary>A Clean Slate makes a new world of that name and takes the player there; a World Swap
    /// Deed trades names between this world and another, both under the player's world lock.</summary>
    private void UseWorldName(Session s, World world, uint sequence, WorldNameItemUse r)
    {
        var tool = s.Account.Inventory[r.Slot] is { } held ? _items.Get(held.ItemId)?.Tool : null;
        if (tool is not (ToolEffect.CleanSlate or ToolEffect.WorldSwap))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        var name = WorldNames.Normalize(r.Name);
        if (name is null || !WorldNames.PlayersMayMake(name) || WorldNames.Splits(name) || WorldNames.IsEventWorld(name))
        {
            Send(s, new ActionRejected(sequence, RejectReason.BadText));
            return;
        }
        var existing = _worlds.All.FirstOrDefault(w => w.Name == name);
        if (tool == ToolEffect.CleanSlate)
        {
            if (existing is not null)
            {
                Send(s, new ActionRejected(sequence, RejectReason.AlreadyLocked));
                return;
            }
            Take(s, r.Slot, 1);
            _worlds.Get(name);
            MoveTo(s, name);
            return;
        }
        if (existing is null || existing == world || world.Realm?.Owns(s.Account.Name) != true || existing.Realm?.Owns(s.Account.Name) != true)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotWorldOwner));
            return;
        }
        Take(s, r.Slot, 1);
        SwapWorlds(world, existing);
        foreach (var p in InWorld(world).Concat(InWorld(existing)).ToList()) MoveTo(p, p.World.Name);
    }

    /// <summary>Two worlds trade everything they hold, so each name now leads to what the other held.</summary>
    private static void SwapWorlds(World a, World b)
    {
        for (int y = 0; y < World.Height; y++)
        for (int x = 0; x < World.Width; x++)
        {
            var t = new TileCoord(x, y);
            var (front, back) = (a.Grid.Get(t), a.Grid.GetBackground(t));
            a.Grid.Set(t, b.Grid.Get(t));
            a.Grid.SetBackground(t, b.Grid.GetBackground(t));
            b.Grid.Set(t, front);
            b.Grid.SetBackground(t, back);
        }
        Swap(a.Locks, b.Locks);
        Swap(a.Texts, b.Texts);
        Swap(a.Vends, b.Vends);
        Swap(a.Boards, b.Boards);
        Swap(a.Displays, b.Displays);
        Swap(a.Towers, b.Towers);
        Swap(a.Tanks, b.Tanks);
        Swap(a.Mannequins, b.Mannequins);
        Swap(a.Trees, b.Trees);
        (a.Weather, b.Weather) = (b.Weather, a.Weather);
        a.Hits.Clear();
        b.Hits.Clear();

        static void Swap<T>(Dictionary<TileCoord, T> x, Dictionary<TileCoord, T> y)
        {
            var keep = x.ToList();
            x.Clear();
            foreach (var (k, v) in y) x[k] = v;
            y.Clear();
            foreach (var (k, v) in keep) y[k] = v;
        }
    }

    // ---- Gardening -------------------------------------------------------------------------------

    private TreePlanted Planted(TileCoord tile, Tree tree) =>
        new((ushort)tile.X, (ushort)tile.Y, tree.SeedId, tree.GrowMs, tree.RemainingMs(Time.GetTicksMsec()), (byte)tree.Fruit);

    /// <summary>A seed plants a tree on an empty tile over solid ground, or splices into a young tree;
    /// growth mist hurries a tree along.</summary>
    private void Garden(Session s, World world, uint sequence, int slot, ItemDefinition used, TileCoord tile)
    {
        ulong now = Time.GetTicksMsec();
        if (world.Trees.TryGetValue(tile, out var tree))
        {
            if (tree.RemainingMs(now) == 0)
            {
                Send(s, new ActionRejected(sequence, RejectReason.TreeGrown));
                return;
            }
            if (used.GrowthMist is { } seconds)
            {
                tree.PlantedMs -= (ulong)Math.Min(seconds * 1000L, tree.RemainingMs(now));
                Take(s, slot, 1);
                Broadcast(world, new TreeMisted((ushort)tile.X, (ushort)tile.Y, (uint)seconds));
                Broadcast(world, Planted(tile, tree));
                return;
            }
            if (tree.Spliced)
            {
                Send(s, new ActionRejected(sequence, RejectReason.AlreadySpliced));
                return;
            }
            if (Spliced(tree.SeedId, used.Id) is not { } made || _items.Get(made) is null)
            {
                Send(s, new ActionRejected(sequence, RejectReason.NoRecipe));
                return;
            }
            Take(s, slot, 1);
            tree.SeedId = made;
            tree.Spliced = true;
            Broadcast(world, Planted(tile, tree));
            Send(s, new SpliceResult(made));
            Discovered(s, made);
            return;
        }
        if (used.Kind != ItemKind.Seed || used.Grows is null) 
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        if (world.Grid.Get(tile) is not null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.TileOccupied));
            return;
        }
        var below = new TileCoord(tile.X, tile.Y + 1);
        var ground = world.Grid.Dimensions.Contains(below) ? world.Grid.Get(below) : null;
        if (!world.Grid.Properties.IsSolid(ground) && !world.Grid.Properties.IsPlatform(ground))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NeedsGround));
            return;
        }
        Forget(world, tile);
        Take(s, slot, 1);
        long grow = (used.GrowSeconds ?? TreeGrowSeconds) * 1000L / (_options.DevFastGrowth ? 10 : 1);
        world.Trees[tile] = tree = new Tree
        {
            SeedId = used.Id, PlantedMs = now, GrowMs = grow, Fruit = _random.Next(1, (used.HarvestMax ?? TreeHarvestMax) + 1),
        };
        Broadcast(world, Planted(tile, tree));
        Counted(s, Stat.Plants, used.Rarity);
    }

    /// <summary>A grown tree gives its crop (and maybe its seed back) at the first punch; a young one is cut
    /// down after a few.</summary>
    private void HitTree(Session s, World world, uint sequence, TileCoord tile, Tree tree)
    {
        var seed = _items.Get(tree.SeedId);
        bool grown = tree.RemainingMs(Time.GetTicksMsec()) == 0;
        if (!grown)
        {
            var young = new ItemDefinition(tree.SeedId, "tree", ItemKind.Block, 1, 1, 3, true, false, null, null, 0);
            if (!Broken(s, world, tile, young)) return;
        }
        world.Trees.Remove(tile);
        world.Hits.Remove(tile);
        Broadcast(world, new TreeRemoved((ushort)tile.X, (ushort)tile.Y, grown ? TreeRemovedReason.Harvested : TreeRemovedReason.Cut));
        if (!grown) return;
        Counted(s, Stat.Harvests, seed?.Rarity ?? 0);
        float x = tile.X * TileGrid.TilePixels + 16f, y = tile.Y * TileGrid.TilePixels + 16f;
        if (seed?.Grows is { } crop && _items.Get(crop) is not null)
            Broadcast(world, Spawned(world.AddDrop(crop, tree.Fruit, x - 6f, y)));
        if (_items.Get(tree.SeedId) is not null && _random.NextDouble() < (seed?.SeedReturn ?? 0.5))
            Broadcast(world, Spawned(world.AddDrop(tree.SeedId, 1, x + 6f, y)));
    }

    // ---- Fishing ---------------------------------------------------------------------------------

    /// <summary>Bait cast into water, as far as the worn rod reaches: the line goes out and the phases
    /// follow on the clock.</summary>
    private void CastLine(Session s, World world, uint sequence, int slot, TileCoord tile)
    {
        int reach = s.Account.Worn.Select(id => _items.Get(id)?.Wear?.FishingReach ?? 0).DefaultIfEmpty(0).Max();
        if (s.Fishing is not null || reach == 0 || !world.Grid.Properties.IsSwim(world.Grid.Get(tile)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        var at = BodyTile(s);
        if (Math.Max(Math.Abs(tile.X - at.X), Math.Abs(tile.Y - at.Y)) > reach)
        {
            Send(s, new ActionRejected(sequence, RejectReason.OutOfRange));
            return;
        }
        Take(s, slot, 1);
        s.Fishing = new Cast { Phase = FishingPhase.Cast, At = tile, NextMs = Time.GetTicksMsec() + 600 };
        ShowLine(s, world);
    }

    private void ShowLine(Session s, World world) =>
        Broadcast(world, new FishingShown(s.PlayerId, s.Fishing?.Phase ?? FishingPhase.None,
            (ushort)(s.Fishing?.At.X ?? 0), (ushort)(s.Fishing?.At.Y ?? 0)));

    private void NextPhase(Session s, World world, Cast line, ulong now)
    {
        switch (line.Phase)
        {
            case FishingPhase.Cast:
                (line.Phase, line.NextMs) = (FishingPhase.Waiting, now + (ulong)_random.Next(1000, 2500));
                break;
            case FishingPhase.Waiting:
                (line.Phase, line.NextMs) = (FishingPhase.Nibble, now + 700);
                break;
            case FishingPhase.Nibble:
                (line.Phase, line.NextMs) = (FishingPhase.Bite, now + 2500);
                break;
            case FishingPhase.Reeling:
                Land(s);
                s.Fishing = null;
                break;
            default: // the bite went unanswered: the fish is gone
                s.Fishing = null;
                break;
        }
        ShowLine(s, world);
    }

    /// <summary>Reeling in on a bite lands the fish; any sooner brings the line in empty.</summary>
    private void Reel(Session s, World world)
    {
        if (s.Fishing is not { } line || line.Phase == FishingPhase.Reeling) return;
        if (line.Phase == FishingPhase.Bite) (line.Phase, line.NextMs) = (FishingPhase.Reeling, Time.GetTicksMsec() + 600);
        else s.Fishing = null;
        ShowLine(s, world);
    }

    /// <summary>A fish of the catalog's, commoner tiers more often, weighing what its tier runs to.</summary>
    private void Land(Session s)
    {
        var fish = _items.Items.Where(i => i.Fish is not null).ToList();
        if (fish.Count == 0) return;
        var weights = fish.Select(f => 7 - (int)f.Fish!.Value).ToList();
        int roll = _random.Next(weights.Sum()), at = 0;
        while (roll >= weights[at]) roll -= weights[at++];
        var caught = fish[at];
        int weight = FishWeightOf(caught.Fish!.Value, _random);
        if (s.Account.Inventory.PlanAdd(new ItemStack(caught.Id, 1, weight)) is not { } plan)
        {
            Send(s, new ActionRejected(0, RejectReason.InventoryFull));
            return;
        }
        CountCatch(caught.Id, weight);
        ChangeInventory(s, plan);
        Send(s, new FishCaught(caught.Id, (uint)weight));
        Counted(s, Stat.Fish, caught.Rarity);
    }

    /// <summary>A catch's weight in hundredths of a pound: each tier up doubles the range.</summary>
    private static int FishWeightOf(FishTier tier, Random random)
    {
        int low = 25 << ((int)tier - 1);
        return Math.Min(ItemStack.MaxWeight, random.Next(low, low * 4 + 1));
    }

    // ---- Snowballs and events --------------------------------------------------------------------

    private void ThrowSnowball(Session s, World world, uint sequence, int slot, TileCoord tile)
    {
        var body = s.Body.State;
        float x = tile.X * TileGrid.TilePixels + 16f, y = tile.Y * TileGrid.TilePixels + 16f;
        if ((x - body.X) * (x - body.X) + (y - body.Y) * (y - body.Y) > SharedRules.SnowballRange * SharedRules.SnowballRange)
        {
            Send(s, new ActionRejected(sequence, RejectReason.OutOfRange));
            return;
        }
        Take(s, slot, 1);
        var hit = InWorld(world).FirstOrDefault(p => p != s && Covers(p, tile));
        Broadcast(world, new SnowballThrown(s.PlayerId, x, y, hit?.PlayerId ?? 0));
    }

    /// <summary>The Event Horn starts the event it names, one at a time in a world.</summary>
    private void BlowHorn(Session s, World world, uint sequence, string name)
    {
        if (WorldEvents.Parse(name) is not { } kind)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InvalidCommand));
            return;
        }
        if (world.Event != WorldEventKind.None)
        {
            Send(s, new ActionRejected(sequence, RejectReason.EventBusy));
            return;
        }
        if (SlotOf(s, i => i.Tool == ToolEffect.Horn) is { } horn) Take(s, horn, 1);
        var lasts = WorldEvents.Duration(kind);
        world.Event = kind;
        world.EventEndsMs = Time.GetTicksMsec() + (ulong)lasts.TotalMilliseconds;
        Broadcast(world, new WorldEventState(kind, (ushort)lasts.TotalSeconds));
        Broadcast(world, new SystemMessage(SystemMessageKind.WorldEvent, $"{s.Account.Name} blew the Event Horn: {WorldEvents.Blurb(kind)}"));
    }

    // ---- Surgery ---------------------------------------------------------------------------------

    /// <summary>What each case brings onto the table.</summary>
    private static PatientState Injured(SurgeryCase c) => c switch
    {
        SurgeryCase.CutFinger => new PatientState { Bleeding = 1, Pain = 1, Dirty = true, StitchesNeeded = 1 },
        SurgeryCase.ScrapedKnee => new PatientState { Bleeding = 1, Pain = 1, Dirty = true },
        SurgeryCase.StubbedToe => new PatientState { Pain = 2, Bones = 1 },
        SurgeryCase.Sunburn => new PatientState { Pain = 1, Burns = 1 },
        SurgeryCase.KitchenFire => new PatientState { Pain = 2, Burns = 2 },
        SurgeryCase.LavaBurn => new PatientState { Pain = 3, Burns = 3, Temperature = 395 },
        SurgeryCase.Frostbite => new PatientState { Pain = 2, Frozen = 2, Temperature = 345 },
        SurgeryCase.SnowballFight => new PatientState { Pain = 1, Frozen = 1, Bleeding = 1, StitchesNeeded = 1 },
        SurgeryCase.SnakeBite => new PatientState { Pain = 2, Bleeding = 1, Venom = true },
        SurgeryCase.FishHook => new PatientState { Pain = 2, Bleeding = 1, Hook = true },
        SurgeryCase.Fall => new PatientState { Pain = 3, Bones = 2, Bleeding = 1, StitchesNeeded = 1 },
        _ => new PatientState { Pulse = 1, Pain = 3, Bones = 2, Bleeding = 2, Dirty = true, StitchesNeeded = 2 },
    };

    /// <summary>One tool on the patient: the state after it, and what the surgeon sees happen.</summary>
    private static (PatientState State, string Result) Apply(PatientState p, SurgeryTool tool)
    {
        bool calm = p.Awake < 2;
        (PatientState, string) Worse(string why) => (p with { Pain = Math.Min(3, p.Pain + 1) }, why);
        var (after, result) = tool switch
        {
            SurgeryTool.Gauze when p.Bleeding > 0 => (p with { Bleeding = p.Bleeding - 1 }, "The gauze slows the bleeding."),
            SurgeryTool.Gauze when p.Frozen > 0 => (p with { Frozen = p.Frozen - 1, Temperature = Math.Min(370, p.Temperature + 15) }, "Warm gauze thaws the skin."),
            SurgeryTool.Cleanse when p.Dirty => (p with { Dirty = false }, "The wound is clean."),
            SurgeryTool.Calm => (p with { Awake = 1, Pain = Math.Max(0, p.Pain - 1) }, "The patient grows calm and groggy."),
            SurgeryTool.Suture when p.Dirty => Worse("Stitching a dirty wound only makes it worse."),
            SurgeryTool.Suture when p.Stitches < p.StitchesNeeded =>
                (p with { Stitches = p.Stitches + 1, Cuts = Math.Max(0, p.Cuts - 1), Bleeding = p.Stitches + 1 >= p.StitchesNeeded ? 0 : p.Bleeding }, "A neat stitch."),
            SurgeryTool.Scalpel when !calm => Worse("The patient flinches: calm them first."),
            SurgeryTool.Scalpel when p.Hook => (p with { Hook = false, Cuts = Math.Min(9, p.Cuts + 1), StitchesNeeded = Math.Min(9, p.StitchesNeeded + 1) }, "The hook is out. Close the cut."),
            SurgeryTool.Scalpel => (p with { Cuts = Math.Min(9, p.Cuts + 1), StitchesNeeded = Math.Min(9, p.StitchesNeeded + 1), Bleeding = Math.Min(3, p.Bleeding + 1) }, "A cut where none was needed."),
            SurgeryTool.Splint when p.Bones > 0 && !calm => Worse("Setting a bone on a wide-awake patient hurts: calm them first."),
            SurgeryTool.Splint when p.Bones > 0 => (p with { Bones = p.Bones - 1 }, "The bone is set and splinted."),
            SurgeryTool.BurnGel when p.Burns > 0 => (p with { Burns = p.Burns - 1, Temperature = Math.Max(370, p.Temperature - 10) }, "The gel cools the burn."),
            SurgeryTool.Antivenom when p.Venom => (p with { Venom = false }, "The venom is cleared."),
            SurgeryTool.Paddles when p.Pulse == 0 => (p with { Pulse = 2, StoppedFor = 0 }, "The heart beats again!"),
            SurgeryTool.Paddles => (p with { Pulse = 0 }, "Shocking a beating heart stopped it!"),
            _ => (p, "That did nothing."),
        };
        // Heavy bleeding weakens the pulse, and a stopped heart counts the steps it stays stopped.
        if (after.Bleeding >= 2 && after.Pulse > 0) after = after with { Pulse = after.Pulse - 1 };
        if (after.Pulse == 0) after = after with { StoppedFor = after.StoppedFor + 1 };
        return (after, result);
    }

    /// <summary>Saved once every problem is treated with the heart beating; lost after three steps without a beat.</summary>
    private static SurgeryOutcome OutcomeOf(PatientState p) =>
        p.Pulse == 0 && p.StoppedFor >= 3 ? SurgeryOutcome.Lost
        : p.Pulse > 0 && p.Bleeding == 0 && !p.Dirty && p.Bones == 0 && p.Burns == 0 && p.Frozen == 0 && !p.Venom && !p.Hook
          && p.Stitches >= p.StitchesNeeded ? SurgeryOutcome.Saved
        : SurgeryOutcome.None;

    /// <summary>On a player lying on a surgery bed, or a practice on a dummy (patient null).</summary>
    private void StartSurgery(Session s, World world, uint sequence, Session patient, TileCoord dummy)
    {
        if (s.Operation is { Outcome: SurgeryOutcome.None })
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        bool practice = patient is null;
        if (practice ? _items.Get(world.Grid.Get(dummy)) is not { SurgeryDummy: true }
            : patient == s || Seated(patient) != PlayerFlags.Lying || _items.Get(world.Grid.Get(BodyTile(patient))) is not { SurgeryBed: true }
              || InWorld(world).Any(p => p.Operation is { Outcome: SurgeryOutcome.None } o && o.Patient == patient))
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotUsable));
            return;
        }
        var kind = SurgeryRules.All[_random.Next(SurgeryRules.All.Count)];
        s.Operation = new Operation
        {
            Surgeon = s, Patient = patient, PatientName = practice ? "Dummy" : patient.Account.Name, Case = kind,
            State = Injured(kind), Practice = practice, Dummy = dummy,
        };
        ShowOperation(s.Operation);
    }

    private void Operate(Session s, uint sequence, SurgeryTool tool)
    {
        if (s.Operation is not { Outcome: SurgeryOutcome.None } op) return;
        if (!op.Practice)
        {
            if (SlotOf(s, i => i.SurgeryTool == tool) is not { } slot)
            {
                Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
                return;
            }
            Take(s, slot, 1);
        }
        (op.State, op.Result) = Apply(op.State, tool);
        op.Step++;
        op.Outcome = OutcomeOf(op.State);
        if (op.Outcome == SurgeryOutcome.Saved && !op.Practice) Counted(s, Stat.SurgerySaves, 0);
        ShowOperation(op);
    }

    private void ShowOperation(Operation op)
    {
        var p = op.State;
        string story = $"{op.PatientName} came in with a {SurgeryRules.NameOf(op.Case)}. Pulse {SurgeryRules.PulseWord(p.Pulse)}, " +
                       $"bleeding {SurgeryRules.LevelWord(p.Bleeding)}, pain {SurgeryRules.PainWord(p.Pain)}.";
        Send(op.Surgeon, new SurgeryShown(op.PatientName, op.Case, (ushort)op.Step, SurgeryReadings.Of(p), story, op.Result,
            op.Outcome, op.Practice));
        if (op.Patient is { } patient && _sessions.ContainsValue(patient))
            Send(patient, new SurgeryPatientShown(op.Surgeon.Account.Name, (byte)Math.Min(3, p.Pulse), (byte)Math.Min(3, p.Pain),
                op.Result, op.Outcome));
        // The practice dummy wears out when the practice is over.
        if (op.Practice && op.Outcome != SurgeryOutcome.None && op.Surgeon.World is { } world
            && _items.Get(world.Grid.Get(op.Dummy)) is { SurgeryDummy: true })
            Broadcast(world, world.Change(op.Dummy, TileLayer.Foreground, null));
    }

    private static TileCoord BodyTile(Session p) =>
        new((int)MathF.Floor(p.Body.State.X / TileGrid.TilePixels), (int)MathF.Floor(p.Body.State.Y / TileGrid.TilePixels));
}
