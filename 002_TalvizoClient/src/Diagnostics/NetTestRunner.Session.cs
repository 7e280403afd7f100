/*
 * Runs one scripted client scenario against the server, chosen by `_options.NetTest`, recording
 * every outcome through `Check` and notable values in `_facts`. The flow is: connect, prove the
 * version and message-id gates with raw headers, then reconnect, because the version rejection
 * drops the link. It then walks the account checks in order (join before login, unknown user,
 * register, duplicate name, wrong password, login), pings, joins a world picked per scenario,
 * hands off to that scenario's routine, and finally leaves and disconnects. PersistWrite saves the
 * credentials file in `Dir` that a later PersistRead run reads back, so those two runs must share
 * `Dir` and happen in that order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Boot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Diagnostics;

public partial class NetTestRunner : Node
{
    /// <summary>
    /// The Crowd scenario waits until the joined view holds at least this many trees; it is read
    /// from `SharedRules` so the expectation follows the shared constant.
    /// </summary>
    private const int TreeCountTarget = SharedRules.DevCrowdTrees;

    private async Task RunTest()
    {
        var scenario = _options.NetTest;

        var pinned = _options.ConnectUrl;
        // For Untrusted, success means `Connect` returned false and no connection id was ever
        // assigned; nothing else runs.
        if (scenario == NetTestScenario.Untrusted)
        {
            var connected = await Connect(pinned);
            Check("untrusted_certificate_refused", !connected && _client.ConnectionId == 0,
                $"connected={connected} pinned={_client.PinnedCertificatePath}");
            return;
        }

        bool ok = await Connect(pinned);
        Check("connect", ok, pinned);

        // Protocol version is checked FIRST among content mismatches, so only
        // this one can prove the version gate rather than a registry gate.
        _client.SendRawForTesting(new PacketWriter()
            .U16((ushort)999).U16(1).U32(1).ToArray());
        // Both halves are required: the rejection must echo the client's own
        // `ProtocolConstants.Version` as the server version, and the server must also drop the
        // connection.
        var versionReject = await Expect<ProtocolVersionMismatch>();
        var serverRefusedVersion = await WaitFor(() => _disconnected);
        Check("protocol_mismatch_rejected",
            versionReject?.ServerVersion == ProtocolConstants.Version && serverRefusedVersion,
            $"serverVersion={versionReject?.ServerVersion} disconnected={serverRefusedVersion}");

        // A fresh connection is needed because the version rejection closed the previous one.
        var reconnected = await Connect(pinned);
        Check("reconnect", reconnected, pinned);
        // Recorded after the reconnect, so it is the id of the connection used for the rest of the
        // run.
        _facts["connectionId"] = _client.ConnectionId;

        // This header carries the correct version but message id 999, so the connection stays up
        // and the server answers with InvalidMessage instead of a version rejection.
        _client.SendRawForTesting(new PacketWriter()
            .U16(ProtocolConstants.Version).U16(999).U32(1).ToArray());
        var rejected = await Expect<ActionRejected>();
        Check("unknown_message_rejected", rejected?.Reason == RejectReason.InvalidMessage,
            $"reason={rejected?.Reason}");

        // ---- Account -----------------------------------------------------
        var user = "smk_" + Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(4)).ToLowerInvariant();
        // Each value is random hex: 4 bytes give the 8 lowercase characters after "smk_", 8 bytes
        // give 16 uppercase characters after the marker, and the world name is "P" plus 8
        // characters whose first letter is later swapped per scenario.
        var pass = PasswordMarker + Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(8));
        var world = "P" + Convert.ToHexString(
            System.Security.Cryptography.RandomNumberGenerator.GetBytes(4));

        // The verify phase MUST reuse the account and private world that the
        // churn phase wrote out before it was killed.
        if (scenario == NetTestScenario.PersistRead)
        {
            // The null-forgiving read assumes the file exists and holds all three keys; a missing
            // file or key throws instead of failing a check.
            var creds = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(Path.Combine(Dir, CredentialsFile)))!;
            user = creds["username"];
            pass = creds["password"];
            world = creds["world"];
        }

        _facts["username"] = user;

        // A join before login must be refused before the server touches the
        // world, so no disk state is created here.
        _client.Send(new JoinWorldRequest("START"));
        var preLoginJoin = await Expect<JoinWorldResult>();
        // An absent reply yields null, which fails the check just as a wrong status does.
        Check("join_before_login_refused", preLoginJoin?.Status == JoinStatus.NotLoggedIn, "");

        // PersistRead skips these steps because the account already exists from the write run, so
        // registering again would not return Ok.
        if (scenario != NetTestScenario.PersistRead)
        {
            _client.Send(new LoginRequest(user, pass, false));
            var unknownLogin = await Expect<LoginResult>();
            Check("unknown_user_rejected",
                unknownLogin != null && unknownLogin.Status == AuthStatus.InvalidCredentials
                && unknownLogin.SessionId == Guid.Empty,
                $"status={unknownLogin?.Status}");

            _client.Send(new RegisterRequest(user, pass));
            var registered = await Expect<RegisterResult>();
            Check("register", registered != null && registered.Status == AuthStatus.Ok, user);
        }

        if (scenario == NetTestScenario.Quick)
        {
            // Re-registering the upper-cased name passes only if the server treats it as the
            // already registered name.
            _client.Send(new RegisterRequest(user.ToUpperInvariant(), pass));
            var dupe = await Expect<RegisterResult>();
            Check("duplicate_name_rejected", dupe != null && dupe.Status == AuthStatus.NameTaken,
                $"status={dupe?.Status}");
        }

        // Appending one character to the password keeps the name valid, so InvalidCredentials here can
        // only come from the password.
        _client.Send(new LoginRequest(user, pass + "x", false));
        var badLogin = await Expect<LoginResult>();
        Check("wrong_password_rejected",
            badLogin != null && badLogin.Status == AuthStatus.InvalidCredentials,
            $"status={badLogin?.Status}");

        _client.Send(new LoginRequest(user, pass, false));
        var login = await Expect<LoginResult>();
        // Login counts as good only with an Ok status, a non-empty session id and a display name
        // exactly equal to the name sent.
        var loginOk = login != null && login.Status == AuthStatus.Ok &&
                      login.SessionId != Guid.Empty && login.DisplayName == user;
        Check("login", loginOk, $"status={login?.Status} session={login?.SessionId}");
        // When no reply arrived, these fields fall back to empty strings rather than null.
        _facts["sessionId"] = login?.SessionId.ToString() ?? "";
        _resumeToken = login?.ResumeToken ?? "";
        _displayName = login?.DisplayName ?? "";

        // Churn runs persist these for the harness that verifies what survived
        // the kills, since the account and private world belong to the test.
        if (scenario == NetTestScenario.PersistWrite)
        {
            // The file is written before the world join, so it exists even if the process is
            // killed during the edits that follow.
            File.WriteAllText(Path.Combine(Dir, CredentialsFile), JsonSerializer.Serialize(
                new Dictionary<string, string> { ["username"] = user, ["password"] = pass, ["world"] = world }));
        }

        // ---- Ping / diagnostics (over a live connection) ------------------
        await CheckPing("ping");

        // ---- World validation --------------------------------------------
        _client.Send(new JoinWorldRequest("bad world!"));
        var badWorld = await Expect<JoinWorldResult>();
        Check("invalid_world_name_refused", badWorld?.Status == JoinStatus.InvalidName, "");

        // Multi-client scenarios share fixed world names, while single-owner ones reuse the random
        // suffix. For example, world "P1A2B3C4" makes Build join "B1A2B3C4" and Garden join
        // "G1A2B3C4".
        var worldName = scenario switch
        {
            NetTestScenario.Hold => "QUIET",
            NetTestScenario.Edits or NetTestScenario.EditsLossy => "EDITS",
            NetTestScenario.Build => "B" + world[1..],      // own buildable world
            NetTestScenario.Inventory => "I" + world[1..],  // own backpack/market world
            NetTestScenario.Garden => "G" + world[1..],     // own plant world
            NetTestScenario.Locks => "L" + world[1..],      // own buildable world
            NetTestScenario.TradeA or NetTestScenario.TradeB => "TRADE",
            NetTestScenario.Crowd or NetTestScenario.Perf => "CROWD",
            NetTestScenario.PersistWrite or NetTestScenario.PersistRead => world, // the account's own world
            _ => "start"
        };

        var view = await JoinWorld(worldName);
        // A failed join ends the run here without a leave or a disconnect.
        if (view == null)
        {
            return;
        }

        switch (scenario)
        {
            case NetTestScenario.Linger:
                // Give the other clients time to act and leave, then prove the
                // connection still answers.
                await Seconds(4);
                await CheckPing("ping_after_others_left");
                break;
            case NetTestScenario.Move:
                await RunMove(view);
                break;
            case NetTestScenario.Watch:
                // The empty "ready" file in `Dir` marks that the world is joined before watching
                // begins.
                File.WriteAllText(Path.Combine(Dir, "ready"), "");
                await RunWatch(view);
                break;
            case NetTestScenario.Edits:
            case NetTestScenario.EditsLossy:
                await RunEdits(view, scenario == NetTestScenario.EditsLossy);
                break;
            case NetTestScenario.PersistWrite:
                await RunEdits(view, false);
                break;
            case NetTestScenario.PersistRead:
                // Verify runs against the SAME world a previous kill left behind,
                // so one snapshot shows whether it loads at all.
                await Seconds(1);
                // The one-second wait comes before the snapshot, and the check only requires that
                // at least one chunk is loaded.
                RecordChurnChunk(view);
                Check("world_loaded_after_restart",
                    view.Mirror.LoadedChunks.Count > 0,
                    $"chunks={view.Mirror.LoadedChunks.Count}");
                break;
            case NetTestScenario.Build:
                await RunBuild(view);
                break;
            case NetTestScenario.Inventory:
                await RunInventory(view);
                break;
            case NetTestScenario.Garden:
                await RunGarden(view);
                break;
            case NetTestScenario.Locks:
                await RunLocks(view);
                break;
            case NetTestScenario.TradeA:
            case NetTestScenario.TradeB:
                await RunTrade(view, scenario == NetTestScenario.TradeA);
                break;
            case NetTestScenario.Resume:
                await RunResume(view, pinned);
                break;
            case NetTestScenario.Perf:
                await RunPerf(view);
                break;
            case NetTestScenario.Crowd:
                // Both the tree and the drop counts must reach their targets within the wait limit
                // of 30; either one short fails the check.
                var crowded = await WaitFor(() => view.Trees.Count >= TreeCountTarget
                    && view.Drops.Count >= SharedRules.DevCrowdDrops, 30);
                Check("crowded_world_arrives_whole", crowded,
                    $"trees={view.Trees.Count}/{TreeCountTarget} drops={view.Drops.Count}/{SharedRules.DevCrowdDrops}");
                break;
            case NetTestScenario.Hold:
                File.WriteAllText(Path.Combine(Dir, "ready"), "");
                // Waits up to 60 for a notice, then requires both the ShuttingDown code and a
                // closed connection.
                var notice = await Expect<ServerNotice>(60);
                var closed = await WaitFor(() => _disconnected);
                Check("shutdown_notice", notice?.Code == NoticeCode.ShuttingDown && closed,
                    $"notice={notice?.Code} disconnected={closed} reason='{_disconnectReason}'");
                // Isolation holds only if no entity spawned in this world has a value beginning
                // with "QA"; an empty `_spawned` passes.
                var quiet = _spawned.Keys.All(id => !_spawned[id].StartsWith("QA"));
                Check("world_isolation", quiet, "spawned in QUIET: " + string.Join(",", _spawned.Values));
                // Returns early because the server has already closed the connection, so there is
                // nothing to leave.
                return;
        }

        // ---- Clean leave --------------------------------------------------
        _client.Send(new LeaveWorldRequest());
        // Any `LeftWorld` reply counts as success; only a missing reply fails.
        var left = await Expect<LeftWorld>();
        Check("leave_world", left != null, "");

        // Every scenario that reaches this point ends on an explicit disconnect.
        _client.DisconnectFromServer();
    }
}
