using System;
using System.Collections.Generic;
using System.Linq;

namespace Talvizo.Core.Items
{
    /// <summary>What one slot holds: an item, its count and, for a weighed item, its weight. Empty slots are null.</summary>
    public readonly record struct ItemStack(string ItemId, int Quantity, int Weight = 0)
    {
        /// <summary>The heaviest weight a single weighed item may carry.</summary>
        public const int MaxWeight = 100_000;
    }

    /// <summary>One changed slot: the stack now there, or null if it emptied.</summary>
    public readonly record struct SlotChange(int Slot, ItemStack? Stack);

    /// <summary>A player's backpack — the server's word on what they carry. It starts 24 slots deep and can be made
    /// deeper, up to <see cref="MaxSlots"/>; slots past Capacity are never read or filled. The first 8 are the hotbar.</summary>
    public sealed partial class Inventory
    {
        public const int BaseSlots = 24;
        public const int MaxSlots = 128;
        public const int HotbarSlots = 8;

        private readonly ItemCatalog _catalog;
        private readonly ItemStack?[] _slots = new ItemStack?[MaxSlots];
        public int Capacity { get; private set; } = BaseSlots;

        /// <summary>-1 is "none chosen".</summary>
        public int SelectedHotbar { get; set; } = -1;

        // The hotbar hands out sequence numbers instead of clocking reads — a counter is exact and a test can say
        // which stack is least recent.
        private readonly long[] _usedAt = new long[HotbarSlots];
        private long _uses;

        public Inventory(ItemCatalog catalog) => _catalog = catalog;

        /// <summary>Whether a hotbar slot takes this item at all. Gear lives in the backpack alone.</summary>
        public static bool HotbarAllows(ItemDefinition def) => def.Kind != ItemKind.Wearable;

        /// <summary>Deepens the bag. Shallower is a caller bug, not a no-op someone might mistake for success.</summary>
        public void Grow(int capacity)
        {
            if (capacity < Capacity || capacity > MaxSlots)
                throw new ArgumentOutOfRangeException(nameof(capacity), $"A bag can grow from {Capacity} to at most {MaxSlots}, not {capacity}.");
            Capacity = capacity;
        }

        /// <summary>An independent copy, hotbar history included.</summary>
        public Inventory Copy()
        {
            var copy = new Inventory(_catalog) { Capacity = Capacity, SelectedHotbar = SelectedHotbar, _uses = _uses };
            Array.Copy(_usedAt, copy._usedAt, HotbarSlots);
            copy.Load(Snapshot());
            return copy;
        }

        public ItemStack? this[int slot] => slot >= 0 && slot < Capacity ? _slots[slot] : null;

        /// <summary>The used slots within Capacity, each with the stack it holds.</summary>
        public IEnumerable<SlotChange> Snapshot() => Enumerable.Range(0, Capacity).Where(i => _slots[i] != null).Select(i => new SlotChange(i, _slots[i]));

        /// <summary>Most of this item the bag could still take, by the same rules the fill follows — so the room and
        /// the take cannot disagree about whether the hotbar counts. 0 means the item is unknown or the bag has
        /// nowhere left for any of it.</summary>
        public int RoomFor(string itemId)
        {
            var def = _catalog.Get(itemId);
            return def is null ? 0 : RoomIn(i => _slots[i], Capacity, def);
        }

        /// <summary>The room <see cref="Fill"/> would find, as a formula of its own rather than a copy of its loops —
        /// for a caller that answers from outside this table's bytes.</summary>
        public static int RoomIn(Func<int, ItemStack?> slotAt, int capacity, ItemDefinition def)
        {
            var left = def.Id;
            var gap = 0;
            bool met = false, hotbar = false;
            for (int i = 0; i < capacity; i++) if (slotAt(i) is { } s)
            {
                if (s.ItemId == left) { met = true; gap += Math.Max(0, def.StackLimit - s.Quantity); }
            }
            else if (i >= HotbarSlots || HotbarAllows(def)) hotbar = true;
            // The answer is per slot, not per unit: a weighed kind fits 1 if any usable slot is
            // empty, else 0. A held stack limits room to the sum of its gaps, so with limit 200
            // and stacks of 150 and 200 the room is 50, even with empty slots left, since a held
            // item only tops up.
            return def.Weighed ? (hotbar ? 1 : 0) : (met ? gap : (hotbar ? def.StackLimit : 0));
        }

