using System;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Networking;

/// <summary>
/// The reconnect manager. When a session drops (App wires that) - or when there's no live session at world-
/// select - this runs: reconnect to the URL with back-off, resume the session with the token, rejoin the
/// world. On success it fires <see cref="Rejoined"/> with the join result and the fresh token; the world
/// scene takes it from there (tears down the old world, rebuilds from the fresh snapshot). On failure
/// (unrecoverable, or out of attempts), it fires <see cref="GaveUp"/> and the app shows the login screen
/// with that message.
/// The resume token lives here for the client's whole run: every time it reconnects it uses the latest one,
/// so it survives dropping and rejoining worlds. It rolls over on each successful resume (the server rotates
/// it), from the LoginResult on this very connection.
/// </summary>
public partial class Reconnector : Node
{
    // The wait between attempts - climbing, then flat at the end. "Forever" is really "for a while then give up":
    // a server that's gone for good shouldn't leave the player staring at it indefinitely.
    private static readonly double[] Pauses = { 0.5, 1, 2, 4, 8, 15 };
    private const double GiveUpAfterSeconds = 100;

    private const double StepTimeoutSeconds = 10; // each connect / resume / rejoin step gives up after this long

    private readonly NetClient _client;
    private readonly string _url;
    private readonly string _world;
    private string _token;

    private bool _awaitingJoin;
    private bool _finished;
    private TaskCompletionSource<LoginResult> _login;

    /// <summary>An attempt is starting (1-based number) - for the screen's "Reconnecting… (attempt 2)".</summary>
    public event System.Action<int> Attempting;
    /// <summary>Back in the world: the join result (its initial snapshot is the world's starting point) and
    /// the fresh resume token (Join doesn't refresh the token; only Resume does, server-side).</summary>
    public event System.Action<JoinWorldResult, string> Rejoined;
    /// <summary>Gave up, for the reason given; loggedIn = whether the session was (or might still be) valid -
    /// if so, the app should offer "try again" rather than force a fresh login.</summary>
    public event System.Action<string, bool> GaveUp;

    // Godot instantiates scripts through a parameterless constructor; keep it delegated to the live constructor.
    // Scene use should still pass the NetClient explicitly.
    public Reconnector() : this(null, "", "", "")
    {
    }

    public Reconnector(NetClient client, string url, string token, string world)
    {
        _client = client;
        _url = url;
        _token = token;
        _world = world;
    }

    public override void _Ready()
    {
        _client.MessageReceived += OnMessage;
        _ = Run();
    }

    public override void _ExitTree() => _client.MessageReceived -= OnMessage;

    /// <summary>Stop reconnecting (the player logged out while the screen was up). Emits nothing.</summary>
    public void Cancel()
    {
        if (_finished) return;
        _finished = true;
        _client.DisconnectFromServer(); // drops any in-flight connection silently
    }

    private async Task Run()
    {
        ulong started = Time.GetTicksMsec();
        int attempt = 1;
        while (!_finished)
        {
            Attempting?.Invoke(attempt);
            if (await Connect())
            {
                // Resume, then join; any failure - timeout, error reply, another drop - just falls through to the
                // next attempt (after a pause).
                _login = new TaskCompletionSource<LoginResult>();
                _client.Send(new ResumeSessionRequest(_token));
                var result = await WithTimeout(_login.Task);
                // Cancel() has already disconnected the client, so return without emitting
                // anything.
                if (_finished) return; // Cancel() while the request was in flight
                if (result is { Status: AuthStatus.Ok })
                {
                    // Store the rotated token before joining, so Rejoined hands over the fresh one
                    // and any later reconnect resumes with it.
                    _token = result.ResumeToken;
                    _awaitingJoin = true;
                    _client.Send(new JoinWorldRequest(_world));
                    // OnMessage finishes things when the reply arrives; without one in time, retry.
                    ulong joinDeadline = Time.GetTicksMsec() + (ulong)(StepTimeoutSeconds * 1000);
                    while (_awaitingJoin && !_finished && Time.GetTicksMsec() < joinDeadline)
                        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                    if (_finished) return;
                    _awaitingJoin = false;
                }
                else if (result is not null && result.Status != AuthStatus.RateLimited)
                {
                    // The server says: not us (never, or no longer, logged in) - give up with a clear message.
                    // (RateLimited, though, may not be about resuming at all - it fires for logins too, and this
                    // client doesn't track which attempt a response answered - so it falls through to retry instead
                    // of condemning a perfectly good session.)
                    Finish(result.Status == AuthStatus.RateLimited
                        ? "Too many reconnect attempts. Please log in again."
                        : "Your session expired (or the server restarted). Please log in again.", loggedIn: false);
                    _client.DisconnectFromServer();
                    return;
                }
                _client.DisconnectFromServer(); // reconnect afresh next iteration
            }
            // The limit is checked against elapsed wall time, not the attempt count. The first
            // check that finds more than 100 s since Run began gives up, even when it comes
            // mid-pause.
            if ((Time.GetTicksMsec() - started) / 1000.0 > GiveUpAfterSeconds)
            {
                Finish("Couldn't reach the server. Please log in again when it's back.", loggedIn: false);
                return;
            }
            // The attempt number selects the pause and then holds at the last entry. Attempt 1
            // waits 0.5 s, attempt 6 waits 15 s, and every later attempt waits 15 s too.
            await Pause(Pauses[Math.Min(attempt - 1, Pauses.Length - 1)]);
            attempt++;
        }
    }

