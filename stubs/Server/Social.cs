// A plain stand-in for the game server: the real one is not part of this repository. Friends, player panels, trade, the store and progress.
// Each account keeps the Core's CharacterProgress (stat totals, laurels, achievements, paths, look, patron)
// beside its gems and XP; the rules are the Core's: LaurelRules, QuestRules / PathProgress, LookRules,
// AchievementRules, Leveling, StoreOffer and Inventory, over the data files in 002_TalvizoClient/data.
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.StandIn.Server;

public sealed partial class Account
{
    public readonly Guid Id = Guid.NewGuid();
    public readonly DateTimeOffset JoinedAt = DateTimeOffset.UtcNow;
    /// <summary>When the player was last online (null: never since the account was made), and the time played before.</summary>
    public DateTimeOffset? SeenAt;
    public TimeSpan Played;
    public CharacterProgress Progress = CharacterProgress.New(LaurelRules.WeekOf(DateTimeOffset.UtcNow));
    /// <summary>How often each achievement event has happened.</summary>
    public readonly Dictionary<string, long> Events = new();
    public readonly HashSet<Account> Friends = new(), Incoming = new(), Outgoing = new();
    public bool ShareLocation = true;
    /// <summary>The seeds the player's splices have made, for the journal.</summary>
    public readonly HashSet<string> SplicesFound = new();
}

public sealed partial class Session
{
    public Trade Trade;
    /// <summary>The players who asked this one to trade.</summary>
    public readonly HashSet<Session> TradeAsks = new();
    public DateTimeOffset OnlineSince;
}

/// <summary>A trade between two players: what each offers and how far each has agreed.</summary>
public sealed class Trade
{
    public Session A, B;
    public uint Revision = 1;
    public readonly Dictionary<Session, List<(int Slot, ItemStack Stack)>> Offers = new();
    public readonly HashSet<Session> Accepted = new(), Confirmed = new();
    public ulong ConfirmAtMs;
    public bool Confirming => Accepted.Count == 2;
    public Session Other(Session s) => s == A ? B : A;
}

public partial class ServerBoot
{
    /// <summary>Once both accepted, Confirm opens after this wait.</summary>
    private const int TradeConfirmWaitMs = 1000;
    /// <summary>A bigger bag: one row of this many slots a step, each step dearer by this many gems.</summary>
    private const int BagRow = 8;
    private const uint BagRowPrice = 100;
    private const uint PatronPrice = 500;
    private const ushort PatronDays = 30;

    /// <summary>The store's shelf, with the client's item ids. A new account has no gems: each gem offer costs
    /// what breaking a block or two pays, and the golden pickaxe what an errand pays in laurels.</summary>
    private static readonly StoreOffer[] Offers =
    [
        Sold("megaphone", "item.megaphone", 1, 1, StoreSection.Items),
        Sold("lock_latch", "block.lock_latch", 1, 1, StoreSection.Locks),
        Sold("lock_realm", "block.lock_realm", 1, 1, StoreSection.Locks),
        Sold("vending_machine", "block.vending_machine", 1, 1, StoreSection.Items),
        Sold("splicers_kit", "seed.stone", 1, 1, StoreSection.Seeds),
        Sold("soil_seeds", "seed.soil", 10, 1, StoreSection.Seeds),
        new StoreOffer("clothing_crate", "wear.tank_top", 1, 1)
        {
            Name = "Clothes Crate", Section = StoreSection.Crates,
            Rolls = [new StoreRoll(3, [new PoolEntry("wear.tank_top", 3), new PoolEntry("wear.plain_briefs", 3), new PoolEntry("wear.backpack", 1)])],
        },
        Sold("golden_pickaxe", "wear.golden_pickaxe", 1, 1, StoreSection.Showpieces) with { Currency = Currency.Laurels },
        Sold("laurel_backpack", "wear.backpack", 1, 5, StoreSection.Laurels) with { Currency = Currency.Laurels },
    ];

    private static StoreOffer Sold(string id, string item, int quantity, int price, StoreSection section) =>
        new(id, item, quantity, price) { Section = section, Fixed = [new ItemStack(item, quantity)] };

