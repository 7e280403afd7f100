using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Presentation;

/// <summary>
/// Items lying in the world: each one's sprite, with its quantity beside it when there is more
/// than one. A thrown drop flies from the thrower's hand and is drawn faded until its wait is
/// over; a planted seed flies from the hand to its tile and is gone.
/// </summary>
public partial class DropsView : Node2D
{
    private const float FlightSeconds = 0.35f;
    private const float DropSize = 16f;

    /// <summary>A drop as it is drawn.</summary>
    public sealed record Drop(string ItemId, int Quantity, Vector2 Position, Texture2D Texture);

    private sealed class Flight
    {
        public Vector2 From, To;
        public Texture2D Texture;
        public double Age, Wait;
    }

    private readonly Dictionary<uint, Drop> _drops = new();
    private readonly Dictionary<uint, Flight> _thrown = new();
    private readonly List<Flight> _seeds = new();
    /// <summary>The drops the body is on that NoRoom has already been raised for.</summary>
    private readonly HashSet<uint> _told = new();
    private AssetRegistry _assets;

    public ItemCatalog? Items { get; set; }

    /// <summary>Whether the bag can take so many of an item; set by the host.</summary>
    public Func<string, int, bool>? HaveRoomFor { get; set; }

    /// <summary>Whether a point in the world touches the player's own body; set by the host.</summary>
    public Func<Vector2, bool>? Touching { get; set; }

    /// <summary>Raised once each time the body reaches a drop the bag can't take whole: the item,
    /// and whether none of it fits.</summary>
    public event Action<string, bool>? NoRoom;

    public int Count => _drops.Count;

    /// <summary>How many drops came flying from a hand.</summary>
    public int Thrown { get; private set; }

    /// <summary>The quantity labels drawn.</summary>
    public IEnumerable<int> CountsShown() => _drops.Values.Where(d => d.Quantity > 1).Select(d => d.Quantity);

    public void Initialize(AssetRegistry assets) => _assets = assets;

    public void Add(DropSpawned drop, Vector2? from, double waitSeconds = 0)
    {
        var shown = new Drop(drop.ItemId, drop.Quantity, new Vector2(drop.X, drop.Y), _assets.GetSprite(drop.ItemId));
        _drops[drop.DropId] = shown;
        if (from is { } hand)
        {
            _thrown[drop.DropId] = new Flight { From = hand, To = shown.Position, Texture = shown.Texture, Wait = waitSeconds };
            Thrown++;
        }
        QueueRedraw();
    }

    /// <summary>Takes a drop away; the drop as it was drawn, or null for one not shown.</summary>
    public Drop? Remove(uint dropId)
    {
        _thrown.Remove(dropId);
        _told.Remove(dropId);
        if (!_drops.Remove(dropId, out var drop)) return null;
        QueueRedraw();
        return drop;
    }

    /// <summary>A seed flung from the hand to the tile it is planted in.</summary>
    public void FlySeed(string itemId, Vector2 from, Vector2 to)
    {
        _seeds.Add(new Flight { From = from, To = to, Texture = _assets.GetSprite(itemId) });
        QueueRedraw();
    }

    public override void _Process(double delta)
    {
        foreach (var flight in _thrown.Values.Concat(_seeds)) flight.Age += delta;
        // A thrown drop settles once it has landed and its wait is over.
        var settled = _thrown.Where(f => f.Value.Age >= Math.Max(FlightSeconds, f.Value.Wait)).Select(f => f.Key).ToList();
        foreach (var id in settled) _thrown.Remove(id);
        _seeds.RemoveAll(f => f.Age >= FlightSeconds);
        if (_thrown.Count > 0 || _seeds.Count > 0 || settled.Count > 0) QueueRedraw();

        if (Touching == null || HaveRoomFor == null) return;
        foreach (var (id, drop) in _drops)
        {
            if (_thrown.ContainsKey(id) || !Touching(drop.Position))
            {
                _told.Remove(id);
                continue;
            }
            if (!_told.Add(id) || HaveRoomFor(drop.ItemId, drop.Quantity)) continue;
            NoRoom?.Invoke(drop.ItemId, !HaveRoomFor(drop.ItemId, 1));
        }
    }

    public override void _Draw()
    {
        var font = ThemeDB.FallbackFont;
        var half = new Vector2(DropSize / 2, DropSize / 2);
        foreach (var (id, drop) in _drops)
        {
            var at = drop.Position;
            var colour = Colors.White;
            if (_thrown.TryGetValue(id, out var flight))
            {
                at = Along(flight);
                colour.A = 0.6f;
            }
            DrawTextureRect(drop.Texture, new Rect2(at - half, half * 2), false, colour);
            if (drop.Quantity > 1)
                DrawString(font, at + new Vector2(2, DropSize / 2), drop.Quantity.ToString(), HorizontalAlignment.Left, -1, 8, colour);
        }
        foreach (var seed in _seeds)
            DrawTextureRect(seed.Texture, new Rect2(Along(seed) - half, half * 2), false);
    }

    /// <summary>Where a flight is now: on an arc 12 px high at its middle.</summary>
    private static Vector2 Along(Flight flight)
    {
        var k = Mathf.Clamp((float)(flight.Age / FlightSeconds), 0f, 1f);
        return flight.From.Lerp(flight.To, k) + new Vector2(0, -48f * k * (1f - k));
    }
}
