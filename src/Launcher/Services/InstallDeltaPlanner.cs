using System.Security.Cryptography;
using static WeldaRel.DepotCli.ChunkManager;

namespace WeldaRel.Launcher.Services;

/// <summary>
/// Computes the smallest set of files required to move an install from a
/// verified local manifest to a verified target manifest. The planner only
/// trusts local files that still match their chunk hashes; everything else is
/// downloaded from the manifest source.
/// </summary>
public static class InstallDeltaPlanner
{
    /// <summary>
    /// Returns the target files that are absent or do not exactly match the
    /// local manifest. Files deleted by the target manifest are intentionally
    /// ignored because the updater does not remove files.
    /// </summary>
    public static List<FileEntry> GetFilesToWrite(
        Manifest? localManifest,
        Manifest targetManifest,
        string installDirectory)
    {
        // Ordinal keys keep paths that differ only in case apart. If a path appears twice in the
        // local manifest, the later entry wins.
        var localFiles = new Dictionary<string, FileEntry>(StringComparer.Ordinal);
        if (localManifest is not null)
        {
            foreach (FileEntry file in localManifest.Files)
                localFiles[file.Path] = file;
        }

        var filesToWrite = new List<FileEntry>();
        foreach (FileEntry target in targetManifest.Files)
        {
            string fullPath = ResolveInstallPath(installDirectory, target.Path);
            // The checks run cheapest first. A missing local entry stops the chain, so local is
            // set whenever HaveSameChunks runs. Only existence and length are read from disk; file
            // content is not hashed here.
            if (!localFiles.TryGetValue(target.Path, out FileEntry? local)
                || !File.Exists(fullPath)
                || new FileInfo(fullPath).Length != target.Size
                || !HaveSameChunks(local, target))
            {
                filesToWrite.Add(target);
            }
        }

        return filesToWrite;
    }

    /// <summary>Maps a manifest path to an absolute path, rejecting escapes.</summary>
    public static string ResolveInstallPath(string installDirectory, string relativePath)
    {
        // Rooted paths must be rejected before combining, because Path.Combine drops the root when
        // its second argument is rooted.
        if (string.IsNullOrWhiteSpace(relativePath) || Path.IsPathRooted(relativePath))
            throw new InvalidDataException($"Invalid manifest path: {relativePath}");

        // The trailing separator is trimmed so that root plus one separator below forms the
        // required prefix, e.g. "/games/" becomes "/games".
        string root = Path.GetFullPath(installDirectory)
            .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        // Both slash styles map to the platform separator, so one manifest resolves the same way
        // on every OS.
        string normalized = relativePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
        // GetFullPath collapses ".." segments, so "a/../../x" lands outside root and fails the
        // prefix check.
        string combined = Path.GetFullPath(Path.Combine(root, normalized));
        StringComparison comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        // The separator after root rejects sibling folders such as "/games2" for root "/games",
        // and also paths like "." that resolve to root itself.
        if (!combined.StartsWith(root + Path.DirectorySeparatorChar, comparison))
            throw new InvalidDataException($"Manifest path escapes the install directory: {relativePath}");

        return combined;
    }

