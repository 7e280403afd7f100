using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;
using Talvizo.Core.Protocol;
using Talvizo.Core.World;
using Env = System.Environment;
using FileAccess = Godot.FileAccess;

namespace Talvizo.Client.Diagnostics;

/// <summary>
/// Scripted live-server self-test: drives a real ClientWorld over the real wire.
/// The tile-change scenario optionally corrupts one outbound delta revision so
/// observed delta gaps must recover through server snapshots.
/// </summary>
public partial class NetTestRunner : Node
{
    private async Task RunEdits(ClientWorld view, bool lossy)
    {
        // ── tile-change delivery as observable state.
        var probe = new TileCoord(view.Spawn.X + 3, view.Spawn.Y - 3);
        view.Mirror.Dimensions.TryGetChunk(probe, out var chunk);
        await WaitFor(() => view.Mirror.RevisionOf(chunk) != null, 30);
        // Arm the drop only after the chunk has a revision, so the corrupted change falls on a
        // chunk the mirror already tracks.
        if (lossy) view.DropTileChangesForTesting = 1;
        var lastRev = view.Mirror.RevisionOf(chunk) ?? 0;
        var lastChangeMs = Godot.Time.GetTicksMsec();
        // The quiet timer restarts on every poll while the drop is still pending, so the wait ends
        // only after the drop has fired and 600 ms have passed with it spent, or after the 60
        // timeout. The tile churn never stops, so the revision is only read, for the report.
        await WaitFor(() =>
        {
            lastRev = view.Mirror.RevisionOf(chunk) ?? -1;
            if (view.DropTileChangesForTesting > 0)
                lastChangeMs = Godot.Time.GetTicksMsec();
            return Godot.Time.GetTicksMsec() - lastChangeMs > 600;
        }, 60);
        var churn = RecordChurnChunk(view);

        // At least two applied deltas, so one stray change does not count as delivery.
        Check("received_tile_changes",
            view.DeltasApplied >= 2,
            $"applied={view.DeltasApplied} duplicates={view.DuplicatesIgnored} gaps={view.GapsDetected}");
        Check("churn_tile_drawn_as_mirrored", churn, $"tile={view.Mirror.Grid.Get(probe) ?? "empty"}");
        if (lossy)
        {
            Check("gap_detected_and_recovered",
                view.GapsDetected >= 1 && view.ChunkSnapshotsApplied > view.Mirror.LoadedChunks.Count,
                $"gaps={view.GapsDetected} snapshotsApplied={view.ChunkSnapshotsApplied} loaded={view.Mirror.LoadedChunks.Count} finalRevision={lastRev}");
        }
        else
        {
            Check("no_gaps_on_clean_stream", view.GapsDetected == 0, $"gaps={view.GapsDetected}");
        }
    }
}
