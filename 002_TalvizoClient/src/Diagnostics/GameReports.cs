using System.Collections.Generic;
using System.Linq;
using Godot;
using Talvizo.Client.Networking;
using Talvizo.Core.Protocol;

namespace Talvizo.Client.Diagnostics;

/// <summary>
/// Two small reports the server keeps for the operator.
///
/// Crash. An unhandled exception is written to a file synchronously, and nothing is sent at that point.
/// The report is picked up the next time a session signs in (<see cref="TakeCrash"/>). This is not a
/// guarantee: a crash of the runtime itself never reaches a managed handler.
///
/// Speed. A periodic summary of how the game ran (frames per second, slow frame time, memory). A second
/// summary covers how the connection did: ping round-trip times, how often the server had to correct
/// this client, and the largest correction.
/// </summary>
public static class GameReports
{
    /// <summary>Seconds between performance and network reports.</summary>
    public static readonly double PerformanceEverySeconds = 300;

    /// <summary>Kept in the engine's user folder.</summary>
    public const string CrashFile = "user://last_crash.txt";

    private static bool _hooked;

    /// <summary>
    /// Registers process-wide handlers for unhandled and unobserved exceptions. Later calls do nothing.
    /// </summary>
    public static void WatchForCrashes()
    {
        if (_hooked) return;
        _hooked = true;
        // The exception object can be null, so a fixed text stands in for it.
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) => WriteCrash(e.ExceptionObject?.ToString() ?? "unknown error");
        // Faulted tasks nobody awaited land here instead of going unnoticed.
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) => WriteCrash(e.Exception.ToString());
    }

    /// <summary>
    /// Synchronous on purpose, and trivial: a handle open, one string, and a close.
    /// </summary>
    private static void WriteCrash(string what)
    {
        try
        {
            // Opening in write mode replaces any earlier crash, so only the latest one is kept.
            using var f = FileAccess.Open(CrashFile, FileAccess.ModeFlags.Write);
            f?.StoreString($"{System.DateTime.UtcNow:O}\n{what}");
        }
        catch { /* nowhere left to report this either — just don't throw out of the handler */ }
    }

    /// <summary>
    /// The report left by the last run, removed from disk so it is read only once. Null if there is none
    /// or the file is empty. Longer reports are cut to 2000 characters.
    /// </summary>
    public static ClientReport? TakeCrash()
    {
        if (!FileAccess.FileExists(CrashFile)) return null;
        var text = FileAccess.GetFileAsString(CrashFile);
        // Deleted before the report is built so a crash while sending it is not read again next
        // time.
        DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(CrashFile));
        return text.Length == 0 ? null : new ClientReport(ClientReportKind.Crash, 0, 0, 0, text.Length > ClientReport.MaxText ? text[..ClientReport.MaxText] : text);
    }

    /// <summary>
    /// Collects frame times. Once per <see cref="PerformanceEverySeconds"/>, and only after at least ten
    /// frames, it turns them into one <see cref="ClientReportKind.Performance"/> report.
    /// </summary>
    public sealed class FrameSampler
    {
        private readonly List<float> _frames = [];
        private double _elapsed;

        public ClientReport? Add(double delta)
        {
            // A zero or negative delta would skew both the frame rate and the percentile, so it is
            // not counted.
            if (delta <= 0) return null;
            _frames.Add((float)(delta * 1000));
            _elapsed += delta;
            // Both conditions must hold: a long stall of 300 s with only three frames gives no
            // report yet.
            if (_elapsed < PerformanceEverySeconds || _frames.Count < 10) return null;
            var ordered = _frames.OrderBy(f => f).ToList();
            var fps = _frames.Count / _elapsed;
            // The 95th percentile: with 1000 frames it is the 951st slowest-ordered entry, index
            // 950, always within range since 0.95 times the count stays below it.
            var worst = ordered[(int)(ordered.Count * 0.95)];
            var memoryBytes = (long)OS.GetStaticMemoryUsage() + System.GC.GetTotalMemory(false);
            _frames.Clear();
            _elapsed = 0;
            // Memory is reported in whole megabytes; each field is capped at 65535 to fit a
            // ushort.
            return new ClientReport(ClientReportKind.Performance, (ushort)System.Math.Min(fps, ushort.MaxValue), (ushort)System.Math.Min(worst, ushort.MaxValue), (ushort)System.Math.Min(memoryBytes / 1048576, ushort.MaxValue), "");
        }
    }

    /// <summary>
    /// Times ping round-trips and counts corrections. At the periodic cadence it reports both in one
    /// network report.
    /// </summary>
    public sealed class NetSampler
    {
        public const double PingEverySeconds = 5;

        /// <summary>
        /// Set on every nonce this client sends. The lower 31 bits are a running count.
        /// </summary>
        public const uint OwnPingBit = 0x80000000;
        /// <summary>
        /// Grows without bound; masking keeps it in the lower 31 bits, so it wraps back to zero
        /// after 2147483647 pings.
        /// </summary>
        private uint _nextPing;
        private double _sincePing;
        private const int MaxUnanswered = 8; // a lost ping is a miss, not a reason to stop asking
        private readonly Dictionary<uint, ulong> _sentMs = new();
        private double _sinceReport;
        private long _rttTotal;
        private int _rttCount;
        private int _rttMax;
        /// <summary>Times the server had to move this client back.</summary>
        private int _corrections;
        private float _largest;

        public PingRequest? PingDue(double delta, ulong nowMs)
        {
            if ((_sincePing += delta) < PingEverySeconds) return null;
            _sincePing = 0;
            // Clearing all entries means a pong for a forgotten ping is later ignored rather than
            // timed.
            if (_sentMs.Count >= MaxUnanswered) _sentMs.Clear(); // forget what was lost rather than stop
            // The top bit marks this client's own pings, leaving the count in the lower 31 bits.
            var nonce = OwnPingBit | (_nextPing++ & 0x7fffffff);
            _sentMs[nonce] = nowMs;
            return new PingRequest(nonce);
        }

        public void Answered(PingResponse pong, ulong nowMs)
        {
            // Unknown or already answered nonces are ignored, so a duplicate pong counts once.
            if (!_sentMs.Remove(pong.Nonce, out var sent)) return;
            // Capped so a very late answer cannot overflow the int sum.
            var rtt = (int)System.Math.Min(nowMs - sent, int.MaxValue);
            _rttTotal += rtt;
            _rttCount++;
            _rttMax = System.Math.Max(_rttMax, rtt);
        }

        public void Corrected(float pixels)
        {
            _corrections++;
            _largest = System.Math.Max(_largest, pixels);
        }

        /// <summary>Resets and returns null except once per <see cref="GameReports.PerformanceEverySeconds"/>.</summary>
        public NetReport? ReportDue(double delta)
        {
            if ((_sinceReport += delta) < GameReports.PerformanceEverySeconds) return null;
            _sinceReport = 0;
            var report = new NetReport(
                ClampToUShort(_rttCount == 0 ? 0.0 : (double)_rttTotal / _rttCount),
                ClampToUShort(_rttMax),
                ClampToUShort(_rttCount),
                ClampToUShort(_corrections),
                ClampToUShort(_largest));
            (_rttTotal, _rttCount, _rttMax, _corrections, _largest) = (0, 0, 0, 0, 0);
            return report;
        }
        /// <summary>
        /// Rounds and clamps to 0..65535 so a value like 70000 or -3 cannot wrap when cast.
        /// </summary>
        internal static ushort ClampToUShort(double v) => (ushort)System.Math.Clamp(System.Math.Round(v), 0, ushort.MaxValue);
    }
}
