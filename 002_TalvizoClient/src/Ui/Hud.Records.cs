/*
 * Declares private types nested in the Hud canvas layer that group a store offer with its kind, a
 * named store color set, a surgery tool with its controls, and a trade slot's controls; none
 * declares methods.
 */
namespace Talvizo.Client.Ui;

using Godot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;

public partial class Hud : CanvasLayer
{
    private sealed record StorePick(WireOffer Offer, string Kind);

    #region == Store look ==

    private sealed record StoreLook(
        string Id,
        Color Paper,
        Color Tile,
        Color Well,
        Color Text,
        Color Muted,
        Color Accent,
        Color Bad);

    #endregion

    private sealed record ToolSlot(
        SurgeryTool Tool,
        string ItemId,
        Button Button,
        TextureRect Icon,
        Label Count,
        Label Name);

    /// <summary>
    /// Every field is required, so each construction must set all three in its object initializer
    /// or it will not compile.
    /// </summary>
    private sealed class TradeSlotView
    {
        public required PanelContainer Box;
        public required TextureRect Icon;
        public required Label Count;
    }
}