    private AchievementRules _achievementRules;
    private QuestRules _questRules;
    private LookRules _lookRules;
    private LaurelRules _laurelRules;
    private AchievementRules AchievementRules => _achievementRules ??= Rules("achievements.json", AchievementRules.Parse, AchievementRules.Empty);
    private QuestRules QuestRules => _questRules ??= Rules("quests.json", QuestRules.Parse, QuestRules.Empty);
    private LookRules LookRules => _lookRules ??= Rules("looks.json", LookRules.Parse, LookRules.Empty);
    private LaurelRules LaurelRules => _laurelRules ??= Rules("laurels.json", json => LaurelRules.Parse(json, _items), null);

    /// <summary>A data file beside items.json, parsed by its Core rules; the empty rules when there is none.</summary>
    private static T Rules<T>(string name, Func<string, (T Rules, IReadOnlyList<string> Errors)> parse, T empty) where T : class
    {
        var path = DataFile(name);
        if (path is null) return empty;
        var (rules, errors) = parse(File.ReadAllText(path));
        return rules ?? throw new InvalidOperationException($"{path} is invalid: " + string.Join("; ", errors));
    }

    /// <summary>The friends, profile, trade, store and progress messages; false for any other message.</summary>
    private bool Social(Session s, uint sequence, IClientMessage message)
    {
        if (s.Account is not { } me) return false;
        switch (message)
        {
            case FriendsListRequest:
                Send(s, FriendsOf(me));
                return true;
            case FriendRequest f:
                AskFriend(s, sequence, f.Name);
                return true;
            case FriendRespond f:
                if (_accounts.Find(f.Name) is not { } asker || !me.Incoming.Remove(asker))
                {
                    Send(s, new ActionRejected(sequence, RejectReason.NotFriends));
                    return true;
                }
                asker.Outgoing.Remove(me);
                if (f.Accept) MakeFriends(me, asker);
                FriendsChanged(me, asker);
                return true;
            case FriendRemove f:
                if (_accounts.Find(f.Name) is not { } gone
                    || !(me.Friends.Remove(gone) | me.Outgoing.Remove(gone) | me.Incoming.Remove(gone)))
                {
                    Send(s, new ActionRejected(sequence, RejectReason.NotFriends));
                    return true;
                }
                gone.Friends.Remove(me);
                gone.Incoming.Remove(me);
                gone.Outgoing.Remove(me);
                FriendsChanged(me, gone);
                return true;
            case SetLocationSharing share:
                me.ShareLocation = share.Share;
                FriendsChanged(me, null);
                foreach (var friend in me.Friends) if (Online(friend) is { } fs) Send(fs, FriendsOf(friend));
                return true;
            case ProfileRequest p:
                if (_accounts.Find(p.Name) is not { } who)
                {
                    Send(s, new ActionRejected(sequence, RejectReason.NoSuchPlayer));
                    return true;
                }
                Send(s, new ProfileInfo(who.Name, who.Role, who.JoinedAt.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    (uint)(who.Played + (Online(who) is { } on ? DateTimeOffset.UtcNow - on.OnlineSince : TimeSpan.Zero)).TotalMinutes,
                    (ushort)Leveling.LevelOf(who.Xp)));
                if (who == me)
                {
                    var areas = _worlds.All.Where(w => w.Locks.Values.Any(l => !l.Realm && l.Owns(me.Name))).ToList();
                    Send(s, new YourProfile(me.Progress.Totals, _worlds.All.Where(w => w.Realm?.Owns(me.Name) == true).Select(w => w.Name).ToList(),
                        (ushort)areas.Sum(w => w.Locks.Values.Count(l => !l.Realm && l.Owns(me.Name))), areas.Select(w => w.Name).ToList()));
                }
                return true;
            case TradeRequest t:
                AskTrade(s, sequence, t.Name);
                return true;
            case TradeRespond t:
                AnswerTrade(s, sequence, t.Name, t.Accept);
                return true;
            case TradeOffer o when s.Trade is { } trade:
                OfferTrade(s, sequence, trade, o.Slots);
                return true;
            case TradeAccept a when s.Trade is { } trade:
                if (a.Revision != trade.Revision) Send(s, new ActionRejected(sequence, RejectReason.TradeChanged));
                else if (trade.Accepted.Add(s) && trade.Confirming) trade.ConfirmAtMs = Time.GetTicksMsec() + TradeConfirmWaitMs;
                SendTrade(trade);
                return true;
            case TradeConfirm c when s.Trade is { } trade:
                if (c.Revision != trade.Revision) Send(s, new ActionRejected(sequence, RejectReason.TradeChanged));
                else if (!trade.Confirming || Time.GetTicksMsec() < trade.ConfirmAtMs) Send(s, new ActionRejected(sequence, RejectReason.NotReady));
                else if (trade.Confirmed.Add(s) && trade.Confirmed.Count == 2)
                {
                    CompleteTrade(trade, sequence);
                    return true;
                }
                SendTrade(trade);
                return true;
            case TradeCancel when s.Trade is { } trade:
                EndTrade(trade, s, TradeEndReason.Cancelled);
                return true;
            case StoreBuyRequest b:
                Buy(s, sequence, b.OfferId);
                return true;
            case BackpackUpgradeRequest b:
                GrowBag(s, sequence, b.Price);
                return true;
            case PatronBuyRequest p:
                if (Refused(s, sequence, p.Price != PatronPrice ? RejectReason.PriceChanged
                        : me.Gems < PatronPrice ? RejectReason.NotEnoughGems : 0)) return true;
                me.Gems -= PatronPrice;
                var from = me.Progress.PatronUntil is { } until && until > DateTimeOffset.UtcNow ? until : DateTimeOffset.UtcNow;
                me.Progress = me.Progress with { PatronUntil = from.AddDays(PatronDays) };
                Send(s, new GemBalance(me.Gems));
                Send(s, PatronOf(me));
                return true;
            case PathsRequest:
                Send(s, PathsOf(me));
                return true;
            case PathFollow f:
                if (Refused(s, sequence, QuestRules.Get(f.PathId) is null ? RejectReason.InvalidCommand
                        : me.Progress.Paths.LockedTo is { } locked && locked != f.PathId ? RejectReason.PathLocked : 0)) return true;
                me.Progress = me.Progress with { Paths = me.Progress.Paths.Following(f.PathId) };
                Send(s, PathsOf(me));
                return true;
            case PathClaim:
                ClaimPath(s, sequence);
                return true;
            case CustomizeRequest c:
                Customize(s, sequence, c);
                return true;
            case ProgressRequest:
                SendErrands(s);
                return true;
            case ErrandHandInRequest:
                HandInErrand(s, sequence);
                return true;
        }
        return false;
    }

