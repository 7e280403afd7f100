using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Talvizo.Core.Updates
{
    /// <summary>
    /// One-time carry-over of an install's saves from the folder Godot's own data directory put them in to the
    /// game folder.
    ///
    /// Anything that can't be placed is left where it is instead of thrown; what was brought over is returned.
    /// </summary>
    public static class UserFolderMove
    {
        /// <summary>
        /// The files the game keeps in its user folder.
        /// </summary>
        public static readonly IReadOnlyList<string> Files = [
            "settings.cfg",
            "login.cfg",
            "device.cfg",
            "last_crash.txt",
        ];

        /// <summary>
        /// The folder Godot would have put this project's output in, under either spelling of the engine's name,
        /// or null when there is none.
        /// </summary>
        public static string OldFolder(string dataDir, string appName) =>
            string.IsNullOrEmpty(dataDir)
                ? null
                : new[] { "Godot", "godot" }
                    .Select(engine => Path.Combine(dataDir, engine, "app_userdata", appName))
                    .FirstOrDefault(Directory.Exists);

        /// <summary>
        /// Copies whichever of those files exist in <paramref name="oldDir"/> and aren't already in
        /// <paramref name="newDir"/>, leaving the old copy in place. Returns the files that were brought over.
        ///
        /// A destination that already has a file wins: an old copy turning up later must not overwrite it.
        /// </summary>
        public static IReadOnlyList<string> CopyMissing(string oldDir, string newDir)
        {
            var moved = new List<string>();
            // When the old and new folders are the same place, copying would only find every file
            // already present, so nothing is done.
            if (string.IsNullOrEmpty(oldDir) || !Directory.Exists(oldDir) || SameFolder(oldDir, newDir))
                return moved;

            try
            {
                Directory.CreateDirectory(newDir);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // Somewhere the game can't reach at all: leave the old copy where it already is.
                return moved;
            }

            foreach (string name in Files)
            {
                string from = Path.Combine(oldDir, name);
                string to = Path.Combine(newDir, name);
                // An existing destination is never replaced, even if the old copy is newer.
                if (!File.Exists(from) || File.Exists(to))
                    continue;
                try
                {
                    // If a file appears at the destination between the check and the copy,
                    // overwrite: false makes the copy throw. The catch below then skips that file.
                    File.Copy(from, to, overwrite: false);
                    moved.Add(name);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // Leave it behind rather than halt start-up over one file.
                }
            }
            return moved;
        }

        /// <summary>
        /// Trailing separators are trimmed so that "saves/" and "saves" compare equal. Case is
        /// ignored, so on a case-sensitive file system two folders differing only in case count as
        /// one.
        /// </summary>
        static bool SameFolder(string a, string b) =>
            string.Equals(
                Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase);
    }
}