        // Places onto a working array, returning how many weren't placed.
        private int Fill(ItemStack?[] slots, ItemDefinition def, int quantity, ISet<int> touched, int weight = 0)
        {
            var left = quantity;
            bool met = false;
            // A weighed item never stacks: every one takes a slot of its own.
            for (int i = 0; i < Capacity && left > 0 && !def.Weighed; i++) if (slots[i] is { } s && s.ItemId == def.Id)
            {
                met = true;
                var added = Math.Min(left, def.StackLimit - s.Quantity);
                if (added > 0) { slots[i] = s with { Quantity = s.Quantity + added }; touched.Add(i); left -= added; }
            }
            // An item already held only tops up its stack; gear stays where it is.
            if (met && !HotbarAllows(def)) return left;
            // A topped-up stack that lives only in the backpack is brought onto the hotbar.
            if (met)
            {
                // touched is sorted, so this is the lowest slot just topped up; -1 means no stack
                // had room, which the hotbar check below passes over.
                int h = touched.Where(i => slots[i]?.ItemId == def.Id).DefaultIfEmpty(-1).First();
                if (h >= HotbarSlots
                    && !Enumerable.Range(0, HotbarSlots).Any(i => slots[i]?.ItemId == def.Id))
                {
                    // HotbarRoom may pick a stack that is in use; the swap sends it to the
                    // backpack slot h rather than dropping it.
                    var into = HotbarRoom(slots);
                    (slots[into], slots[h]) = (slots[h], slots[into]);
                    touched.Add(into);
                }
                return left;
            }
            if (left == 0) return left;
            var from = HotbarAllows(def) ? 0 : HotbarSlots;
            // The search stops at Capacity, so slots past it are never filled even though the
            // array holds MaxSlots.
            int emptySlot = from < Capacity ? Array.FindIndex(slots, from, Capacity - from, s => s == null) : -1;
            if (emptySlot < 0) return left; // the bag is full (or had no room this kind could use)
            int to = emptySlot;
            if (to >= HotbarSlots && HotbarAllows(def))
            {
                // The empty backpack slot takes whatever the hotbar slot held, so an evicted stack
                // moves rather than vanishes; if the hotbar had a free slot this copies null over
                // null.
                to = HotbarRoom(slots);
                slots[emptySlot] = slots[to];
                touched.Add(emptySlot);
            }
            // A new stack holds at most StackLimit, so a pickup larger than one stack returns the
            // rest and the plan is refused; a new item never spreads over two slots.
            var topped = Math.Min(left, def.StackLimit);
            slots[to] = new ItemStack(def.Id, topped, def.Weighed ? weight : 0);
            touched.Add(to);
            return left - topped;
        }

        // A free hotbar slot, else the least recently used one (never the one in hand).
        private int HotbarRoom(ItemStack?[] slots)
        {
            int free = Array.FindIndex(slots, 0, HotbarSlots, s => s == null);
            if (free >= 0) return free;
            var victim = -1;
            // Scanning from the top with a strict less-than lets the lowest slot win a tie, such
            // as two slots both at 0 before any use.
            for (int i = HotbarSlots - 1; i >= 0; i--)
                if (i != SelectedHotbar && (victim < 0 || _usedAt[i] < _usedAt[victim])) victim = i;
            return victim;
        }

        /// <summary>The slots a pickup of this kind and quantity would change, computed on a copy — null when there is
        /// no room (or the item means nothing in this catalog), which is not an error: the caller asked a question and
        /// nothing was asked of it. Weighed items go through the stack form below.</summary>
        public IReadOnlyList<SlotChange> PlanAdd(string itemId, int quantity)
        {
            // A quantity under 1 is treated like an unknown item and answers null.
            var def = quantity >= 1 ? _catalog.Get(itemId) : null;
            if (def is null || def.Weighed) return null;
            // Planning works on a clone, so a refused plan leaves the bag and its hotbar history
            // untouched.
            var after = (ItemStack?[])_slots.Clone();
            var touched = new SortedSet<int>();
            return Fill(after, def, quantity, touched) == 0
                ? touched.Select(i => new SlotChange(i, after[i])).ToList()
                : null;
        }

