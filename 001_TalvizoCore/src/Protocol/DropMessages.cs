namespace Talvizo.Core.Protocol;

public sealed record InventoryDelta(uint Revision, IReadOnlyList<WireSlot> Slots) : IServerMessage
{
	public MessageType Type => MessageType.InventoryDelta;
	public void WriteBody(PacketWriter w) { w.U32(Revision); WireSlots.Write(w, Slots); }
	internal static InventoryDelta Read(ref PacketReader r) => new(r.ReadU32(), WireSlots.Read(ref r));

	/// <summary>
	/// Records compare lists by reference; this compares slots element by element so two reads of
	/// the same packet are equal.
	/// </summary>
	public bool Equals(InventoryDelta? o) => o is not null && Revision == o.Revision && Slots.SequenceEqual(o.Slots);
	/// <summary>
	/// Hashes only the count, which stays consistent with the element-wise Equals.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(Revision, Slots.Count);
}

/// <summary>
/// Server -> client. An item was just dropped on the ground somewhere, so everyone nearby can see it and maybe pick it up.
/// <para><paramref name="ThrownBy"/> is the <i>actor's entity id</i> of whoever threw it (0 when it was set down). It lets the client character
/// play its throw animation for the right drop exactly when it spawns &mdash; far more robust than matching by item and angle, which can collide.</para>
/// <para><paramref name="WaitMs"/> keeps a player's own drop from being grabbed for a moment (24a.3w.a). 0 for everything else.</para>
/// </summary>
public sealed record DropSpawned(uint DropId, string ItemId, ushort Quantity,
	float X, float Y, uint ThrownBy = 0, ushort WaitMs = 0, uint Weight = 0) : IServerMessage
{
	public MessageType Type => MessageType.DropSpawned;
	/// <summary>Weight is the tile-fractions this item weighs (24.3). 0 means "no weight" (tools, ore, furniture...).</summary>
	public void WriteBody(PacketWriter w) => w.U32(DropId).String(ItemId, 48).U16(Quantity).F32(X).F32(Y).U32(ThrownBy).U16(WaitMs).U32(Weight);

	internal static DropSpawned Read(ref PacketReader r)
	{
		var dropId = r.ReadU32();
		var item = r.ReadString(48);
		if (!World.ChunkCodec.IsValidId(item)) throw new ProtocolException($"Invalid drop item '{item}'.");
		// Arguments evaluate left to right, so the reads follow the field order WriteBody uses.
		var drop = new DropSpawned(dropId, item, r.ReadU16(), r.ReadF32(), r.ReadF32(), r.ReadU32(), r.ReadU16(), r.ReadU32());
		// Weight is checked after the whole body is read, so the reader has consumed the message
		// before rejecting it.
		if (drop.Weight > Items.ItemStack.MaxWeight) throw new ProtocolException("A drop's weight is out of range.");
		return drop;
	}
}

/// <summary>One dropped item as it travels in a <see cref="DropBatch"/>.</summary>
/// <param name="Item">Index into the batch's string dictionary</param>
public readonly record struct BatchedDrop(uint DropId, ushort Item, ushort Quantity, float X, float Y);

/// <summary>
/// Server -> client. Many dropped items at once, as a dictionary of item ids and a list of
/// references into it &mdash; so the same id is only written once per batch, not on every drop
/// (24f.5d: a chunk's worth of a popular drop repeats it constantly).
/// </summary>
public sealed record DropBatch(IReadOnlyList<string> Items, IReadOnlyList<BatchedDrop> Drops) : IServerMessage
{
	public const int MaxItems = 1000;
	public const int MaxDrops = 8000;

	public MessageType Type => MessageType.DropBatch;
	public void WriteBody(PacketWriter w)
	{
		// Counts are written as u16; Of keeps them within MaxItems and MaxDrops, which both fit.
		w.U16((ushort)Items.Count);
		foreach (var item in Items) w.String(item, 48);
		w.U16((ushort)Drops.Count);
		foreach (var d in Drops) w.U32(d.DropId).U16(d.Item).U16(d.Quantity).F32(d.X).F32(d.Y);
	}

