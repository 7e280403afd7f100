using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talvizo.Core.Updates
{
    /// <summary>
    /// The client's half of a patch: working out what must be downloaded, and swapping the new files in once
    /// they're all down.
    /// </summary>
    public static class UpdateInstaller
    {
        // Permissions given to a file a patch has just brought in that never had any:
        // read and write, plus execute where the file is a program.
        const UnixFileMode PlainFile = UnixFileMode.UserRead | UnixFileMode.UserWrite
            | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
        /// <summary>
        /// PlainFile is rw-r--r-- (0644) and Program is rwxr-xr-x (0755).
        /// </summary>
        const UnixFileMode Program = PlainFile | UnixFileMode.UserExecute | UnixFileMode.GroupExecute
            | UnixFileMode.OtherExecute;

        /// <summary>
        /// Indexes (into <paramref name="files"/>) of the files that aren't already in <paramref name="root"/> with the right
        /// size and hash, or null when a path in the list isn't safe to write.
        /// </summary>
        public static List<int> Needed(string root, IReadOnlyList<UpdateFile> files)
        {
            var needed = new List<int>();
            for (int i = 0; i < files.Count; i++)
            {
                string path = UpdatePaths.Under(root, files[i].Path);
                if (path == null)
                    return null;
                // Size is checked before the hash so that a file of the wrong length is never read
                // in full.
                if (!File.Exists(path) || new FileInfo(path).Length != files[i].Size
                    || !UpdatePaths.Sha256Of(path).AsSpan().SequenceEqual(files[i].Sha256))
                    needed.Add(i);
            }
            return needed;
        }

        /// <summary>
        /// Where a download is written before it replaces the file it's for: alongside the install, so that
        /// promoting it stays on one volume and is a rename rather than a copy.
        /// </summary>
        public static string StagedPath(string root, string path) =>
            Path.Combine(Path.GetFullPath(root), ".update", path.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// Whether <paramref name="staged"/> is the file the server listed.
        /// </summary>
        public static bool Verify(string staged, UpdateFile file) =>
            File.Exists(staged)
            && new FileInfo(staged).Length == file.Size
            && UpdatePaths.Sha256Of(staged).AsSpan().SequenceEqual(file.Sha256);

        /// <summary>
        /// Puts the verified downloads in place.
        ///
        /// Each new file replaces the file of the same name by a rename, and the one it replaces is set aside
        /// first. On failure every file already swapped is put back, so the install isn't left half old and half new.
        /// </summary>
        public static bool Apply(string root, IReadOnlyList<UpdateFile> files, out string error)
        {
            // (destination, the file it was, or null when there was none)
            var moved = new List<(string dest, string old)>();
            try
            {
                foreach (var file in files)
                {
                    // Throwing here rather than returning sends this through the catch block,
                    // which undoes any files already swapped.
                    string dest = UpdatePaths.Under(root, file.Path) ?? throw new IOException("unsafe path " + file.Path);
                    string staged = StagedPath(root, file.Path);
                    if (!Verify(staged, file))
                        throw new IOException(file.Path + " didn't download correctly");

                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    string old = null;
                    UnixFileMode? replaced = null;
                    if (File.Exists(dest))
                    {
                        // The mode is read before the file is moved aside, so the new file can
                        // keep the permissions of the one it replaces.
                        if (!OperatingSystem.IsWindows())
                            replaced = File.GetUnixFileMode(dest);
                        old = dest + ".old-update";
                        // A set-aside copy left from an earlier run is removed first, because
                        // File.Move without overwrite throws when the target exists.
                        if (File.Exists(old))
                            File.Delete(old);
                        File.Move(dest, old);
                    }
                    // The entry is recorded before the staged file is moved in. If that move
                    // fails, rollback still returns the old file to dest.
                    moved.Add((dest, old));
                    File.Move(staged, dest);
                    // Permissions are set only after the rename, because a rename brings along the
                    // staged file's own mode.
                    if (!OperatingSystem.IsWindows())
                        File.SetUnixFileMode(dest, ModeFor(file.Path, replaced));
                }
                error = null;
                return true;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Swaps are undone newest first, reversing the order they were made.
                for (int i = moved.Count - 1; i >= 0; i--)
                {
                    var (dest, old) = moved[i];
                    // Each restore is attempted on its own, so one failure doesn't stop the others
                    // from being put back.
                    try
                    {
                        if (old != null)
                        {
                            if (File.Exists(dest))
                                File.Delete(dest);
                            File.Move(old, dest);
                        }
                        else if (File.Exists(dest))
                            File.Delete(dest);
                    }
                    catch (Exception) { }
                }
                error = e.Message;
                return false;
            }
        }

        /// <summary>
        /// The permissions a bundled file is left with: what it had before, or, replacing nothing, read and write
        /// plus execute for a program or script. Kept out of <see cref="Apply"/> so that it can be asked.
        /// </summary>
        public static UnixFileMode ModeFor(string path, UnixFileMode? replaced) =>
            replaced ?? (path.EndsWith(".x86_64", StringComparison.Ordinal)
                          || path.EndsWith(".arm64", StringComparison.Ordinal)
                          || path.EndsWith(".sh", StringComparison.Ordinal)
                ? Program : PlainFile);

        /// <summary>
        /// Removes what an update leaves behind once it can no longer be needed: the files it set aside, and
        /// anything still in its work folder. Best effort.
        /// </summary>
        public static void CleanUp(string root)
        {
            // The outer try covers the enumeration itself failing. Like the per-file catches, it
            // keeps cleanup from ever throwing.
            string full = Path.GetFullPath(root);
            try
            {
                // Set-aside copies stay until this runs, which is what lets Apply restore them on
                // failure.
                foreach (string old in Directory.EnumerateFiles(full, "*.old-update", SearchOption.AllDirectories))
                {
                    try
                    {
                        File.Delete(old);
                    }
                    catch (Exception) { }
                }
                string work = Path.Combine(full, ".update");
                if (Directory.Exists(work))
                {
                    try
                    {
                        Directory.Delete(work, recursive: true);
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
        }
    }
}
