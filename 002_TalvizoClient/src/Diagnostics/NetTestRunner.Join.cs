/*
 * Network checks for a ping round trip and a world join, recording results through Check and
 * storing the player id and world name in _facts. The join listens to incoming messages before
 * sending, so the view exists before later chunks arrive.
 */
using System;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Diagnostics;

public partial class NetTestRunner : Node
{
    private async Task CheckPing(string name)
    {
        // The top bit is cleared, so the test's own nonce never matches the high-bit nonces
        // skipped below.
        var nonce = (uint)Random.Shared.Next() & 0x7FFFFFFF;
        var t0 = Time.GetTicksMsec();
        _client.Send(new PingRequest(nonce));
        PingResponse? r;
        // Waiting stops on a matching nonce, a timeout (null), or a non-matching nonce without the
        // top bit, which then fails the check.
        while ((r = await Expect<PingResponse>(TimeoutSeconds)) is { Nonce: var n } && n != nonce && (n & 0x80000000) != 0)
            {}  // ignore late move echoes
        Check(name, r?.Nonce == nonce, $"rtt={Time.GetTicksMsec() - t0}ms");
    }

    private async Task<ClientWorld?> JoinWorld(string name)
    {
        ClientWorld? view = null;
        void observe(IServerMessage m)
        {
            if (m is ChunkSnapshot) _chunkSnapshots++;
            // The view is made as the answer arrives, as Boot does, so the world that follows it in the
            // same poll reaches the view.
            if (m is JoinWorldResult { Status: JoinStatus.Ok } joined && view == null) { view = GetParent<Talvizo.Boot.Boot>().CreateWorld(joined); AddChild(view); }
        }
        _client.MessageReceived += observe;
        _client.Send(new JoinWorldRequest(name));
        var result = await Expect<JoinWorldResult>(TimeoutSeconds);
        // Unsubscribing after the result stops later results from creating a second view.
        _client.MessageReceived -= observe;
        // A failed join leaves view null, so drawn is false without waiting.
        var drawn = view != null && await WaitFor(() => view.Mirror.Grid.Get(view.Spawn) == "block.spawn_door", TimeoutSeconds);
        Check("join_world", result is { Status: JoinStatus.Ok, WorldName: { } w } && w == name.ToUpperInvariant() && drawn, $"status={result?.Status} world={result?.WorldName} player={result?.YourPlayerId} chunks={view?.Mirror?.LoadedChunks.Count}");
        // Failed joins store 0 and an empty name.
        _facts["playerId"] = result?.YourPlayerId ?? 0u;
        _facts["world"] = result?.WorldName ?? "";
        if (view != null) Check("spawn_chunk_drawn_from_server",
            view.Mirror.Grid.Get(view.Spawn) == "block.spawn_door" && view.Renderer.GetCellSourceId(new Vector2I(view.Spawn.X, view.Spawn.Y)) != -1,
            $"snapshots={_chunkSnapshots}");
        return view;
    }
}
