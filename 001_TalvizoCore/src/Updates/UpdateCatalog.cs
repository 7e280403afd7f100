using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Talvizo.Core.Updates
{
    /// <summary>
    /// One exported-game folder offered to clients, with its SHA-256 computed once when the server loads it.
    /// </summary>
    public sealed class UpdateCatalog
    {
        public string Build { get; }
        public IReadOnlyList<UpdateFile> Files { get; }
        readonly string[] _fullPaths;

        UpdateCatalog(string build, IReadOnlyList<UpdateFile> files, string[] fullPaths)
        {
            Build = build;
            Files = files;
            _fullPaths = fullPaths;
        }

        /// <summary>
        /// Reads every file under <paramref name="folder"/> and hashes it. Expensive relative to serving a
        /// chunk, so it's done once.
        ///
        /// Files whose relative path isn't safe to hand out are skipped.
        /// </summary>
        public static UpdateCatalog Load(string folder)
        {
            // Relative paths are taken against the full path so that a relative or dotted folder
            // argument gives the same paths as an absolute one.
            string root = Path.GetFullPath(folder);
            string stampFile = Path.Combine(root, "build.txt");
            if (!File.Exists(stampFile))
                throw new InvalidOperationException($"{root} has no build.txt: it isn't an exported game.");

            string build = File.ReadAllText(stampFile).Trim();
            // The stamp must be 1 to 64 characters once surrounding whitespace is trimmed.
            if (build.Length is 0 or > UpdateChannel.MaxBuildChars)
                throw new InvalidOperationException($"{stampFile} doesn't hold a build stamp.");

            // Paths use '/' on every platform and are sorted ordinally, so a file's index is the
            // same on every server that loads the same folder.
            var entries = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                .Select(f => (full: f, rel: Path.GetRelativePath(root, f).Replace(Path.DirectorySeparatorChar, '/')))
                .Where(e => UpdatePaths.IsSafe(e.rel))
                .OrderBy(e => e.rel, StringComparer.Ordinal)
                .ToList();
            // The cap keeps the count within the ushort that Page sends and ReadAsync takes as an
            // index.
            if (entries.Count > UpdateChannel.MaxFiles)
                throw new InvalidOperationException($"{root} has {entries.Count} files; at most {UpdateChannel.MaxFiles} can be handed out.");

            var files = entries.Select(e => new UpdateFile(e.rel, new FileInfo(e.full).Length, UpdatePaths.Sha256Of(e.full))).ToList();
            return new UpdateCatalog(build, files, entries.Select(e => e.full).ToArray());
        }

        /// <summary>
        /// The page of files starting at <paramref name="first"/>, capped so it encodes under the packet limit.
        ///
        /// The index is fetched in pages and the catalog is only assembled once they're all in.
        /// </summary>
        public UpdateManifest Page(ushort first)
        {
            var taken = new List<UpdateFile>();
            int bytes = 0;
            for (int i = first; i < Files.Count; i++)
            {
                // Each entry is a 2-byte length, the UTF-8 path, an 8-byte size and a 32-byte
                // SHA-256. For example, "game.pck" costs 2 + 8 + 8 + 32 = 50 bytes against the
                // 163840-byte (160 KiB) budget.
                int size = 2 + Encoding.UTF8.GetByteCount(Files[i].Path) + 8 + 32;
                if (bytes + size > UpdateChannel.ManifestPageBytes)
                    break;
                taken.Add(Files[i]);
                bytes += size;
            }
            // If first is at or past the end, this returns an empty page that still carries the
            // total count.
            return new UpdateManifest(Build, (ushort)Files.Count, first, taken);
        }

        /// <summary>
        /// The chunk at <paramref name="offset"/> of the file at <paramref name="index"/>, or null when either is out of
        /// range or the file turns out shorter than listed.
        ///
        /// Only the requested 128 KiB is read at a time.
        /// </summary>
        public async System.Threading.Tasks.Task<UpdateChunk> ReadAsync(ushort index, long offset)
        {
            // An offset equal to the file's size is accepted. It yields a zero-length chunk
            // because the read loop never runs.
            if (index >= Files.Count || offset < 0 || offset > Files[index].Size)
                return null;

            // A chunk is at most 131072 bytes (128 KiB). For example, a 300000-byte file read at
            // offset 262144 gives 37856 bytes.
            int length = (int)Math.Min(UpdateChannel.ChunkBytes, Files[index].Size - offset);
            var data = new byte[length];
            await using var stream = new FileStream(_fullPaths[index], FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true);
            stream.Position = offset;
            int read = 0;
            while (read < length)
            {
                int n = await stream.ReadAsync(data.AsMemory(read, length - read));
                // End of file before the listed length means the file shrank after it was hashed,
                // so no partial chunk is returned.
                if (n == 0)
                    return null;
                read += n;
            }
            return new UpdateChunk(index, offset, data);
        }
    }
}