    /// <summary>Sends the refusal unless the reason is 0 (none); true when it refused.</summary>
    private bool Refused(Session s, uint sequence, RejectReason reason)
    {
        if (reason == 0) return false;
        Send(s, new ActionRejected(sequence, reason));
        return true;
    }

    /// <summary>What a player holds of their own, sent as they enter a world.</summary>
    private void SendProgress(Session s)
    {
        var me = s.Account;
        me.Progress = me.Progress.AsOf(DateTimeOffset.UtcNow);
        Send(s, new LaurelBalance((uint)me.Progress.Laurels));
        Send(s, new YourAchievements(me.Progress.Achievements.ToList()));
        Send(s, BackpackOf(me));
        Send(s, PatronOf(me));
        Send(s, new StoreOffers(Offers.Where(o => o.AvailableAt(DateTimeOffset.UtcNow)).Select(WireOffer.From).ToList()));
        Send(s, JournalOf(me));
    }

    /// <summary>The look a player shows: what they wear, then their skin, scar and title.</summary>
    private IReadOnlyList<string> LookOf(Account a) =>
        a.Worn.Concat(LookRules.Entries(a.Progress.SkinTone, a.Progress.FaceScar, a.Progress.Title))
            .Take(WireLook.MaxItems).ToList();

    // ---- Friends ----

    private Session Online(Account a) => _sessions.Values.FirstOrDefault(x => x.Account == a);

    /// <summary>A player gone offline: when they were last seen, and the time they played.</summary>
    private void WentOffline(Session s)
    {
        if (s.Account is not { } a) return;
        a.SeenAt = DateTimeOffset.UtcNow;
        a.Played += a.SeenAt.Value - s.OnlineSince;
    }

    private FriendsList FriendsOf(Account a)
    {
        WireFriend Entry(Account f, FriendKind kind)
        {
            var at = f.StatusHidden ? null : Online(f);
            var world = at?.World is { } w && f.ShareLocation ? w.Name : "";
            return new WireFriend(f.Name, kind, at is not null, world, at is not null && !f.ShareLocation,
                at is not null ? 0 : f.SeenAt is { } seen ? (uint)(DateTimeOffset.UtcNow - seen).TotalMinutes : uint.MaxValue, f.Role);
        }
        return new FriendsList(a.ShareLocation, a.Friends.Select(f => Entry(f, FriendKind.Friend))
            .Concat(a.Incoming.Select(f => Entry(f, FriendKind.Incoming)))
            .Concat(a.Outgoing.Select(f => Entry(f, FriendKind.Outgoing)))
            .Take(FriendsList.MaxEntries).ToList());
    }

