using System.Collections.Generic;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Client.Ui;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client;

/// <summary>
/// The client's view of the shared world: renders the snapshot mirror and the
/// local player avatar, and presents tile changes and pickups.
/// </summary>
public partial class ClientWorld : Node2D
{
    /// <summary>
    /// Deterministic test hook: when set, the hovered tile is this value rather
    /// than the real mouse position, so smoke tests can exercise placement.
    /// Null in normal play.
    /// </summary>
    public TileCoord? HoveredTileOverride { get; set; }

    // ---- presentation -------------------------------------------------

    /// Show one tile change: a break bursts the old item; a place pops the new item in and raises dust.
    public void ShowTileChange(TileCoord tile, string? before, string? after)
    {
        Hud.TileChanged(tile.X, tile.Y, after);
        // Only a change from something to nothing counts as a break; a swap between two items
        // falls through to the place branch below.
        if (before is not null && after is null) // a break
        {
            Effects.Burst(tile, before, true);
            Sounds.PlayAt("break", TileCentre(tile), 0f, 0.08f);
        }
        else if (before is not null && Items?.Get(before) is { SlotPays: SlotPayout.Bait } def && after == def.SlotCooling)
        {
            Sounds.PlayAt("tackle.open", TileCentre(tile), 0f, 0.08f);
        }
        else if (after is not null) // a place
        {
            Effects.Pop(tile, after);
            Effects.Dust(tile);
            Sounds.PlayAt(Items?.Get(after)?.IsLock == true ? "lock" : "place", TileCentre(tile), 0f, 0.08f);
        }
    }

    /// <summary>Float a pickup's gained items above the avatar.</summary>
    private void ShowGains(IReadOnlyList<(string ItemId, int Qty)> gains)
    {
        for (var i = 0; i < gains.Count; i++)
        {
            var (itemId, qty) = gains[i];
            // Each gain floats 12px higher than the one before so the labels don't overlap; an
            // unknown item shows its raw id.
            Effects.FloatText(LocalAvatar.Position + new Vector2(0f, -12 * i), $"+{qty} {Items?.Get(itemId)?.Name ?? itemId}", UiTheme.Ink);
        }

        if (gains.Count > 0)
        {
            Sounds.Play("pickup", 0f, 0.08f);
        }
    }
    private void UpdateRealmLabel()
        => Hud.SetRealm(Locks.Realm is { } realm ? "Realm of " + realm.OwnerName + (realm.Public ? " (public)" : "") : null);

    /// <summary>The item catalog, loaded from the game data.</summary>
    private static ItemCatalog LoadItems()
    {
        if (!FileAccess.FileExists("res://data/items.json"))
        {
            throw new System.InvalidOperationException("res://data/items.json not found.");
        }

        var (catalog, problems) = ItemCatalog.Parse(FileAccess.GetFileAsString("res://data/items.json"));
        // A null catalog means parsing failed, so the problems are joined into the error message.
        return catalog ?? throw new System.InvalidOperationException("res://data/items.json is invalid: " + string.Join("; ", problems));
    }

    /// <summary>
    /// The tile under the mouse / the click override, but only inside the
    /// snapshot mirror's bounds.
    /// </summary>
    private TileCoord? HoveredTile()
    {
        if (HoveredTileOverride is { } o)
        {
            return o;
        }

        var cell = Renderer.LocalToMap(Renderer.ToLocal(GetGlobalMousePosition()));
        var tile = new TileCoord(cell.X, cell.Y);
        // A mouse position outside the mirror gives null, so no action targets a tile the client
        // has no data for.
        return Mirror.Dimensions.Contains(tile) ? tile : null;
    }

    /// <summary>
    /// In reach: the tile's centre lies within 112px of the player.
    /// </summary>
    public bool InReach(TileCoord tile)
    {
        var player = Controller.State;
        // Tiles are 32px, so the centre is tile * 32 + 16; tile (3, 0) has its centre at (112,
        // 16).
        var deltaX = (tile.X * 32) + 16f - player.X;
        var deltaY = (tile.Y * 32) + 16f - player.Y;
        const float reach = SharedRules.ReachPixels;
        // Squared distances are compared to avoid a square root; 112px is three and a half tiles.
        return (deltaX * deltaX) + (deltaY * deltaY) <= reach * reach;
    }

    private void RequestInventorySnapshot()
    {
        var now = Time.GetTicksMsec();
        // Time.GetTicksMsec counts up from engine start, so the first request always goes through
        // because the stamp starts at zero; a call within 1000 ms of the last send is dropped, not
        // queued.
        if (now - _lastInventoryRequestMs < InventoryRequestCooldownMs)
        {
            return;
        }

        _lastInventoryRequestMs = now;
        InventoryResyncs++;
        Net.Send(new RequestInventory());
    }
}
