/*
 * Runs the watching side of a multiplayer smoke test. It waits for another player to appear, move
 * and leave, tracking how far that player's avatar is drawn along X. It then records named
 * pass/fail checks for despawn, the world list, punches, spawn outfits, names, friending, its own
 * outfit and chat. It reads state gathered elsewhere in the class (_joined, _lastSnapshot,
 * _xRange, _spawned, _displayName) and uses the WaitFor, Expect, Seconds and Check helpers.
 * Requests go out through _client before the code waits on their replies.
 */
using Godot;
using Talvizo.Core.Auth;
using Talvizo.Core.Protocol;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Talvizo.Client.Diagnostics;

public partial class NetTestRunner : Node
{
    private async Task RunWatch(ClientWorld view)
    {
        // With no join reply this is 0, so only a remote with id 0 would be skipped as self.
        uint me = _joined?.YourPlayerId ?? 0u;
        uint? mover = null;
        var drawnRange = new Dictionary<uint, (float, float)>();

        bool left = await WaitFor(() =>
        {
            foreach (var (id, _, pos) in view.Remotes.Shown())
            {
                if (id == me)
                    continue;
                // The first non-self remote seen becomes the mover, and every other remote is
                // ignored for the rest of the wait.
                mover ??= id;
                if (id != mover)
                    continue;
                // Keeps the minimum and maximum drawn X for the mover. For example, positions 100,
                // 40 and 260 give (40, 260), a span of 220px.
                drawnRange[id] = drawnRange.TryGetValue(id, out var seen)
                    ? (Math.Min(seen.Item1, pos.X), Math.Max(seen.Item2, pos.X))
                    : (pos.X, pos.X);
            }
            // The wait succeeds only once the mover is missing from both the last snapshot and the
            // shown remotes.
            return mover is uint gone
                && !_lastSnapshot.Players.Any(p => p.PlayerId == gone)
                && !view.Remotes.Shown().Any(s => s.Item1 == gone);
        }, 90d);

        // This is the width of the mover's recorded X range in _xRange, or 0 when no mover was
        // seen.
        float xRange = mover is uint f ? _xRange[f].Item2 - _xRange[f].Item1 : 0f;
        float drawn = mover is uint h && drawnRange.TryGetValue(h, out var shown) ? shown.Item2 - shown.Item1 : 0f;

        Check("saw_other_player_move", mover.HasValue,
            $"player={mover} name={(mover is uint k && _spawned.TryGetValue(k, out var name) ? name : "?")} xRange={xRange:0}px");
        // The 220px span from the example above would pass this 150px minimum.
        Check("remote_avatar_moved", drawn >= 150f, $"drawn xRange={drawn:0}px");
        Check("saw_mover_leave", left, $"despawned and avatar removed={left}");

        // Pausing before the recheck lets a late snapshot or a leftover avatar show up as a
        // phantom.
        await Seconds(0.5);

        bool stillPresent = mover is uint moverId
            && (_lastSnapshot.Players.Any(p => p.PlayerId == moverId) || view.Remotes.Shown().Any(s => s.Item1 == moverId));
        Check("no_phantom_after_leave", !stillPresent, $"stillPresent={stillPresent}");

        _client.Send(new WorldListRequest());
        WorldList worlds = await Expect<WorldList>(3d);
        WorldListEntry? start = worlds == null ? null : worlds.Worlds.FirstOrDefault(w => w.Name == "START");
        Check("world_list_shows_start", start is { } entry && entry.Players >= 1,
            "worlds=" + (worlds == null ? "none" : string.Join(",", worlds.Worlds.Select(w => $"{w.Name}:{w.Players}"))));

        Check("saw_other_player_punch", view.Remotes.PunchesSeen >= 1, $"punches={view.Remotes.PunchesSeen}");

        var looks = view.Remotes.SpawnLooks;
        Check("others_start_in_underwear",
            looks.Count > 0 && looks.All(l => l.Contains("wear.tank_top") && l.Contains("wear.plain_briefs")),
            "looks=" + string.Join(" | ", looks.Select(l => string.Join(",", l))));

        var names = view.Remotes.SpawnNames;
        Check("names_over_heads",
            names.Count > 0 && names.All(n => n.StartsWith("smk_")) && view.LocalAvatar.NameShown == _displayName,
            "mine=" + view.LocalAvatar.NameShown + " others=" + string.Join(",", names));

        // The first spawned remote name becomes the friend target. An empty string means there is
        // no one, and the friend steps are skipped.
        string other = view.Remotes.SpawnNames.FirstOrDefault() ?? "";
        Check("someone_to_befriend", other.Length > 0, "");
        if (other.Length > 0)
        {
            _client.Send(new FriendsListRequest());
            // The friends list is requested first so that Hud.Friends is filled before the player
            // panel is built.
            await WaitFor(() => view.Hud.Friends != null, 3d);

            view.Hud.ShowPlayerPanel(other, StaffRole.Player, false, false);
            // Offering Add but not Remove shows the target is not already a friend.
            bool offersAdd = view.Hud.PlayerPanelActions.Contains("Add friend")
                && !view.Hud.PlayerPanelActions.Contains("Remove friend");

            _client.Send(new FriendRequest(other));
            view.Hud.ToggleFriends();
            bool listed = await WaitFor(() => view.Hud.Friends?.Entries.Count > 0, 3d);

            Check("friend_request_sent", offersAdd & listed && view.Hud.FriendsPanelVisible,
                $"to={other} entries={view.Hud.Friends?.Entries.Count} actions={string.Join(",", view.Hud.PlayerPanelActions)}");
        }

        YourGear gear = view.Gear;
        // SequenceEqual needs exactly these two items in this order.
        bool wearsStarter = gear != null && gear.Worn.SequenceEqual(new[] { "wear.tank_top", "wear.plain_briefs" });
        Check("own_starter_outfit", wearsStarter && view.LocalAvatar.LookShown.Count == 2,
            "worn=" + string.Join(",", view.Gear?.Worn ?? Array.Empty<string>()));

        Check("saw_chat_from_other_player", view.Hud.ChatLines.Any(l => l.Contains("hello-smoke from the mover")),
            "lines=" + string.Join(" | ", view.Hud.ChatLines));
        Check("chat_bubble_over_speaker",
            view.Remotes.BubblesSeen.Any(b => b.EndsWith(": hello-smoke from the mover")),
            string.Join(" | ", view.Remotes.BubblesSeen));
    }
}
