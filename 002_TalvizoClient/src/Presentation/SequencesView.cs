/*
 * Plays per-tile frame animations that start from hit notifications or tile-change notifications
 * and advance each frame in _Process. All state lives in _playing, with at most one sequence per
 * tile. Initialize must run before Changed can reach the catalog. When a sequence runs past its
 * last frame, the tile's own sprite id is drawn back.
 */
using System;
using Godot;
using Talvizo.Core.Assets;
using System.Collections.Generic;
using Talvizo.Core;
using Talvizo.Core.World;

namespace Talvizo.Client.Presentation;

// Plays a placed tile's animation: on Break when the tile is struck, on Transition
// when it changes from the sequence's `From` tile into its own. A sequence stops as soon
// as the tile no longer holds the tile it was started for.
public partial class SequencesView : Node
{
    private readonly Dictionary<TileCoord, Playing> _playing = [];
    private SpriteCatalog _catalog = null!;

    private Func<TileCoord, string?> _cellAt = _ => null;
    private Action<TileCoord, string> _draw = (_, _) => { };

    /// <summary>
    /// Returns the sprite id of the frame on screen, or null when the tile has no sequence playing.
    /// </summary>
    public string? FrameAt(TileCoord tile) =>
        _playing.TryGetValue(tile, out var p) ? p.Sequence.Frames[p.Frame] : null;

    public void Initialize(SpriteCatalog catalog, Func<TileCoord, string?> cellAt, Action<TileCoord, string> draw)
        => (_catalog, _cellAt, _draw) = (catalog, cellAt, draw);

    public void Hit(TileCoord tile)
    {
        if (_cellAt(tile) is not { } id) return;
        var seq = _catalog.SequenceFor(id);
        if (seq is not null && seq.When == SequenceTrigger.Hit) Start(tile, id, seq);
    }

    public void Changed(TileCoord tile, string? before, string? after)
    {
        // A new id, or null on removal, cancels the sequence without redrawing; the caller draws
        // the new tile.
        if (_playing.ContainsKey(tile) && _playing[tile].TileId != after) _playing.Remove(tile);
        // A From transition needs both ends, so placing onto an empty cell or clearing one never
        // starts it.
        if (after is null || before is null) return;
        var seq = _catalog.SequenceFor(after);
        if (seq is not null && seq.When == SequenceTrigger.From && seq.From == before)
            Start(tile, after, seq);
    }

    private void Start(TileCoord tile, string id, TileSequence seq)
    {
        // This overwrites any sequence already on the tile, so a repeated hit restarts at frame 0.
        // A one-frame sequence's only frame is also its last, so it lasts LastSeconds.
        _playing[tile] = new Playing
        {
            TileId = id, Sequence = seq, Frame = 0,
            Left = seq.Frames.Count == 1 ? seq.LastSeconds : seq.Seconds
        };
        _draw(tile, seq.Frames[0]);
    }

    public override void _Process(double delta)
    {
        if (_playing.Count == 0) return;
        var done = new List<TileCoord>();
        foreach (var (tile, p) in _playing)
        {
            // Checked every frame, which also catches edits that bypass Changed.
            if (_cellAt(tile) != p.TileId) { done.Add(tile); continue; }   // changed elsewhere
            p.Left -= delta;
            if (p.Left > 0) continue;
            // Overshoot is dropped rather than carried. With three frames, Seconds 0.1 and
            // LastSeconds 0.5, frames 0 and 1 show for 0.1s each and frame 2 for 0.5s.
            p.Frame++;
            if (p.Frame >= p.Sequence.Frames.Count) { _draw(tile, p.TileId); done.Add(tile); }
            else
            {
                p.Left = p.Frame == p.Sequence.Frames.Count - 1 ? p.Sequence.LastSeconds : p.Sequence.Seconds;
                _draw(tile, p.Sequence.Frames[p.Frame]);
            }
        }
        // Removal waits until after the loop because the dictionary cannot change while it is
        // enumerated.
        foreach (var tile in done) _playing.Remove(tile);
    }

    private sealed class Playing
    {
        public required string TileId;
        public required TileSequence Sequence;
        public int Frame;
        public double Left;
    }
}