	internal static DropBatch Read(ref PacketReader r)
	{
		var itemCount = r.ReadU16();
		// Counts are checked before allocating, so a hostile count can't size the lists past the
		// limits.
		if (itemCount > MaxItems) throw new ProtocolException("Too many items in a drop batch.");
		var items = new List<string>(itemCount);
		for (var i = 0; i < itemCount; i++)
		{
			var item = r.ReadString(48);
			if (!World.ChunkCodec.IsValidId(item)) throw new ProtocolException($"Invalid drop item '{item}'.");
			items.Add(item);
		}
		var dropCount = r.ReadU16();
		if (dropCount > MaxDrops) throw new ProtocolException("Too many drops in a batch.");
		var drops = new List<BatchedDrop>(dropCount);
		for (var i = 0; i < dropCount; i++)
		{
			var drop = new BatchedDrop(r.ReadU32(), r.ReadU16(), r.ReadU16(), r.ReadF32(), r.ReadF32());
			// Indexes are checked against this batch's own dictionary, so Spawned can index Items
			// without a range check.
			if (drop.Item >= itemCount) throw new ProtocolException("A batched drop names an item the batch doesn't list.");
			drops.Add(drop);
		}
		return new DropBatch(items, drops);
	}

	/// <summary>The same drops in their plain form, for clients that build <see cref="DropSpawned"/> objects.</summary>
	public IEnumerable<DropSpawned> Spawned() => Drops.Select(d => new DropSpawned(d.DropId, Items[d.Item], d.Quantity, d.X, d.Y));

	/// <summary>
	/// Folds a stream of spilled drops into batches whose dictionary and drop count both fit the
	/// protocol's limits, deduplicating item ids as it goes.
	/// </summary>
	public static IEnumerable<DropBatch> Of(IEnumerable<(uint DropId, string Item, ushort Quantity, float X, float Y)> drops)
	{
		var items = new List<string>();
		var index = new Dictionary<string, ushort>(StringComparer.Ordinal);
		var batch = new List<BatchedDrop>();
		foreach (var (id, item, quantity, x, y) in drops)
		{
			// The dictionary is full only when the item is new; a repeated item still fits, so a
			// batch closes on a new 1001st item or the 8001st drop. Both limits match what Read
			// accepts.
			if (!index.ContainsKey(item) && items.Count >= MaxItems || batch.Count >= MaxDrops)
			{
				yield return new DropBatch(items, batch);
				// Fresh lists, not Clear: the batch just yielded keeps the old ones as its Items
				// and Drops.
				items = [];
				index = new Dictionary<string, ushort>(StringComparer.Ordinal);
				batch = [];
			}
			// Indexes are assigned in first-seen order, so each index is the item's position in
			// items; with MaxItems at 1000 the cast to ushort can't overflow.
			if (!index.TryGetValue(item, out var at)) { index[item] = at = (ushort)items.Count; items.Add(item); }
			batch.Add(new BatchedDrop(id, at, quantity, x, y));
		}
		// An empty input yields no batch at all, never an empty one.
		if (batch.Count > 0) yield return new DropBatch(items, batch);
	}

	public bool Equals(DropBatch? o) => o is not null && Items.SequenceEqual(o.Items) && Drops.SequenceEqual(o.Drops);
	public override int GetHashCode() => HashCode.Combine(Items.Count, Drops.Count);
}

#if false // Out of the build: a copy of DropRemovedReason; the one built is in ProtocolEnums.cs.
public enum DropRemovedReason : byte { PickedUp, Despawned }
#endif

/// <summary>Server -> client. A dropped item is gone (someone picked it up, or it despawned).</summary>
public sealed record DropRemoved(uint DropId, DropRemovedReason Reason) : IServerMessage
{
	public MessageType Type => MessageType.DropRemoved;
	public void WriteBody(PacketWriter w) => w.U32(DropId).Enum(Reason);
	internal static DropRemoved Read(ref PacketReader r) => new(r.ReadU32(), r.ReadEnum<DropRemovedReason>());
}
