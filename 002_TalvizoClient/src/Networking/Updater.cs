using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Updates;

namespace Talvizo.Client.Networking;

/// <summary>
/// Brings this computer up to the build the server is running, over the connection already open.
/// It asks for the file list a page at a time and checks which files are different. It fetches those
/// into a folder next to the executable, with four pieces in flight, and checks each one's digest.
/// Then it puts the files in place and starts the new build. A question is never asked twice: if the
/// server stays quiet for too long, the update fails.
///
/// Owns nothing about the user interface; it reports through Progress, Failed and Finished.
/// </summary>
public partial class Updater : Node
{
    /// <summary>
    /// At most this many piece requests are outstanding for the current file; more are asked for
    /// only as answers come back.
    /// </summary>
    private const int Window = 4;
    /// <summary>
    /// Seconds without any answer, while listing or downloading, before the update gives up; every
    /// answer and every new request restarts the count.
    /// </summary>
    private const double AnswerSeconds = 20;

    private readonly NetClient _net;
    private readonly string _root;
    private readonly string _exe;

    private readonly List<UpdateFile> _files = [];
    private string _build = "";
    private int _total;

    /// <summary>
    /// Indexes into _files of the files that differ, in the order they are fetched; _current walks
    /// this list and starts at -1 so the first NextFile lands on zero.
    /// </summary>
    private List<int> _needed = [];
    private int _current = -1;
    private FileStream? _out;
    /// <summary>
    /// Offset of the next piece to ask for; it moves ahead by one piece size per request, so with 4
    /// in flight it can be 524288 bytes past what has been written.
    /// </summary>
    private long _nextOffset;
    private long _received;
    /// <summary>
    /// Offsets asked for and not yet answered; a piece is accepted only if its offset is removed
    /// from here, so a repeat or unrequested piece is ignored.
    /// </summary>
    private readonly HashSet<long> _waiting = [];
    private long _bytesDone;
    private long _bytesAll;

    private double _quietFor;
    /// <summary>
    /// Set once by Fail or a finished install; after that every handler returns early, so late
    /// answers or a second failure change nothing.
    /// </summary>
    private bool _over;
    private Task<List<int>>? _plan;

    /// <summary>What it's doing now: list, compare, download, install, done, failed.</summary>
    public string Stage { get; private set; } = "list";
    public event System.Action<long, long>? Progress;
    public event System.Action<string>? Failed;
    public event System.Action? Finished; // the download is in place; a new game is about to start

    /// <summary>
    /// The first page of the file list comes in with the constructor; the build and total it names
    /// are what every later page must match.
    /// </summary>
    public Updater(NetClient net, UpdateManifest first, string? root = null)
    {
        _net = net;
        _exe = OS.GetExecutablePath();
        _root = root ?? Path.GetDirectoryName(_exe)!;
        _build = first.Build;
        _total = first.TotalFiles;
        Take(first);
    }

    // Godot needs a constructor without arguments to create the node itself.
    public Updater() : this(null!, new UpdateManifest("", 0, 0, [])) { }

    public override void _Ready()
    {
        _net.UpdateFrameReceived += OnAnswer;
        _net.Disconnected += OnLost;
        _net.ConnectionFailed += OnLost;
        // Subscribing before the first request means no answer can arrive unheard.
        AskForMoreOrPlan();
    }

    public override void _ExitTree()
    {
        _net.UpdateFrameReceived -= OnAnswer;
        _net.Disconnected -= OnLost;
        _net.ConnectionFailed -= OnLost;
        _out?.Dispose();
    }

    public override void _Process(double delta)
    {
        // Other stages either wait on local work or have ended, so the silence timer only runs
        // while a question is out to the server.
        if (_over || Stage is not ("list" or "download")) return;
        // The server reports its own problems; only "it stopped answering" needs a timer of our own.
        if ((_quietFor += delta) > AnswerSeconds)
            Fail("The server stopped answering.");
    }

    private void OnLost(string reason) => Fail("The connection dropped (" + reason + ").");

    // A page is only taken if it joins up with what we already have and names the same build — otherwise
    // the server changed its folder halfway through and everything collected so far is out of date.
    private void Take(UpdateManifest page)
    {
        // Pages must arrive in order: a page starting at 200 is only taken when exactly 200
        // entries are already held.
        if (page.Build != _build || page.FirstIndex != _files.Count || page.TotalFiles != _total)
        {
            Fail("The server's file list changed while it was being read.");
            return;
        }
        _files.AddRange(page.Files);
    }

    private void AskForMoreOrPlan()
    {
        if (_over) return;
        if (_files.Count < _total)
        {
            _quietFor = 0;
            // The index is sent as a ushort, so a list beyond 65535 entries cannot be asked for
            // past that point.
            _net.SendUpdate(UpdateRequests.Manifest((ushort)_files.Count, UpdateRequests.Current));
            return;
        }

        Stage = "compare";
        // A copy is handed to the background task so it never reads the list this node might still
        // change.
        var all = _files.ToList();
        _plan = Task.Run(() => UpdateInstaller.Needed(_root, all));
        // The check runs off the main thread; CallDeferred brings the result back to it, because
        // node state is only touched there.
        _plan.ContinueWith(_ => CallDeferred(MethodName.Planned), TaskScheduler.Default);
    }