    private void AskFriend(Session s, uint sequence, string name)
    {
        var me = s.Account;
        if (_accounts.Find(name) is not { } them || them == me)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoSuchPlayer));
            return;
        }
        // Asking someone who asked you is saying yes.
        if (me.Incoming.Remove(them))
        {
            them.Outgoing.Remove(me);
            MakeFriends(me, them);
        }
        else if (!me.Friends.Contains(them) && me.Outgoing.Add(them))
        {
            them.Incoming.Add(me);
            if (Online(them) is { } there) Send(there, new FriendRequestReceived(me.Name));
        }
        FriendsChanged(me, them);
    }

    private void MakeFriends(Account a, Account b)
    {
        a.Friends.Add(b);
        b.Friends.Add(a);
        foreach (var side in new[] { a, b })
            if (Online(side) is { } ss) Happened(ss, "friends");
    }

    /// <summary>Both sides see their list as it now stands.</summary>
    private void FriendsChanged(Account a, Account b)
    {
        foreach (var side in new[] { a, b })
            if (side is not null && Online(side) is { } ss) Send(ss, FriendsOf(side));
    }

    // ---- Trade ----

    private void AskTrade(Session s, uint sequence, string name)
    {
        var them = s.World is { } world ? InWorld(world).FirstOrDefault(p => p != s
            && string.Equals(p.Account.Name, name, StringComparison.OrdinalIgnoreCase)) : null;
        if (them is null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.NoSuchPlayer));
            return;
        }
        if (s.Trade is not null || them.Trade is not null)
        {
            Send(s, new ActionRejected(sequence, RejectReason.TradeBusy));
            return;
        }
        // Two who ask each other are agreed.
        if (s.TradeAsks.Remove(them)) { OpenTrade(them, s); return; }
        them.TradeAsks.Add(s);
        Send(them, new TradeRequested(s.Account.Name));
    }

    private void AnswerTrade(Session s, uint sequence, string name, bool accept)
    {
        var asker = s.TradeAsks.FirstOrDefault(p => string.Equals(p.Account?.Name, name, StringComparison.OrdinalIgnoreCase));
        if (asker is null || !s.TradeAsks.Remove(asker)) return;
        if (!accept || asker.World != s.World) { Send(asker, new TradeEnded(TradeEndReason.TheyCancelled)); return; }
        if (Refused(s, sequence, s.Trade is not null || asker.Trade is not null ? RejectReason.TradeBusy : 0)) return;
        OpenTrade(asker, s);
    }

    private void OpenTrade(Session a, Session b)
    {
        var trade = new Trade { A = a, B = b };
        trade.Offers[a] = new();
        trade.Offers[b] = new();
        a.Trade = b.Trade = trade;
        SendTrade(trade);
    }

    private void OfferTrade(Session s, uint sequence, Trade trade, IReadOnlyList<WireTradeSlot> slots)
    {
        var inventory = s.Account.Inventory;
        var offer = new List<(int, ItemStack)>();
        foreach (var slot in slots)
        {
            if (inventory[slot.Slot] is not { } held || slot.Quantity < 1 || slot.Quantity > held.Quantity
                || offer.Any(o => o.Item1 == slot.Slot))
            {
                Send(s, new ActionRejected(sequence, RejectReason.InvalidQuantity));
                return;
            }
            if (_items.Get(held.ItemId) is not { Tradeable: true })
            {
                Send(s, new ActionRejected(sequence, RejectReason.NotTradeable));
                return;
            }
            offer.Add((slot.Slot, held with { Quantity = slot.Quantity }));
        }
        // A changed offer asks both to agree again.
        trade.Offers[s] = offer;
        trade.Revision++;
        trade.Accepted.Clear();
        trade.Confirmed.Clear();
        SendTrade(trade);
    }

    private void SendTrade(Trade trade)
    {
        var waitMs = (ushort)Math.Clamp((long)trade.ConfirmAtMs - (long)Time.GetTicksMsec(), 0, TradeConfirmWaitMs);
        foreach (var me in new[] { trade.A, trade.B })
        {
            var them = trade.Other(me);
            Send(me, new TradeState(trade.Revision, them.Account.Name,
                trade.Offers[me].Select(o => WireItem(o.Stack)).ToList(), trade.Offers[them].Select(o => WireItem(o.Stack)).ToList(),
                trade.Accepted.Contains(me), trade.Accepted.Contains(them), trade.Confirming,
                trade.Confirmed.Contains(me), trade.Confirmed.Contains(them), trade.Confirming ? waitMs : (ushort)0));
        }
    }

    private static WireTradeItem WireItem(ItemStack stack) => new(stack.ItemId, (ushort)stack.Quantity, (uint)stack.Weight);

    /// <summary>Both confirmed: each gives what they offered and takes the other's, or, when an offered stack is gone or a
    /// bag has no room, neither.</summary>
    private void CompleteTrade(Trade trade, uint sequence)
    {
        var a = Exchange(trade.A.Account.Inventory, trade.Offers[trade.A], trade.Offers[trade.B]);
        var b = Exchange(trade.B.Account.Inventory, trade.Offers[trade.B], trade.Offers[trade.A]);
        if (a is null || b is null)
        {
            trade.Accepted.Clear();
            trade.Confirmed.Clear();
            // An offered stack no longer held, else a bag without room.
            bool Holds(Session side) => trade.Offers[side].All(o => side.Account.Inventory[o.Slot] is { } held
                && held.ItemId == o.Stack.ItemId && held.Quantity >= o.Stack.Quantity);
            foreach (var side in new[] { trade.A, trade.B })
                Send(side, new ActionRejected(sequence, !Holds(side) ? RejectReason.InvalidQuantity
                    : !Holds(trade.Other(side)) ? RejectReason.TradeChanged : RejectReason.InventoryFull));
            SendTrade(trade);
            return;
        }
        ChangeInventory(trade.A, a);
        ChangeInventory(trade.B, b);
        TakeOffGone(trade.A);
        TakeOffGone(trade.B);
        EndTrade(trade, null, TradeEndReason.Completed);
        Happened(trade.A, "trade");
        Happened(trade.B, "trade");
    }

    /// <summary>The slot changes of giving these stacks and taking those, planned on a copy; null when it can't be done.</summary>
    private static IReadOnlyList<SlotChange> Exchange(Inventory inventory, List<(int Slot, ItemStack Stack)> give, IEnumerable<(int Slot, ItemStack Stack)> take)
    {
        var copy = inventory.Copy();
        var changes = new List<SlotChange>();
        foreach (var (slot, stack) in give)
        {
            if (copy[slot]?.ItemId != stack.ItemId || copy.PlanRemove(slot, stack.Quantity) is not { } removed) return null;
            copy.Apply([removed]);
            changes.Add(removed);
        }
        return Give(copy, take.Select(t => t.Stack), changes);
    }

    /// <summary>Adds the stacks to the copy, after the changes so far; null when the bag has no room.</summary>
    private static IReadOnlyList<SlotChange> Give(Inventory copy, IEnumerable<ItemStack> stacks, List<SlotChange> changes)
    {
        foreach (var stack in stacks)
        {
            if (copy.PlanAdd(stack) is not { } plan) return null;
            copy.Apply(plan);
            changes.AddRange(plan);
        }
        return changes.GroupBy(c => c.Slot).Select(g => g.Last()).ToList();
    }

    /// <summary>Ends the trade for both: the one who ended it hears its reason, the other that they did.</summary>
    private void EndTrade(Trade trade, Session by, TradeEndReason reason)
    {
        foreach (var side in new[] { trade.A, trade.B })
        {
            side.Trade = null;
            if (side.Account is not null && _sessions.ContainsKey(side.Peer))
                Send(side, new TradeEnded(by is null || side == by ? reason : TradeEndReason.TheyCancelled));
        }
    }

    // ---- Store ----

    private void Buy(Session s, uint sequence, string offerId)
    {
        var me = s.Account;
        var offer = Offers.FirstOrDefault(o => o.Id == offerId && o.AvailableAt(DateTimeOffset.UtcNow));
        var purse = offer?.Currency == Currency.Laurels ? me.Progress.Laurels : me.Gems;
        if (Refused(s, sequence, offer is null ? RejectReason.NoSuchOffer
                : offer.Currency == Currency.Laurels && _items.Get(offer.ItemId) is { BuyMany: false }
                    && me.Inventory.Snapshot().Any(c => c.Stack?.ItemId == offer.ItemId) ? RejectReason.AlreadyOwned
                : purse < offer.Price ? (offer.Currency == Currency.Laurels ? RejectReason.NotEnoughLaurels : RejectReason.NotEnoughGems) : 0)) return;
        var got = offer.Roll(_random);
        if (Give(me.Inventory.Copy(), got, new()) is not { } plan)
        {
            Send(s, new ActionRejected(sequence, RejectReason.InventoryFull));
            return;
        }
        if (offer.Currency == Currency.Laurels)
        {
            me.Progress = me.Progress with { Laurels = me.Progress.Laurels - offer.Price };
            Send(s, new LaurelBalance((uint)me.Progress.Laurels));
        }
        else
        {
            me.Gems -= (uint)offer.Price;
            Send(s, new GemBalance(me.Gems));
        }
        ChangeInventory(s, plan);
        Send(s, new StorePurchased(offer.Id, got.Select(g => new WireOfferItem(g.ItemId, (ushort)g.Quantity)).ToList()));
    }

    private void GrowBag(Session s, uint sequence, uint price)
    {
        var me = s.Account;
        var next = NextBagPrice(me);
        if (Refused(s, sequence, next == 0 ? RejectReason.BackpackMaxed : price != next ? RejectReason.PriceChanged
                : me.Gems < next ? RejectReason.NotEnoughGems : 0)) return;
        me.Gems -= next;
        me.Inventory.Grow(me.Inventory.Capacity + BagRow);
        me.Progress = me.Progress with { BagSlots = me.Inventory.Capacity };
        Send(s, new GemBalance(me.Gems));
        Send(s, BackpackOf(me));
        if (me.Inventory.Capacity == Inventory.MaxSlots) Happened(s, "max_bag");
    }

    private static uint NextBagPrice(Account a) =>
        a.Inventory.Capacity >= Inventory.MaxSlots ? 0 : (uint)(a.Inventory.Capacity / BagRow - 2) * BagRowPrice;

    private static YourBackpack BackpackOf(Account a) =>
        new((byte)a.Inventory.Capacity, Inventory.MaxSlots, NextBagPrice(a));

    private static YourPatron PatronOf(Account a) =>
        new((uint)Math.Max(0, ((a.Progress.PatronUntil ?? DateTimeOffset.MinValue) - DateTimeOffset.UtcNow).TotalSeconds),
            PatronPrice, PatronDays);

    // ---- Progress: stats, XP and levels, achievements, paths, looks, errands and goals ----

    private static YourLevel LevelOf(Account a)
    {
        int level = Leveling.LevelOf(a.Xp);
        return new YourLevel((ushort)level, (uint)a.Xp, (uint)Leveling.XpForLevel(level),
            (uint)Leveling.XpForLevel(level + 1));
    }

    /// <summary>A deed of this stat, of an item of this rarity: the totals and goals count it, the path
    /// followed counts it, it earns its XP, and what it completes is announced.</summary>
    private void Counted(Session s, Stat stat, int rarity, long amount = 1)
    {
        var me = s.Account;
        var (progress, completed) = me.Progress.Add(stat, amount, DateTimeOffset.UtcNow, LaurelRules);
        me.Progress = progress with { Paths = progress.Paths.Counted(stat, amount, QuestRules) };
        if (me.Progress.Paths != progress.Paths) Send(s, PathsOf(me));
        if (completed.Count > 0)
        {
            Send(s, new LaurelBalance((uint)me.Progress.Laurels));
            Send(s, GoalsOf(me));
        }
        GainXp(s, stat switch
        {
            Stat.Breaks => Leveling.BreakXp(rarity),
            Stat.Harvests => Leveling.HarvestXp(rarity),
            Stat.Splices => Leveling.SpliceXp(rarity),
            _ => 0,
        } * amount);
        CheckAchievements(s);
    }

    /// <summary>A named one-off for the event achievements.</summary>
    private void Happened(Session s, string evt)
    {
        s.Account.Events[evt] = s.Account.Events.GetValueOrDefault(evt) + 1;
        CheckAchievements(s);
    }

    private void GainXp(Session s, long xp)
    {
        if (xp <= 0) return;
        var me = s.Account;
        int before = Leveling.LevelOf(me.Xp);
        me.Xp = Math.Min(Leveling.MaxXp, me.Xp + xp);
        Send(s, LevelOf(me));
        int after = Leveling.LevelOf(me.Xp);
        if (after > before && s.World is { } world) Broadcast(world, new LevelUp(s.PlayerId, (ushort)after));
    }

    /// <summary>Every achievement newly reached is unlocked, shown over the player and paid in laurels.</summary>
    private void CheckAchievements(Session s)
    {
        var me = s.Account;
        var had = me.Progress.Achievements;
        int level = Leveling.LevelOf(me.Xp);
        var reached = AchievementRules.All.Where(a => !had.Contains(a.Id) && (a.Stat is { } stat ? me.Progress.Total(stat) >= a.Target
            : a.Level is { } need ? level >= need
            : me.Events.GetValueOrDefault(a.Event ?? "") >= a.Target)).ToList();
        if (reached.Count == 0) return;
        var earned = new HashSet<string>(had);
        long laurels = me.Progress.Laurels;
        foreach (var a in reached)
        {
            earned.Add(a.Id);
            // An achievement that stands in for another pays only what it gives alone.
            long pay = AchievementRules.All.Any(o => o.Replaces == a.Id && earned.Contains(o.Id)) ? 0
                : a.Replaces is { } replaced && had.Contains(replaced) ? a.Laurels - (AchievementRules.Get(replaced)?.Laurels ?? 0)
                : a.Laurels;
            laurels = Math.Min(LaurelRules.MaxBalance, laurels + Math.Max(0, pay));
        }
        me.Progress = me.Progress with { Achievements = earned, Laurels = laurels };
        foreach (var a in reached)
        {
            Send(s, new AchievementUnlocked(a.Id));
            if (s.World is { } world)
                foreach (var other in InWorld(world).Where(p => p != s)) Send(other, new AchievementShown(s.PlayerId, a.Tier));
        }
        Send(s, new LaurelBalance((uint)laurels));
    }

    private PathsState PathsOf(Account a)
    {
        var paths = a.Progress.Paths;
        return new PathsState(paths.Active ?? "", QuestRules.Paths.Select(p => new WirePath(p.Id, (byte)paths.RankOf(p.Id),
            (uint)paths.CountOf(p.Id), paths.Maxed(p.Id) ? 0 : (uint)p.Targets[paths.RankOf(p.Id)])).ToList());
    }

    /// <summary>The followed path's count reached its mark: the rank rises and its reward is paid.</summary>
    private void ClaimPath(Session s, uint sequence)
    {
        var me = s.Account;
        var paths = me.Progress.Paths;
        if (Refused(s, sequence, paths.ReadyToClaim(QuestRules) ? 0 : RejectReason.QuestNotDone)) return;
        var reward = QuestRules.Rewards[paths.RankOf(paths.Active!)];
        var ranked = paths.RankedUp();
        me.Gems = (uint)Math.Min(uint.MaxValue, me.Gems + reward.Gems);
        me.Progress = me.Progress with
        {
            Paths = ranked,
            Laurels = Math.Min(LaurelRules.MaxBalance, me.Progress.Laurels + reward.Laurels),
        };
        Send(s, PathsOf(me));
        Send(s, new GemBalance(me.Gems));
        Send(s, new LaurelBalance((uint)me.Progress.Laurels));
        GainXp(s, reward.Xp);
        if (ranked.Maxed(ranked.Active!)) Happened(s, QuestRules.Get(ranked.Active!)!.MasteryEvent);
        else CheckAchievements(s);
    }

    /// <summary>A tone the player may wear (patron tones for patrons), a scar earned by mastering its path,
    /// a title unlocked by the player's totals: saved, and the new look shown to everyone in the world.</summary>
    private void Customize(Session s, uint sequence, CustomizeRequest c)
    {
        var me = s.Account;
        var tone = LookRules.Tone(c.SkinTone);
        var patron = me.Progress.PatronUntil is { } until && until > DateTimeOffset.UtcNow;
        if (Refused(s, sequence, tone is null ? RejectReason.NotUnlocked
                : tone.Patron && !patron ? RejectReason.NotPatron
                : c.FaceScar.Length > 0 && !me.Progress.Paths.Scars(QuestRules).Contains(c.FaceScar) ? RejectReason.NotUnlocked
                : c.Title.Length > 0 && LookRules.Title(c.Title)?.UnlockedBy(me.Progress) != true ? RejectReason.NotUnlocked
                : 0)) return;
        me.Progress = me.Progress with
        {
            SkinTone = tone.Id,
            FaceScar = c.FaceScar.Length > 0 ? c.FaceScar : null,
            Title = c.Title.Length > 0 ? c.Title : null,
        };
        var changed = new PlayerLookChanged(s.PlayerId, LookOf(me));
        if (s.World is { } world) Broadcast(world, changed);
        else Send(s, changed);
    }

    /// <summary>The splice book: every splice the server knows, in the chapter of its result's rarity;
    /// the ones the player has made name their seeds and result.</summary>
    private YourJournal JournalOf(Account a) => new(SpliceRecipes.Select(r =>
    {
        int rarity = _items.Get(r.Value)?.Rarity ?? 0;
        bool found = a.SplicesFound.Contains(r.Value);
        return new JournalEntry((byte)SpliceJournal.ChapterOf(rarity), (ushort)rarity, found ? r.Value : "",
            found ? r.Key.Item1 : "", found ? r.Key.Item2 : "");
    }).ToList());

    /// <summary>A splice made: counted, and written into the journal the first time.</summary>
    private void Discovered(Session s, string result)
    {
        Counted(s, Stat.Splices, _items.Get(result)?.Rarity ?? 0);
        if (s.Account.SplicesFound.Add(result)) Send(s, JournalOf(s.Account));
    }

    private ErrandInfo ErrandOf(Account a)
    {
        var now = DateTimeOffset.UtcNow;
        var errand = LaurelRules.ErrandFor(a.Id, LaurelRules.DayOf(now));
        return new ErrandInfo(errand.ItemA, (ushort)errand.QuantityA, errand.ItemB, (ushort)errand.QuantityB,
            a.Progress.ErrandDoneDay == errand.Day, (uint)LaurelRules.UntilNextDay(now).TotalSeconds, (byte)LaurelRules.ErrandLaurels);
    }

    private GoalProgress GoalsOf(Account a)
    {
        var now = DateTimeOffset.UtcNow;
        var progress = a.Progress.AsOf(now);
        return new GoalProgress((uint)LaurelRules.UntilNextWeek(now).TotalSeconds, LaurelRules.AllGoals
            .Select(g => new WireGoal(g.Kind, g.Id, g.Stat, (uint)Math.Min(uint.MaxValue, progress.Count(g)), (uint)g.Target,
                (byte)g.Laurels, progress.Claimed(g))).ToList());
    }

    private void SendErrands(Session s)
    {
        if (LaurelRules is null) return;
        s.Account.Progress = s.Account.Progress.AsOf(DateTimeOffset.UtcNow);
        Send(s, ErrandOf(s.Account));
        Send(s, GoalsOf(s.Account));
        Send(s, new LaurelBalance((uint)s.Account.Progress.Laurels));
    }

    /// <summary>Today's two items leave the bag, once a day, for the errand's laurels.</summary>
    private void HandInErrand(Session s, uint sequence)
    {
        var me = s.Account;
        if (LaurelRules is null) return;
        var errand = ErrandOf(me);
        if (Refused(s, sequence, errand.Done ? RejectReason.ErrandDone : 0)) return;
        var copy = me.Inventory.Copy();
        var changes = new List<SlotChange>();
        foreach (var (item, need) in new[] { (errand.ItemA, (int)errand.QuantityA), (errand.ItemB, (int)errand.QuantityB) })
        {
            int left = need;
            for (int slot = 0; slot < copy.Capacity && left > 0; slot++)
                if (copy[slot] is { } held && held.ItemId == item && copy.PlanRemove(slot, Math.Min(left, held.Quantity)) is { } removed)
                {
                    left -= Math.Min(left, held.Quantity);
                    copy.Apply([removed]);
                    changes.Add(removed);
                }
            if (Refused(s, sequence, left > 0 ? RejectReason.ErrandItemsMissing : 0)) return;
        }
        ChangeInventory(s, changes.GroupBy(c => c.Slot).Select(g => g.Last()).ToList());
        me.Progress = me.Progress with
        {
            Laurels = Math.Min(LaurelRules.MaxBalance, me.Progress.Laurels + LaurelRules.ErrandLaurels),
            ErrandDoneDay = LaurelRules.DayOf(DateTimeOffset.UtcNow),
        };
        SendErrands(s);
    }
}
