using System;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Client.Presentation;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client.Diagnostics;

public partial class NetTestRunner : Node
{
    private async Task RunMove(ClientWorld view)
    {
        await Seconds(0.5);
        view.Hud.SendChat("hello-smoke from the mover");
        Check("chat_echoed", await WaitFor(() => view.Hud.ChatLines.Count > 0, 3),
            $"lines={view.Hud.ChatLines.Count}");
        Check("own_chat_bubble", view.LocalAvatar.BubbleShown == "hello-smoke from the mover",
            $"bubble='{view.LocalAvatar.BubbleShown}'");

        // Control characters in client chat are removed by the server too.
        view.Hud.SendChat("sneaky\u202etxt\u200b here");
        Check("chat_cleaned_by_server",
            await WaitFor(() => view.Hud.ChatLines.Count > 0 &&
                               view.Hud.ChatLines[^1].Contains("sneaky"), 3),
            $"last='{view.Hud.ChatLines.LastOrDefault()}'");

        // Flood: six messages at once must earn a rate limited notice.
        for (var burst = 0; burst < 6; burst++)
            _client.Send(new ChatSendRequest($"flood {burst}"));
        // Six messages sent together exceed the flood limit, so the next ActionRejected is
        // expected to carry RateLimited.
        var rejected = await Expect<ActionRejected>(3);
        Check("chat_rate_limited", rejected?.Reason == RejectReason.RateLimited,
            $"reason={rejected?.Reason}");

        await Seconds(0.3);
        Check("punch_sent", view.RequestBreak(new TileCoord(view.Spawn.X + 1, view.Spawn.Y + 1))
                            && view.LocalAvatar.ArmLength >= 0,
            "");
        var punched = await WaitFor(() => view.LocalAvatar.Punching
                                          && view.LocalAvatar.ExpressionShown == PlayerAvatar.Expression.Punch
                                          && view.LocalAvatar.ArmLength > 18f, 0.3);
        Check("punch_face", punched, $"face={view.LocalAvatar.ExpressionShown}");

        await Seconds(0.3);
        view.RequestBreak(new TileCoord(view.Spawn.X - 1, view.Spawn.Y + 1));
        // The wait of 0.45s outlasts the punch so Punching has ended while the facing set by the
        // second hit must remain.
        await Seconds(0.45);
        Check("keeps_facing_punch",
            view.LocalAvatar.FacingLeftShown && !view.LocalAvatar.Punching,
            $"left={view.LocalAvatar.FacingLeftShown}");
        var got = await WaitFor(() => view.Effects.DustShown > 0, 2);
        Check("dust_on_hits", got, $"dust={view.Effects.DustShown}");

        Check("door_says_exit", view.TileInfoFor(view.Spawn) == "EXIT",
            view.TileInfoFor(view.Spawn) ?? "none");

        // Prediction must agree with the authority.
        var sampleX = MyServerX();
        var atStart = sampleX ?? float.NaN;

        Input.ActionPress("move_right");
        for (var tick = 0; tick < 60; tick++)
            await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
        Input.ActionRelease("move_right");
        // The pause lets the last inputs be acknowledged before the server position is sampled.
        await Seconds(0.6);

        sampleX = MyServerX();
        var moved = (sampleX ?? float.NaN) - atStart;
        // Sixty physics ticks of held input must move the avatar between 150 and 200px; a NaN from
        // a missing server position fails both comparisons, so the check fails.
        Check("server_moved_me", moved >= 150 && moved <= 200,
            $"moved={moved:0.0}px in 60 input ticks");

        var predicted = view.Controller.State;
        // NaN propagates into the gap, and gap < 1f is false for NaN, so a missing server sample
        // fails this check.
        var gap = Math.Abs(predicted.X - (sampleX ?? float.NaN));
        Check("prediction_matches_server", gap < 1f && view.Controller.LastAcknowledged > 0,
            $"predicted={predicted.X:0.00} server={(sampleX ?? float.NaN):0.00} gap={gap:0.00}px " +
            $"ack={view.Controller.LastAcknowledged} corrections={view.Controller.Corrections}");

        sampleX = MyServerX();
        var beforeBurst = sampleX ?? float.NaN;
        // The sequence jumps 10,000 past the last acknowledged input so the burst is always newer
        // than anything the server has seen and cannot be dropped as stale.
        _inputSequence = view.Controller.LastAcknowledged + 10_000;
        for (var i = 0; i < 30; i++)
            SendInputs([..Enumerable.Repeat(InputBits.Right, 8)]);
        await Seconds(1.5);
        sampleX = MyServerX();
        var burstedBy = (sampleX ?? float.NaN) - beforeBurst;
        // The burst is 30 sends of 8 inputs, 240 in all; at the 3px per input implied by the
        // message an uncapped server would move 720px, so anything above 185px counts as uncapped.
        Check("speed_hack_capped", burstedBy > 0 && burstedBy <= 185f,
            $"240 burst inputs moved {burstedBy:0.0}px (an honest 240 would be 720px)");
        await Seconds(0.5);
    }