        /// <summary>A stack, then: a weighed kind comes one at a time with its weight; any other kind must carry no
        /// weight.</summary>
        public IReadOnlyList<SlotChange> PlanAdd(ItemStack stack)
        {
            var def = _catalog.Get(stack.ItemId);
            if (def is null) return null;
            if (!def.Weighed) return stack.Weight == 0 ? PlanAdd(stack.ItemId, stack.Quantity) : null;
            // A weighed item must weigh between 1 and MaxWeight; a weight of 0 is refused.
            if (stack.Quantity != 1 || stack.Weight is < 1 or > ItemStack.MaxWeight) return null;
            var after = (ItemStack?[])_slots.Clone();
            var touched = new SortedSet<int>();
            return Fill(after, def, 1, touched, stack.Weight) == 0
                ? touched.Select(i => new SlotChange(i, after[i])).ToList()
                : null;
        }

        /// <summary>Trades stacks out and then fills a slot with what they came to — computed exactly as
        /// <see cref="PlanAdd(string, int)"/> would compute the fill alone, but against the inventory after the spending:
        /// a stack drained to nothing is a gap the plan may refill in this very change, which is what trading one full
        /// stack for another needs. Null when any stack would come up short, or when no room answers for the item.</summary>
        public IReadOnlyList<SlotChange> PlanExchange(IReadOnlyList<(int Slot, int Quantity)> spend, string gainItem, int gainQuantity)
        {
            var def = gainQuantity >= 1 ? _catalog.Get(gainItem) : null;
            if (def is null || def.Weighed) return null;
            var after = (ItemStack?[])_slots.Clone();
            var touched = new SortedSet<int>();
            foreach (var (slot, q) in spend)
            {
                // Each spend is checked against the running copy, so naming one slot twice must
                // fit its stack in total: 10 held, spends of 6 and 6 refuse.
                if (slot < 0 || slot >= Capacity || q < 1 || after[slot] is not { } s || s.Quantity < q) return null;
                // A stack spent to nothing becomes null here, leaving a gap that Fill may use for
                // the gain.
                after[slot] = s.Quantity == q ? null : s with { Quantity = s.Quantity - q };
                touched.Add(slot);
            }
            return Fill(after, def, gainQuantity, touched) == 0
                ? touched.Select(i => new SlotChange(i, after[i])).ToList()
                : null;
        }

        /// <summary>Empties a slot or thins its stack. Null when the slot does not hold that much.</summary>
        public SlotChange? PlanRemove(int slot, int quantity)
        {
            if (slot < 0 || slot >= Capacity || quantity < 1 || _slots[slot] is not { } s || s.Quantity < quantity)
                return null;
            var after = s.Quantity == quantity ? (ItemStack?)null : s with { Quantity = s.Quantity - quantity };
            return new SlotChange(slot, after);
        }

        /// <summary>Moves between slots: onto an empty slot whole, onto a like stack as far as it has room, or trading
        /// places with an unlike stack whole. Quantity 0 means the whole stack.</summary>
        public (IReadOnlyList<SlotChange> Changes, MoveRefusal Refusal) PlanMove(int from, int to, int quantity)
        {
            if (from < 0 || from >= Capacity || to < 0 || to >= Capacity || from == to)
                return (null, MoveRefusal.BadSlot);
            if (_slots[from] is not { } source)
                return (null, MoveRefusal.EmptySource);
            if (quantity < 0 || quantity > source.Quantity)
                return (null, MoveRefusal.BadQuantity);
            // Quantity 0 and the full quantity mean the same move.
            var amount = quantity == 0 ? source.Quantity : quantity;
            var def = _catalog.Get(source.ItemId);
            // The hotbar never takes gear — neither moved in, nor swapped in for a stack leaving it.
            if ((to < HotbarSlots && !HotbarAllows(def))
                || (from < HotbarSlots
                && _slots[to] is { } replaced && replaced.ItemId != source.ItemId
                && amount == source.Quantity
                && _catalog.Get(replaced.ItemId) is { } swapped && !HotbarAllows(swapped)))
                return (null, MoveRefusal.NotForHotbar);
            if (_slots[to] is not { } target)
            {
                // Splitting into an empty slot would leave two stacks of one item.
                if (amount == source.Quantity)
                    return (new[] { new SlotChange(from, null), new SlotChange(to, source) }, MoveRefusal.None);
                // A partial move onto an empty slot is refused to keep one stack per item.
                return (null, MoveRefusal.OneStackPerItem);
            }
            if (target.ItemId == source.ItemId && def.Weighed)
                // Two of one weighed kind never merge: they trade places, each with its weight.
                return (new[] { new SlotChange(from, target), new SlotChange(to, source) }, MoveRefusal.None);
            if (target.ItemId == source.ItemId)
            {
                int room = def.StackLimit - target.Quantity;
                // A full target refuses the move instead of returning an empty change list.
                if (room <= 0) return (null, MoveRefusal.TargetFull);
                // Only what fits moves: with limit 200, target 180 and amount 50, 20 moves and 30
                // stay at the source.
                int moved = Math.Min(room, amount);
                var changes = new[]
                {
                    new SlotChange(from, moved == source.Quantity ? null : source with { Quantity = source.Quantity - moved }),
                    new SlotChange(to, target with { Quantity = target.Quantity + moved }),
                };
                return (changes, MoveRefusal.None);
            }
            if (amount == source.Quantity)
                return (new[] { new SlotChange(from, target), new SlotChange(to, source) }, MoveRefusal.None);
            // A partial stack cannot swap with an unlike stack, since half of it would have
            // nowhere to go.
            return (null, MoveRefusal.SlotConflict);
        }