    private static bool HaveSameChunks(FileEntry left, FileEntry right)
    {
        // A changed executable flag forces a rewrite even when the bytes match. Chunks are
        // compared by position, so reordered chunks count as different. Offsets are not compared.
        if (left.IsExecutable != right.IsExecutable || left.Chunks.Count != right.Chunks.Count)
            return false;

        for (int i = 0; i < left.Chunks.Count; i++)
        {
            ChunkInfo a = left.Chunks[i];
            ChunkInfo b = right.Chunks[i];
            if (!string.Equals(a.Hash, b.Hash, StringComparison.Ordinal) || a.Size != b.Size)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Indexes chunks from files that currently match a local manifest. The
    /// worker uses it only after its own cache misses, then copies bytes
    /// locally instead of downloading them again.
    /// </summary>
    public sealed class InstalledChunkIndex
    {
        private readonly Dictionary<string, List<ChunkSource>> _sources;

        private InstalledChunkIndex(Dictionary<string, List<ChunkSource>> sources)
        {
            _sources = sources;
        }

        /// <summary>
        /// Maps each chunk hash to every local place holding it, so repeated chunks give several
        /// candidates. No file is opened until seeding.
        /// </summary>
        public static InstalledChunkIndex Create(Manifest? localManifest, string installDirectory)
        {
            var sources = new Dictionary<string, List<ChunkSource>>(StringComparer.Ordinal);
            if (localManifest is null)
                return new InstalledChunkIndex(sources);

            foreach (FileEntry file in localManifest.Files)
            {
                string fullPath;
                try
                {
                    fullPath = ResolveInstallPath(installDirectory, file.Path);
                }
                catch (InvalidDataException)
                {
                    // A bad path only drops that file's chunks, not the whole index.
                    continue;
                }

                foreach (ChunkInfo chunk in file.Chunks)
                {
                    // Negative offsets and empty chunks are never indexed, so they are never read.
                    if (chunk.Offset < 0 || chunk.Size <= 0)
                        continue;
                    if (!sources.TryGetValue(chunk.Hash, out List<ChunkSource>? list))
                    {
                        list = [];
                        sources[chunk.Hash] = list;
                    }
                    list.Add(new ChunkSource(fullPath, chunk.Offset, chunk.Size));
                }
            }

            return new InstalledChunkIndex(sources);
        }

        public async Task<bool> TrySeedCacheAsync(
            string hash,
            int expectedSize,
            string cachePath,
            CancellationToken cancellationToken)
        {
            if (!_sources.TryGetValue(hash, out List<ChunkSource>? candidates))
                return false;

            foreach (ChunkSource source in candidates)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (source.Size != expectedSize || !File.Exists(source.FilePath))
                    continue;

                try
                {
                    long length = new FileInfo(source.FilePath).Length;
                    // Written as a subtraction so Offset + Size cannot overflow. For example,
                    // length 100, offset 90 and size 20 is skipped.
                    if (source.Offset > length || source.Size > length - source.Offset)
                        continue;

                    byte[] data = new byte[source.Size];
                    await using var stream = new FileStream(
                        source.FilePath,
                        FileMode.Open,
                        FileAccess.Read,
                        FileShare.Read,
                        64 * 1024,
                        FileOptions.Asynchronous | FileOptions.RandomAccess);
                    stream.Seek(source.Offset, SeekOrigin.Begin);
                    // If the file shrank after the length check, this throws EndOfStreamException,
                    // an IOException, and the next source is tried.
                    await stream.ReadExactlyAsync(data, cancellationToken);

                    // The file may have changed since the manifest was written, so the bytes are
                    // hashed again. Only a lowercase hash can match here.
                    string actual = Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
                    if (!string.Equals(actual, hash, StringComparison.Ordinal))
                        continue;

                    Directory.CreateDirectory(Path.GetDirectoryName(cachePath)!);

                    // Use a writer-unique file name so two updaters can seed
                    // the same shared cache without overwriting each other's
                    // temporary bytes. The final rename publishes one copy.
                    string temporaryPath = cachePath + ".seed-" + Guid.NewGuid().ToString("N");
                    try
                    {
                        await File.WriteAllBytesAsync(temporaryPath, data, cancellationToken);
                        File.Move(temporaryPath, cachePath, overwrite: true);
                    }
                    finally
                    {
                        // After a successful move there is nothing left to delete. After a failure
                        // this removes the partial temporary file.
                        try { File.Delete(temporaryPath); }
                        catch { /* best effort */ }
                    }
                    return true;
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so it is not mistaken for a bad source.
                    throw;
                }
                catch (IOException)
                {
                    // A file may be replaced by the user while we are checking
                    // it. Try the next source.
                }
                catch (UnauthorizedAccessException)
                {
                }
            }

            return false;
        }

        private sealed record ChunkSource(string FilePath, long Offset, int Size);
    }
}
