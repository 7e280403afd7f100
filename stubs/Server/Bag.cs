// A plain stand-in for the game server: the real one is not part of this repository. The bag, chat commands and the pause menu's requests.
// The bag follows the Core's Inventory (moves, sorting, stack limits), clothes its WornSet and Gear,
// chat its ChatText; reports are kept in memory for the staff to read.
using Talvizo.Core.Auth;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.StandIn.Server;

/// <summary>A player's report of another player.</summary>
public sealed record PlayerReport(uint Number, string Target, string Reporter, string Reason, string World, DateTime At);

/// <summary>A player's bug report.</summary>
public sealed record BugReport(uint Number, Account From, BugKind Kind, string What, string Steps, string When, DateTime At);

public sealed partial class Account
{
    public uint Gems;
    public long Xp;
    /// <summary>How many of this player's bug reports the staff marked as helping.</summary>
    public ushort BugsHelped;
}

public partial class ServerBoot
{
    public readonly List<PlayerReport> PlayerReports = new();
    public readonly List<BugReport> BugReports = new();
    private NewsShown _news;

    /// <summary>The inventory, wear, chat command and pause menu messages; false for any other message.</summary>
    private bool Bag(Session s, uint sequence, IClientMessage message)
    {
        if (s.World is not { } world) return false;
        var inventory = s.Account.Inventory;
        switch (message)
        {
            case MoveStackRequest m:
                var (moved, refusal) = inventory.PlanMove(m.FromSlot, m.ToSlot, m.Quantity);
                if (moved is null) Send(s, new ActionRejected(sequence, Rejection(refusal)));
                else ChangeInventory(s, moved);
                return true;
            case SortInventoryRequest:
                if (inventory.PlanSort(Inventory.HotbarSlots) is { Count: > 0 } sorted) ChangeInventory(s, sorted);
                return true;
            case DropItemRequest d:
                Drop(s, world, sequence, d.Slot, d.Quantity);
                return true;
            case RecycleRequest r:
                if (Taken(s, sequence, r.Slot, r.Quantity) is { } recycled) Remove(s, recycled);
                return true;
            case EquipRequest e:
                Equip(s, world, sequence, e.Slot);
                return true;
            case EmoteRequest e:
                Broadcast(world, new PlayerEmote(s.PlayerId, e.Emote));
                return true;
            case ChatTyping t:
                foreach (var other in InWorld(world).Where(p => p != s)) Send(other, new PlayerTyping(s.PlayerId, t.Typing));
                return true;
            case PrivateMessageRequest pm:
                Whisper(s, sequence, pm.To, pm.Text);
                return true;
            case GlobalChatRequest g:
                Megaphone(s, sequence, g.Text);
                return true;
            case PlayerReportRequest report:
                if (_accounts.Find(report.Target) is not { } target)
                {
                    Send(s, new ActionRejected(sequence, RejectReason.NoSuchPlayer));
                    return true;
                }
                PlayerReports.Add(new PlayerReport((uint)PlayerReports.Count + 1, target.Name, s.Account.Name,
                    report.Reason, world.Name, DateTime.UtcNow));
                Send(s, new SystemMessage(SystemMessageKind.Info, $"Thank you: your report on {target.Name} went to the moderators."));
                return true;
            case RespawnRequest:
                // Inputs still waiting were meant for the body left behind.
                s.Inputs.Clear();
                s.Ack = s.LastQueued;
                s.Body.Respawn(world.Grid);
                return true;
            case BugReportRequest bug:
                BugReports.Add(new BugReport((uint)BugReports.Count + 1, s.Account, bug.Kind, bug.What, bug.Steps, bug.When,
                    DateTime.UtcNow));
                Send(s, new SystemMessage(SystemMessageKind.Info, "Thank you: your bug report went to the team."));
                Send(s, new BugReportsHelped(s.Account.BugsHelped));
                return true;
        }
        return false;
    }

    /// <summary>The gems and the level in the corner, and the news /news shows, sent with the player's
    /// things on entering a world.</summary>
    private void SendStatus(Session s)
    {
        Send(s, _news ??= LoadNews());
        Send(s, new GemBalance(s.Account.Gems));
        Send(s, LevelOf(s.Account));
    }

    /// <summary>
    /// The client's res://data/news.json, found as items.json is, read by the Core's NewsFeed: the
    /// newest entries out by today. None when the file is missing or invalid.
    /// </summary>
    private static NewsShown LoadNews()
    {
        var path = DataFile("news.json");
        var feed = path is null ? null : NewsFeed.Parse(File.ReadAllText(path)).Feed;
        return new NewsShown(feed?.OutBy(NewsFeed.ReleaseDay(DateTimeOffset.UtcNow)).Recent ?? Array.Empty<NewsEntry>());
    }

    /// <summary>Marks a bug report as one that helped; its sender hears of it when online.</summary>
    public bool MarkBugHelped(uint number)
    {
        if (BugReports.FirstOrDefault(b => b.Number == number) is not { } bug) return false;
        bug.From.BugsHelped++;
        foreach (var s in _sessions.Values.Where(o => o.Account == bug.From))
            Send(s, new BugReportsHelped(bug.From.BugsHelped));
        return true;
    }

    private static RejectReason Rejection(MoveRefusal refusal) => refusal switch
    {
        MoveRefusal.EmptySource => RejectReason.NothingThere,
        MoveRefusal.BadQuantity => RejectReason.InvalidQuantity,
        MoveRefusal.TargetFull => RejectReason.TargetFull,
        MoveRefusal.SlotConflict => RejectReason.SlotConflict,
        MoveRefusal.OneStackPerItem => RejectReason.OneStackPerItem,
        MoveRefusal.NotForHotbar => RejectReason.NotForHotbar,
        _ => RejectReason.InvalidMessage,
    };

