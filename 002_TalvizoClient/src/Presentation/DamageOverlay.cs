using System.Collections.Generic;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

/// <summary>Tile damage: a dark wash that deepens with hits and fades after a moment.</summary>
public partial class DamageOverlay : Node2D
{
    // Single source of truth shared with the server's per-hit expiry (SharedRules.cs); the
    // client only needs the duration in seconds for its own fade timer.
    private static readonly double FadeSeconds = SharedRules.DamageDecay.TotalSeconds;

    /// <summary>
    /// Keyed by tile, so a new hit on the same tile replaces its fraction and restarts the fade
    /// timer.
    /// </summary>
    private readonly Dictionary<TileCoord, (float hitFraction, double remaining)> _damage = new();

    public void Hit(TileHit hit)
    {
        // Max(1, ...) keeps a zero HitsNeeded from dividing by zero; hits 2 of 4 give a fraction
        // of 0.5.
        _damage[new TileCoord(hit.X, hit.Y)] =
            (hit.Hits / (float)Mathf.Max(1, hit.HitsNeeded), FadeSeconds);
        QueueRedraw();
    }

    public void Show(TileCoord tile, int hits, int needed)
    {
        _damage[tile] = (hits / (float)Mathf.Max(1, needed), FadeSeconds);
        QueueRedraw();
    }

    public void Clear(TileCoord tile)
    {
        if (_damage.Remove(tile)) QueueRedraw();
    }

    public override void _Process(double delta)
    {
        if (_damage.Count == 0) return;
        // Keys are copied first because entries are removed or rewritten inside the loop.
        foreach (TileCoord key in new List<TileCoord>(_damage.Keys))
        {
            var (fraction, remaining) = _damage[key];
            remaining -= delta;
            if (remaining <= 0) _damage.Remove(key);
            else _damage[key] = (fraction, remaining);
        }
        // Redraws every frame while anything remains, even when no entry changed.
        QueueRedraw();
    }

    public override void _Draw()
    {
        foreach ((var tile, var (fraction, _)) in _damage)
        {
            var rect = new Rect2(
                tile.X * 32, tile.Y * 32,
                32, 32);
            // Alpha runs from 0.15 with no hits to 0.6 at full damage; 0.5 gives 0.375.
            DrawRect(rect, new Color(0, 0, 0, 0.15f + 0.45f * fraction));
            // A tiny strike mark, deeper with each hit.
            int reach = (int)(fraction * 12);
            var centre = new Vector2(
                tile.X * 32 + 16,
                tile.Y * 32 + 16);
            DrawLine(centre, centre + new Vector2(-reach, -reach / 2), Colors.Black, 2);
            DrawLine(centre, centre + new Vector2(reach, -reach), Colors.Black, 2);
            DrawLine(centre, centre + new Vector2(reach / 2, reach), Colors.Black, 2);
        }
    }
}