    private async Task<bool> Connect()
    {
        // A connection that is already up is reused, so the first attempt can skip connecting.
        if (_client.State == NetClient.ConnectionState.Connected) return true;
        var done = new TaskCompletionSource<bool>();
        // TrySetResult is used because several of these events can fire for one attempt. Only the
        // first one decides the outcome.
        void OnUp() => done.TrySetResult(true);
        void OnDown(string reason) => done.TrySetResult(false);
        _client.Connected += OnUp;
        _client.ConnectionFailed += OnDown;
        _client.Disconnected += OnDown;
        try
        {
            // A synchronous refusal from ConnectTo counts as a failed attempt and then falls
            // through to the pause.
            if (_client.ConnectTo(_url) != Error.Ok) return false;
            return await WithTimeout(done.Task);
        }
        finally
        {
            // Unhook in finally so that handlers from earlier attempts never pile up on the
            // client's events.
            _client.Connected -= OnUp;
            _client.ConnectionFailed -= OnDown;
            _client.Disconnected -= OnDown;
        }
    }

    private void OnMessage(IServerMessage message)
    {
        if (message is LoginResult login)
        {
            // This completes only the current attempt's source. A LoginResult arriving after its
            // attempt timed out completes an abandoned source, or the next attempt's source, and
            // is accepted there because the client can't tell which request a reply answers.
            _login?.TrySetResult(login);
            return;
        }
        if (message is not JoinWorldResult join) return;
        // JoinWorldResult messages that arrive when no rejoin was sent by this node are ignored.
        // The flag is cleared before handling, so only the first reply counts.
        if (_awaitingJoin)
        {
            _awaitingJoin = false;
            // Success sets _finished directly instead of calling Finish, so GaveUp never fires
            // after Rejoined.
            if (join.Status == JoinStatus.Ok) { _finished = true; Rejoined?.Invoke(join, _token); }
            else Finish($"Reconnected, but couldn't rejoin {_world} ({join.Status}).", loggedIn: true);
        }
    }

    private void Finish(string message, bool loggedIn)
    {
        // This guard makes sure GaveUp fires at most once, and never after Cancel() or a
        // successful rejoin.
        if (_finished) return;
        _finished = true;
        GaveUp?.Invoke(message, loggedIn);
    }

    private async Task<T> WithTimeout<T>(Task<T> task)
    {
        // Converting seconds to ticks: 10 s becomes a deadline 10000 ms past now. The step is
        // polled once per process frame, so its timeout resolves to frame granularity.
        ulong deadline = Time.GetTicksMsec() + (ulong)(StepTimeoutSeconds * 1000);
        while (!task.IsCompleted && !_finished && Time.GetTicksMsec() < deadline)
            await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        // On timeout or Cancel() this returns default, so a result or flag that is null or false
        // means "no answer", and callers treat it like a failed step.
        return task.IsCompleted ? task.Result : default;
    }

    private async Task Pause(double seconds)
    {
        // After Cancel() the loop exits without waiting out the remaining pause.
        if (_finished) return;
        // The timer keeps running while the tree is paused (second argument true), so reconnecting
        // continues behind a paused game.
        await ToSignal(GetTree().CreateTimer(seconds, true, false, false), SceneTreeTimer.SignalName.Timeout);
    }
}
