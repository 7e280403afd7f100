using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Boot;
using Talvizo.Core.Items;
using Talvizo.Core.Protocol;
using Talvizo.Core.Simulation;
using Talvizo.Core.World;

namespace Talvizo.Client.Diagnostics;

/// <summary>
/// The runner's own state: the connection it drives, what it has heard, and the small helpers
/// every scenario shares. Started by Boot with <c>--net-test</c>; runs one scenario, then Finish.
/// </summary>
public partial class NetTestRunner : Node
{
    /// <summary>How long one answer is waited for unless a step says otherwise.</summary>
    private const double TimeoutSeconds = 10;

    /// <summary>Handed from the PersistWrite run to the PersistRead run (and the harness) in the output folder.</summary>
    private const string CredentialsFile = "churn_account.json";

    /// <summary>Every generated password starts with this, so the harness can look for it in the logs.</summary>
    private const string PasswordMarker = "smoke-pw-";

    private readonly NetClient _client;
    private readonly LaunchOptions _options;
    private readonly Dictionary<string, object?> _facts = new();
    private readonly List<Dictionary<string, object?>> _checks = new();
    private readonly Queue<IServerMessage> _inbox = new();
    private readonly Dictionary<uint, string> _spawned = new();
    private readonly Dictionary<uint, (float, float)> _xRange = new();
    private PlayerSnapshot _lastSnapshot = new(0, 0, Array.Empty<PlayerSnapshotEntry>());
    private JoinWorldResult? _joined;
    private bool _connected, _disconnected;
    private string _disconnectReason = "", _resumeToken = "", _displayName = "";
    private int _chunkSnapshots;
    private uint _inputSequence;

    private string Dir => _options.SmokeTestOutputDir!;

    public NetTestRunner() : this(null!, LaunchOptions.Default) { }

    public NetTestRunner(NetClient client, LaunchOptions options)
    {
        _client = client;
        _options = options;
    }

    public override void _Ready()
    {
        _client.Connected += () => _connected = true;
        _client.ConnectionFailed += _ => _disconnected = true;
        _client.Disconnected += reason => { _disconnected = true; _disconnectReason = reason; };
        _client.MessageReceived += OnMessage;
        RunAll();
    }

    private async void RunAll()
    {
        // A scenario that throws is a failed run, not a run without a result.
        try { await RunTest(); }
        catch (Exception e) { Check("scenario_completed", false, e.ToString()); }
        Finish();
    }

    private void OnMessage(IServerMessage message)
    {
        _inbox.Enqueue(message);
        switch (message)
        {
            case JoinWorldResult { Status: JoinStatus.Ok } joined:
                _joined = joined;
                break;
            case PlayerSpawned spawned:
                _spawned[spawned.PlayerId] = spawned.DisplayName;
                break;
            case PlayerSnapshot snapshot:
                _lastSnapshot = snapshot;
                foreach (var p in snapshot.Players)
                    _xRange[p.PlayerId] = _xRange.TryGetValue(p.PlayerId, out var r)
                        ? (Math.Min(r.Item1, p.X), Math.Max(r.Item2, p.X)) : (p.X, p.X);
                break;
        }
    }

    private async Task<RejectReason?> NextRejection() => (await Expect<ActionRejected>())?.Reason;

    /// <summary>One punch, then waits out the client's hit interval so the next one is not held back.</summary>
    private async Task Hit(ClientWorld view, TileCoord tile)
    {
        view.RequestBreak(tile);
        await Seconds(SharedRules.HitCooldown.TotalSeconds + 0.02);
    }

    private static int Held(ClientWorld view, int slot) => view.Inventory[slot]?.Quantity ?? 0;

    /// <summary>The first empty slot in [from, to), or -1.</summary>
    private static int FirstEmpty(ClientWorld view, int from, int to) =>
        Enumerable.Range(from, to - from).FirstOrDefault(i => view.Inventory[i] is null, -1);

    private static string WhereAmI(ClientWorld view) =>
        $"pos={view.Controller.State.X:0},{view.Controller.State.Y:0}";

    /// <summary>The same test the world's auto-sort makes: sorting the bag would move nothing.</summary>
    private static bool BagIsSorted(ClientWorld view)
    {
        var bag = new Inventory(view.Items!);
        if (view.Hud.BagSlots > bag.Capacity) bag.Grow(view.Hud.BagSlots);
        bag.Load(Enumerable.Range(0, bag.Capacity).Where(i => view.Inventory[i] is not null)
            .Select(i => new SlotChange(i, view.Inventory[i])));
        return bag.PlanSort(Inventory.HotbarSlots).Count == 0;
    }

    /// <summary>Moves an item from the bag into the first empty hotbar slot; its hotbar slot, or -1.</summary>
    private async Task<int> IntoHotbar(ClientWorld view, string item)
    {
        var slot = SlotOf(view, item);
        if (slot < Inventory.HotbarSlots) return slot;
        var to = FirstEmpty(view, 0, Inventory.HotbarSlots);
        view.Hud.RequestMove(slot, to, false);
        return await WaitFor(() => SlotOf(view, item) == to, 3) ? to : -1;
    }

    /// <summary>This player's X in the server's last snapshot, or null.</summary>
    private float? MyServerX() => _lastSnapshot.Players
        .Where(p => p.PlayerId == _joined?.YourPlayerId).Select(p => (float?)p.X).FirstOrDefault();

    private void SendInputs(IReadOnlyList<InputBits> inputs)
    {
        _client.Send(new MoveInput(_inputSequence, inputs));
        _inputSequence += (uint)inputs.Count;
    }

    /// <summary>Builds in its own world: the block beside the door is broken and walked over, then
    /// built two tiles right of the door, on the door's row.</summary>
    private async Task RunBuild(ClientWorld view)
    {
        var block = view.Mirror.Grid.Get(new TileCoord(view.Spawn.X + 1, view.Spawn.Y + 1)) ?? "";
        await EarnGems(view, 1);
        await WaitFor(() => SlotOf(view, block) >= 0, 3);
        var slot = await IntoHotbar(view, block);
        Check("collected_block", slot >= 0, $"block={block} slot={slot}");
        if (slot < 0) return;
        view.Hud.SelectHotbar(slot);
        await WaitFor(() => view.ServerHotbarIndex == slot, 2);
        var spot = new TileCoord(view.Spawn.X + 2, view.Spawn.Y);
        await Seconds(0.3);
        view.RequestUse(spot);
        Check("placed_block", await WaitFor(() => view.Mirror.Grid.Get(spot) == block, 3),
            $"tile={view.Mirror.Grid.Get(spot) ?? "empty"}");
    }

    /// <summary>The crowded world again, timed: frames run while all of it is there.</summary>
    private async Task RunPerf(ClientWorld view)
    {
        await WaitFor(() => view.Trees.Count >= TreeCountTarget && view.Drops.Count >= SharedRules.DevCrowdDrops, 30);
        var frames = Engine.GetProcessFrames();
        await Seconds(5);
        var fps = (Engine.GetProcessFrames() - frames) / 5.0;
        _facts["fps"] = fps;
        Check("crowded_world_frame_rate", fps >= 30,
            $"fps={fps:0.0} trees={view.Trees.Count} drops={view.Drops.Count} players={view.Remotes.Shown().Count()}");
    }
}