    private void Planned()
    {
        if (_over) return;
        // A faulted task or a null result both end here; this message assumes that is why Needed
        // gave no list.
        if (_plan is not { IsCompletedSuccessfully: true, Result: var needed } || needed is null)
        {
            Fail("The server's file list names a file outside the game's folder.");
            return;
        }
        _needed = needed;
        // Total bytes for the progress bar; a file already matching on disk adds nothing.
        _bytesAll = needed.Sum(i => _files[i].Size);
        GD.Print($"[update] {needed.Count} of {_files.Count} files to fetch, {_bytesAll / 1024} KB");

        try
        {
            UpdateInstaller.CleanUp(_root); // anything a broken update left behind
            Directory.CreateDirectory(Path.Combine(_root, ".update"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Fail("Couldn't write in the game's folder (" + e.Message + ").");
            return;
        }

        Stage = "download";
        Progress?.Invoke(0, _bytesAll);
        NextFile();
    }

    private void NextFile()
    {
        _out?.Dispose();
        _out = null;
        // Running past the last needed file, including when none were needed, goes straight to
        // install.
        if (++_current >= _needed.Count) { Install(); return; }

        var file = _files[_needed[_current]];
        var path = UpdateInstaller.StagedPath(_root, file.Path);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // FileMode.Create truncates any leftover copy, so each file is staged from empty.
            _out = new FileStream(path, FileMode.Create, System.IO.FileAccess.Write, FileShare.None);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Fail($"Couldn't write {file.Path} ({e.Message}).");
            return;
        }

        _nextOffset = 0;
        _received = 0;
        _waiting.Clear();
        if (file.Size == 0) { FileDone(); return; } // an empty file is there once it's made

        AskForPieces();
    }

    private void AskForPieces()
    {
        var file = _files[_needed[_current]];
        // Pieces are 131072 bytes; a 300000-byte file is asked for at 0, 131072 and 262144, all at
        // once since that is under the window.
        while (_waiting.Count < Window && _nextOffset < file.Size)
        {
            _waiting.Add(_nextOffset);
            // The file is named by its index in the full list, not its place in _needed.
            _net.SendUpdate(UpdateRequests.Chunk((ushort)_needed[_current], _nextOffset, UpdateRequests.Current));
            _nextOffset += UpdateChannel.ChunkBytes;
        }
        _quietFor = 0;
    }

    private void OnAnswer(IUpdateMessage answer)
    {
        if (_over) return;
        _quietFor = 0;

        if (answer is UpdateUnavailable gone) { Fail(gone.Reason); return; }

        if (Stage == "list" && answer is UpdateManifest page) { Take(page); AskForMoreOrPlan(); return; }

        // Only a piece for the file being fetched and at an offset still awaited is written;
        // anything else falls through to be dropped.
        if (Stage == "download" && answer is UpdateChunk piece
            && _current < _needed.Count && piece.FileIndex == _needed[_current]
            && _waiting.Remove(piece.Offset))
        {
            var file = _files[piece.FileIndex];
            // Every piece is full size except the last: at offset 262144 of a 300000-byte file,
            // 37856 bytes are expected.
            var expected = Math.Min(UpdateChannel.ChunkBytes, file.Size - piece.Offset);
            if (piece.Data.Length != expected) { Fail($"{file.Path} arrived the wrong size."); return; }
            try
            {
                // Pieces may arrive in any order, so each is written at its own offset.
                _out!.Position = piece.Offset;
                _out.Write(piece.Data);
            }
            catch (IOException e) { Fail($"Couldn't write {file.Path} ({e.Message})."); return; }

            _received += piece.Data.Length;
            _bytesDone += piece.Data.Length;
            Progress?.Invoke(_bytesDone, _bytesAll);

            // The file is complete once its byte count is reached; since each offset counts once
            // and sizes are checked, that means every piece has arrived.
            if (_received == file.Size) FileDone(); else AskForPieces();
        }
        // Anything else arriving now answers a question nobody is waiting on any more, so it's thrown away.
    }

    private void FileDone()
    {
        var file = _files[_needed[_current]];
        _out?.Dispose();
        _out = null;
        // The stream is closed first so the digest reads the whole file as written.
        if (!UpdateInstaller.Verify(UpdateInstaller.StagedPath(_root, file.Path), file))
        {
            Fail(file.Path + " didn't match the server's copy.");
            return;
        }
        NextFile();
    }

    private void Install()
    {
        Stage = "install";
        var newFiles = _needed.Select(i => _files[i]).ToList();
        if (!UpdateInstaller.Apply(_root, newFiles, out var reason))
        {
            Fail("Couldn't put the new files in place (" + reason + "). The game is as it was.");
            return;
        }
        // Marked over before the restart so a late answer or a dropped connection during quitting
        // cannot report a failure.
        _over = true;
        Stage = "done";
        GD.Print($"[update] build {_build} installed ({newFiles.Count} files); starting it");
        Finished?.Invoke();
        // The running game is replaced by a new process started with --after-update after "--".
        OS.CreateProcess(_exe, ["--", "--after-update"]);
        GetTree().Quit();
    }

    private void Fail(string why)
    {
        if (_over) return;
        _over = true;
        Stage = "failed";
        _out?.Dispose();
        _out = null;
        // Runs on every failure, including before the folder was made.
        UpdateInstaller.CleanUp(_root); // no half-built update left to be mistaken for one
        GD.PushWarning("[update] failed: " + why);
        Failed?.Invoke(why);
    }
}