    /// <summary>What leaving the bag takes from a slot; null (and the refusal sent) when the slot is
    /// empty, its item stays in the bag, or it holds fewer.</summary>
    private SlotChange? Taken(Session s, uint sequence, int slot, int quantity)
    {
        var inventory = s.Account.Inventory;
        var change = inventory.PlanRemove(slot, quantity);
        var refusal = inventory[slot] is not { } stack ? RejectReason.NothingThere
            : _items.Get(stack.ItemId) is { StaysInBag: true } ? RejectReason.Bound
            : change is null ? RejectReason.InvalidQuantity
            : (RejectReason?)null;
        if (refusal is { } why) Send(s, new ActionRejected(sequence, why));
        return refusal is null ? change : null;
    }

    /// <summary>Thins the bag; clothes of which none are left come off.</summary>
    private void Remove(Session s, SlotChange change)
    {
        ChangeInventory(s, new[] { change });
        TakeOffGone(s);
    }

    /// <summary>Clothes of which none are left in the bag come off.</summary>
    private void TakeOffGone(Session s)
    {
        var inventory = s.Account.Inventory;
        var gone = s.Account.Worn.Where(id => !inventory.Snapshot().Any(c => c.Stack?.ItemId == id)).ToList();
        if (gone.Count == 0) return;
        s.Account.Worn = s.Account.Worn.Except(gone).ToList();
        Dressed(s, s.World);
    }

    /// <summary>The stack lands beside the body on the side it faces, out of its reach until it walks
    /// there; a wall there refuses the drop.</summary>
    private void Drop(Session s, World world, uint sequence, int slot, int quantity)
    {
        var itemId = s.Account.Inventory[slot]?.ItemId;
        if (Taken(s, sequence, slot, quantity) is not { } change) return;
        var body = s.Body.State;
        float side = s.Body.Movement.HalfWidth + SharedRules.DropHalfSize + 4f;
        float x = body.X + (body.FacingLeft ? -side : side), y = body.Y;
        var tile = new TileCoord((int)MathF.Floor(x / TileGrid.TilePixels), (int)MathF.Floor(y / TileGrid.TilePixels));
        if (!world.Grid.Dimensions.Contains(tile) || world.Grid.Properties.IsSolid(world.Grid.Get(tile)))
        {
            Send(s, new ActionRejected(sequence, RejectReason.TooCloseToWall));
            return;
        }
        Remove(s, change);
        var drop = world.AddDrop(itemId, quantity, x, y);
        Broadcast(world, new DropSpawned(drop.Id, drop.ItemId, (ushort)drop.Quantity, drop.X, drop.Y, s.PlayerId, (ushort)FreshDropMs));
    }

    /// <summary>Wears the clothes in a bag slot in their place, or takes them off when already worn.</summary>
    private void Equip(Session s, World world, uint sequence, int slot)
    {
        if (s.Account.Inventory[slot] is not { } stack)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NothingThere));
            return;
        }
        if (_items.Get(stack.ItemId)?.Wear is not { } wear)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NotWearable));
            return;
        }
        var worn = new WornSet();
        foreach (var id in s.Account.Worn)
            if (_items.Get(id)?.Wear is { } w) worn.Set(w.Slot, id);
        worn.Set(wear.Slot, worn.IsWorn(stack.ItemId) ? null : stack.ItemId);
        s.Account.Worn = worn.Items.ToList();
        Dressed(s, world);
    }

    /// <summary>The body moves as the worn gear lets it; the wearer hears the gear, the others see the look.</summary>
    private void Dressed(Session s, World world)
    {
        var gear = Gear.From(_items, s.Account.Worn);
        s.Body.Movement = gear.Movement(MovementSettings.Default);
        Send(s, GearOf(s, gear));
        foreach (var other in InWorld(world).Where(p => p != s)) Send(other, new PlayerLookChanged(s.PlayerId, LookOf(s.Account)));
    }

    /// <summary>A line to everyone online, cleaned by the Core's chat rules and paid with one megaphone
    /// from the bag.</summary>
    private void Megaphone(Session s, uint sequence, string raw)
    {
        if (Muted(s, sequence)) return;
        var held = SlotOf(s, i => i.Id == "item.megaphone");
        var text = ChatText.Clean(raw);
        var refusal = held is null ? RejectReason.NeedMegaphone
            : text is null ? RejectReason.ChatInvalid
            : (RejectReason?)null;
        if (refusal is { } why)
        {
            Send(s, new ActionRejected(sequence, why));
            return;
        }
        Remove(s, s.Account.Inventory.PlanRemove(held.Value, 1)!.Value);
        LogChat(s.Account, "megaphone", text);
        var line = new GlobalChatMessage(s.Account.Name, s.World.Name, Said(s, text), StaffRules.Shown(s.Account.Role, s.Account.Hidden));
        foreach (var o in _sessions.Values.Where(o => o.Account is not null)) Send(o, line);
    }

    /// <summary>A private line to one player online anywhere, cleaned by the Core's chat rules; the
    /// sender sees it as sent.</summary>
    private void Whisper(Session s, uint sequence, string to, string raw)
    {
        var them = Online(to).ToList();
        var text = ChatText.Clean(raw);
        var refusal = them.Count == 0 ? RejectReason.FriendOffline
            : text is null ? RejectReason.ChatInvalid
            : (RejectReason?)null;
        if (refusal is { } why)
        {
            Send(s, new ActionRejected(sequence, why));
            return;
        }
        var line = new PrivateMessage(s.Account.Name, them[0].Account.Name, Said(s, text));
        foreach (var o in them.Append(s).Distinct()) Send(o, line);
    }
}