        /// <summary>The sort rank of a kind: consumables, tools, staffs and blocks that do something lead; then plain
        /// blocks, backgrounds and seeds; everything else last. Zero is the head.</summary>
        public static int SortGroup(ItemDefinition def) => def switch
        {
            { Kind: ItemKind.Consumable } => 0,
            { Tool: not null } => 0,
            { Staff: not null } => 0,
            { Kind: ItemKind.Block, IsLock: false, Text: 0, Display: false, Vending: false, Worth: null } => 1,
            { Kind: ItemKind.Block } => 0,
            { Kind: ItemKind.Background } => 2,
            { Kind: ItemKind.Seed } => 3,
            _ => 4,
        };

        /// <summary>Sorts the slots from <paramref name="from"/> on: like items merge into full stacks, ordered by
        /// rank, rarity, name and id; weighed items keep a slot each, heaviest first. Slots before it keep their
        /// place. Returns only the slots that change.</summary>
        public IReadOnlyList<SlotChange> PlanSort(int from)
        {
            // Weighed items are kept as they are; every other item is totalled by id and restacked below.
            var junk = new Dictionary<string, int>(StringComparer.Ordinal);
            var fish = new List<ItemStack>();
            for (int i = from; i < Capacity; i++) if (_slots[i] is { } s)
            {
                // This assumes every held item is in the catalog; an unknown id here would throw.
                if (_catalog.Get(s.ItemId).Weighed) fish.Add(s);
                else junk[s.ItemId] = junk.GetValueOrDefault(s.ItemId) + s.Quantity;
            }

            // Distinct keeps one entry per weighed id, so all its items come out together in one
            // run below.
            var ordered = junk.Keys.Concat(fish.Select(w => w.ItemId)).Distinct()
                .Select(id => _catalog.Get(id))
                .OrderBy(SortGroup).ThenBy(d => d.Rarity).ThenBy(d => d.Name, StringComparer.Ordinal).ThenBy(d => d.Id, StringComparer.Ordinal)
                .ToList();

            // Slots before from stay null in this array but are never compared, so they are not
            // reported.
            var after = new ItemStack?[Capacity];
            int at = from;
            foreach (var def in ordered)
                if (def.Weighed)
                    // Heaviest first, so the top slot of a kind holds its heaviest one.
                    foreach (var w in fish.Where(w => w.ItemId == def.Id).OrderByDescending(w => w.Weight))
                        after[at++] = w;
                else
                {
                    var remaining = junk[def.Id];
                    while (remaining > 0)
                    {
                        var placed = Math.Min(remaining, def.StackLimit);
                        after[at++] = new ItemStack(def.Id, placed, 0);
                        remaining -= placed;
                    }
                }

            // Merging can free slots; the leftover tail comes out null and is reported so the old
            // stacks there are cleared.
            var changed = new List<SlotChange>();
            for (int i = from; i < Capacity; i++)
                if (after[i] != _slots[i]) changed.Add(new SlotChange(i, after[i]));
            return changed;
        }

        /// <summary>Applies planned changes in order — several can touch one slot (emptying a source, then placing its
        /// stack in the target). A stack that just appeared on the hotbar stops being the oldest thing there.</summary>
        public void Apply(IEnumerable<SlotChange> changes)
        {
            // Changes apply in order, so a later change to the same slot wins.
            foreach (var (slot, stack) in changes)
            {
                _slots[slot] = stack;
                // Every placement on the hotbar, a thinned stack included, gets a fresh sequence
                // number, making it the newest; emptying a slot leaves its number.
                if (slot < HotbarSlots && stack != null) _usedAt[slot] = ++_uses;
            }
        }
    }
}
