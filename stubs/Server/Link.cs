// A plain stand-in for the game server: the real one is not part of this repository. The link itself:
// TLS from --tls-cert/--tls-key, hanging up on every client (SIGHUP) while it keeps running, the update
// channel serving --update-dir with the Core's Updates code, and the clients' reports printed for the
// operator.
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.Updates;

namespace Talvizo.StandIn.Server;

public partial class ServerBoot
{
    /// <summary>The update folders loaded so far, by folder; a folder that can't be handed out keeps its reason.</summary>
    private readonly Dictionary<string, (UpdateCatalog Catalog, string Problem)> _updates = new();

    /// <summary>A client's report (a crash, how the game runs), printed for the operator; false for any other message.</summary>
    private bool Link(Session s, uint sequence, IClientMessage message)
    {
        if (message is not ClientReport report) return false;
        GD.Print($"[report] {s.Account?.Name ?? "(not logged in)"}: {report.Kind} fps={report.Fps} "
            + $"p95={report.FrameP95Ms}ms memory={report.MemoryMb}MB {report.Text}");
        return true;
    }

    /// <summary>The server's TLS options from --tls-cert and --tls-key; null for plain ws://.</summary>
    private TlsOptions ServerTls()
    {
        if (!_options.UsesTls) return null;
        var certificate = new X509Certificate();
        var key = new CryptoKey();
        if (certificate.Load(_options.TlsCertPath) != Error.Ok)
            GD.PushError($"Can't read the certificate {_options.TlsCertPath}.");
        if (key.Load(_options.TlsKeyPath) != Error.Ok)
            GD.PushError($"Can't read the private key {_options.TlsKeyPath}.");
        return TlsOptions.Server(key, certificate);
    }

    /// <summary>Closes every client's connection without a word, as a dropped line does; the server keeps running.</summary>
    private void HangUp()
    {
        GD.Print($"Hanging up on {_sessions.Count} client(s).");
        foreach (var s in _sessions.Values.ToList()) Close(s);
    }

    /// <summary>The session ends now, not when the close is heard, so nothing more goes to a connection being closed;
    /// what was sent before still reaches it.</summary>
    private void Close(Session s)
    {
        _sessions.Remove(s.Peer);
        LeaveWorld(s);
        WentOffline(s);
        _peer.DisconnectPeer((int)s.Peer);
    }

    /// <summary>True for an update-channel frame, which is answered here and is no message of the game's.</summary>
    private bool UpdateFrame(Session s, byte[] frame)
    {
        if (!UpdateChannel.IsUpdateFrame(frame)) return false;
        AnswerUpdate(s, frame);
        return true;
    }

    /// <summary>A page of the file list or a piece of a file, else UpdateUnavailable.</summary>
    private async void AnswerUpdate(Session s, byte[] frame)
    {
        var request = UpdateChannel.DecodeRequest(frame);
        var (catalog, problem) = Updates(request switch
        {
            UpdateManifestRequestFor m => (UpdatePlatform)m.Platform,
            UpdateChunkRequestFor c => (UpdatePlatform)c.Platform,
            _ => UpdatePlatform.Windows,
        });
        IUpdateMessage reply = request switch
        {
            null => new UpdateUnavailable("That isn't an update request."),
            _ when catalog is null => new UpdateUnavailable(problem),
            UpdateManifestRequest m => catalog.Page(m.FirstIndex),
            UpdateManifestRequestFor m => catalog.Page(m.FirstIndex),
            UpdateChunkRequest c => await catalog.ReadAsync(c.FileIndex, c.Offset),
            UpdateChunkRequestFor c => await catalog.ReadAsync(c.FileIndex, c.Offset),
            _ => null,
        };
        reply ??= new UpdateUnavailable("No such piece of the update.");
        // A piece read from disk may come back after the client has gone.
        if (_sessions.ContainsKey(s.Peer)) _net.SendToClient(s.Peer, UpdateChannel.Encode(reply));
    }

    /// <summary>The build handed out to a platform: --update-dir-linux for Linux when given, else --update-dir.</summary>
    private (UpdateCatalog Catalog, string Problem) Updates(UpdatePlatform platform)
    {
        var folder = platform == UpdatePlatform.Linux ? _options.UpdateDirLinux ?? _options.UpdateDir : _options.UpdateDir;
        if (folder is null) return (null, "This server hands out no updates.");
        if (_updates.TryGetValue(folder, out var loaded)) return loaded;
        try
        {
            loaded = (UpdateCatalog.Load(folder), null);
            GD.Print($"Handing out build {loaded.Catalog.Build} from {folder} ({loaded.Catalog.Files.Count} files).");
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            GD.PushError(e.Message);
            loaded = (null, "This server's update folder can't be handed out.");
        }
        return _updates[folder] = loaded;
    }
}
