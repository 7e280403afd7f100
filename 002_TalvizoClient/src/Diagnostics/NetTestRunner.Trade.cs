using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Client.Ui;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Diagnostics;

/// <summary>The harness driving two of these at once (trade_partner=1). It first checks
/// that the tool in hand is seen by the partner, then trades live: open, offers both ways,
/// accept, confirm, and the worn item taken off at the exchange. Afterwards the asker runs
/// the seller's vending checks and the accepter the buyer's.</summary>
public partial class NetTestRunner
{
    /// <summary>One side of a live trade between two clients, followed by the vending round.</summary>
    private async Task RunTrade(ClientWorld view, bool asker)
    {
        // Each side gives what the other expects to receive, so the two clients must run with
        // opposite values of asker for the offers check to match.
        var give = asker ? "wear.tank_top" : "wear.plain_briefs";
        var get = asker ? "wear.plain_briefs" : "wear.tank_top";

        // Only the first spawned remote is taken as the partner; with more than one other player
        // present the choice depends on spawn order.
        var sawPartner = await WaitFor(() => view.Remotes.SpawnNames.Count >= 1, 40);
        var other = sawPartner ? view.Remotes.SpawnNames[0] : "";
        Check("trade_partner_found", sawPartner, other);
        if (!sawPartner) return;

        // The tool in hand is seen by the partner, and cleared again with the fist.
        await WaitFor(() => view.Remotes.SpawnNames.Contains(other), 5);
        view.Hud.SelectTool(Hud.HandTool.Wrench);
        // With the wrench in hand the partner carries a wrench mark, and the fist clears it.
        var withWrench = await WaitFor(() => view.Remotes.WrenchMarksShown >= 1, 2);
        view.Hud.SelectTool(Hud.HandTool.Fist);
        var afterFist = await WaitFor(() => view.Remotes.WrenchMarksShown == 0, 2);
        Check("wrench_marks_names", withWrench && afterFist,
            $"withWrench={withWrench} afterFist={afterFist}");

        if (asker)
        {
            // Offered in the player panel; then the ask.
            view.Hud.ShowPlayerPanel(other, StaffRole.Player, false, false);
            Check("trade_offered_in_player_panel",
                view.Hud.PlayerPanelActions.Contains("Trade"),
                string.Join(",", view.Hud.PlayerPanelActions));

            view.Hud.AskTrade(other);
        }
        else
        {
            // The accepter waits up to 20 seconds for the ask, longer than the asker needs, since
            // the asker first has to see the partner and run the tool check.
            var requested = await WaitFor(() => view.Hud.PendingTradeFrom == other, 20);
            Check("trade_request_received", requested, $"from={view.Hud.PendingTradeFrom}");

            view.Hud.AnswerTrade(true);
        }
        var opened = await WaitFor(() => view.Hud.Trade is { } && view.Hud.Trade.OtherName == other, TimeoutSeconds);
        Check("trade_opened", opened && view.Hud.Trade?.OtherName == other, $"with={view.Hud.Trade?.OtherName}");
        if (!opened) return;

        view.Hud.OfferSlot(SlotOf(view, give));
        // Both offers have to show at this end.
        var offersSeen = await WaitFor(() => view.Hud.Trade?.Mine.Any(i => i.ItemId == give) == true
            && view.Hud.Trade?.Theirs.Any(i => i.ItemId == get) == true, TimeoutSeconds);
        Check("trade_offers_seen", offersSeen,
            $"mine={string.Join(",", view.Hud.Trade?.Mine ?? [])} theirs={string.Join(",", view.Hud.Trade?.Theirs ?? [])}");
        if (!offersSeen) return;

        // The half-second pause lets both offers settle before accepting.
        await Seconds(0.5);
        view.Hud.AcceptTrade();
        // After accepting, confirm must turn disabled; the check passes only if it stays disabled
        // when read again.
        var confirming = await WaitFor(() => !view.Hud.ConfirmEnabled, TimeoutSeconds);
        Check("trade_confirm_waits", confirming && !view.Hud.ConfirmEnabled,
            $"confirming={confirming} enabled={view.Hud.ConfirmEnabled}");

        var withheld = await WaitFor(() => view.Hud.Trade?.Confirming == true, 5);
        // Confirm opens only once the server's wait is up; a press before that does nothing.
        await WaitFor(() => view.Hud.ConfirmEnabled, 5);
        view.Hud.ConfirmTrade();
        var closed = await WaitFor(() => view.Hud.Trade == null, TimeoutSeconds);
        // The inventory listing covers slots 0 to 23 and skips empty ones.
        Check("trade_completed", withheld && closed,
            $"inventory={string.Join(",", Enumerable.Range(0, 24).Select(i => view.Inventory[i]).Where(s => s != null))}");

        // The traded item is no longer worn after the exchange.
        Check("traded_worn_item_taken_off",
            view.Gear is { } && !view.Gear.Worn.Contains(give),
            $"worn={string.Join(",", view.Gear?.Worn ?? [])}");

        // The asker runs the seller side and the accepter the buyer side, so the two clients stay
        // paired for vending.
        if (asker) await RunVendingSeller(view);
        else await RunVendingBuyer(view);
        await Seconds(1);
    }
}