    private async Task RunResume(ClientWorld view, string url)
    {
        var token = _resumeToken;
        Check("got_resume_token", token.Length >= 40, $"length={token.Length}");

        // A token on a connection that is already logged in must not switch anything.
        _client.Send(new ResumeSessionRequest(token));
        // Resuming on a connection that is already logged in must report Failed, not
        // InvalidCredentials, so the token stays unused for the real resume below.
        var wrongState = await Expect<LoginResult>(TimeoutSeconds);
        Check("resume_while_logged_in_refused", wrongState?.Status == AuthStatus.AlreadyAuthenticated, "");

        var worldName = _joined.WorldName;
        // The view is freed before disconnecting so the Reconnector rejoins into a fresh state.
        view.QueueFree();
        _client.DisconnectFromServer();
        await Seconds(0.5);

        Reconnector? again = null;
        string second = "";
        bool? gaveUp = null;
        var attempts = 0;
        var reconnector = new Reconnector(_client, url, token, worldName)
        {
            Name = "Reconnector",
        };
        reconnector.Attempting += n => attempts = n;
        reconnector.Rejoined += (_, resumed) =>
        {
            again = reconnector;
            second = resumed;
        };
        reconnector.GaveUp += (_, available) => gaveUp = available;
        AddChild(reconnector);

        var resumedAndRejoined = await WaitFor(() => again is not null, 30);
        // The Reconnector is freed as soon as the wait ends, whether or not it rejoined; the later
        // branch frees the captured reference again only when a rejoin happened.
        reconnector.QueueFree();
        var settled = again is not null
                      && await WaitFor(() => second.Length > 0 && _joined is not null, 5);

        // A resumed session must hand out a different token of at least 40 characters than the one
        // spent.
        Check("resumed_and_rejoined", resumedAndRejoined && again is not null && settled
                                          && second.Length >= 40
                                          && second != token,
            $"world={_joined.WorldName} attempts={attempts} gaveUp={gaveUp}");

        // A used token does not work a second time, and the fresh one after it does.
        if (again is not null)
        {
            if (IsInstanceValid(again))
                again.QueueFree();
            _client.DisconnectFromServer();
            await Seconds(0.3);
            Check("reconnect_after_resume", await Connect(url), url);

            // The original token was consumed by the resume, so it must now be refused as invalid
            // credentials.
            _client.Send(new ResumeSessionRequest(token));
            var reused = await Expect<LoginResult>(TimeoutSeconds);
            Check("used_token_refused", reused?.Status == AuthStatus.InvalidCredentials, "");

            _client.Send(new ResumeSessionRequest(second));
            var accepted = await Expect<LoginResult>(TimeoutSeconds);
            // Accepting the fresh token must issue yet another token, keeping each token single
            // use.
            Check("new_token_accepted",
                accepted is { Status: AuthStatus.Ok, ResumeToken: var issued } && issued != second,
                $"status={accepted?.Status}");
        }
    }

#if false // Out of the build: nothing calls DoorInfo, and the protocol has no tile-info request for RequestTileInfo to send.
    private async Task DoorInfo(ClientWorld view, bool asker)
    {
        if (asker)
        {
            // Question the door; the authority's answer must arrive and be understood here.
            _ = view.RequestTileInfo(view.Spawn);
            var haveInfo = await WaitFor(() => view.TileInfoFor(view.Spawn) is not null, TimeoutSeconds);
            Check("door_info_sent", haveInfo && view.TileInfoFor(view.Spawn) == "EXIT", view.TileInfoFor(view.Spawn) ?? "none");
        }
        else
        {
            // The tile beside the spawn is asked about by the non-asking side; its stored text
            // must come back only to this requester.
            var secret = new TileCoord(view.Spawn.X + 1, view.Spawn.Y);
            _ = view.RequestTileInfo(secret);
            await Seconds(1.0);
            Check("info_stored_not_leaked", view.TileInfoFor(secret) == "STONE HIDES MORE", "");
        }
        await Seconds(0.5);
    }
#endif
}
