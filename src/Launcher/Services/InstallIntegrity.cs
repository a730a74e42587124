/*
 * Checks each manifest file in the install directory by size and by the SHA-256 of each chunk,
 * then reports how many files fail and the sum of their manifest sizes. VerifyAsync walks the
 * files in order and reports progress before each one. MatchesAsync resolves paths through
 * InstallDeltaPlanner.ResolveInstallPath, so a path that escapes the directory throws instead of
 * being counted as damaged.
 */
using System.Security.Cryptography;
using static WeldaRel.DepotCli.ChunkManager;

namespace WeldaRel.Launcher.Services;

/// <summary>Current-file verification used by the Repair shortcut.</summary>
public static class InstallIntegrity
{
    public static async Task<(bool Valid, int DamagedFiles, long RepairSize)> VerifyAsync(
        string directory,
        Manifest manifest,
        Action<int, string>? progress = null)
    {
        int damaged = 0;
        long repairSize = 0;

        for (int i = 0; i < manifest.Files.Count; i++)
        {
            FileEntry file = manifest.Files[i];
            // Integer division: the third of four files reports 75, so only the final call reaches
            // 100. An empty file list skips the loop, which avoids dividing by zero, and reports
            // valid.
            progress?.Invoke(i * 100 / manifest.Files.Count, $"Checking {file.Path}");
            if (!await MatchesAsync(directory, file))
            {
                damaged++;
                // Counts the full target size, not only the bytes that differ.
                repairSize += file.Size;
            }
        }

        progress?.Invoke(100, damaged == 0 ? "All files verified" : $"{damaged} files need repair");
        return (damaged == 0, damaged, repairSize);
    }

    private static async Task<bool> MatchesAsync(string directory, FileEntry file)
    {
        string path = InstallDeltaPlanner.ResolveInstallPath(directory, file.Path);
        if (!File.Exists(path) || new FileInfo(path).Length != file.Size)
            return false;

        await using FileStream stream = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            64 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] buffer = new byte[64 * 1024];
        long checkedBytes = 0;
        // Chunks must cover the file back to back from offset 0. For example, (0,100) and (100,50)
        // pass for a 150-byte file.
        foreach (ChunkInfo chunk in file.Chunks)
        {
            // Manifests can be malformed independently of the live file, so
            // out-of-order, non-positive, or overlarge chunks are rejected.
            if (chunk.Offset != checkedBytes ||
                chunk.Size <= 0 ||
                chunk.Size > file.Size - checkedBytes)
            {
                return false;
            }

            using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            int remaining = chunk.Size;
            while (remaining > 0)
            {
                int read = await stream.ReadAsync(
                    buffer.AsMemory(0, Math.Min(buffer.Length, remaining)));
                // The file ended early, for example because it shrank after the length check.
                if (read == 0)
                    return false;
                hash.AppendData(buffer, 0, read);
                remaining -= read;
            }
            string actual = Convert.ToHexString(hash.GetHashAndReset());
            // ToHexString returns uppercase, so case is ignored when comparing.
            if (!actual.Equals(chunk.Hash, StringComparison.OrdinalIgnoreCase))
                return false;
            checkedBytes += chunk.Size;
        }
        // A file with a non-zero size but no chunks fails here.
        return checkedBytes == file.Size;
    }
}
