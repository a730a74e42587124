/*
 * Splits files into variable-size, content-defined chunks, names each chunk by its lowercase hex
 * SHA-256, and builds JSON-serializable manifests for a build directory or a single package file.
 * StreamFileChunks reads a file through one reusable buffer and asks FindNextChunkSize where each
 * chunk ends. It hands each chunk, with its offset, to a callback from ChunkDirectory/ChunkFile or
 * ChunkPackage. That callback records the chunk and, the first time a hash appears, asks the
 * optional existence checker whether to keep its bytes as new. GetRequiredChunks and
 * EstimateDownloadSize compare two manifests by chunk hash.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace WeldaRel.DepotCli;

/// <summary>
/// Content-defined chunk manager - implements CDC chunking algorithm.
/// </summary>
public class ChunkManager
{
    /// <summary>Target decompressed chunk size: 4 MiB (4,194,304 bytes).</summary>
    public const int CHUNK_SIZE = 4 * 1024 * 1024;

    /// <summary>Gear hash table for CDC - deterministic pseudorandom values per byte.</summary>
    private static readonly uint[] GearTable = GenerateGearTable();

    /// <summary>
    /// Fills 256 entries with successive states of a 32-bit xorshift generator from a fixed seed,
    /// so every run builds the same table and identical content gets identical boundaries.
    /// </summary>
    private static uint[] GenerateGearTable()
    {
        uint[] table = new uint[256];
        uint state = 0x12345678; // Deterministic seed

        for (int i = 0; i < 256; i++)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            table[i] = state;
        }

        return table;
    }

    // CDC boundary parameters
    private const int MIN_CHUNK_SIZE  = 1 * 1024 * 1024;                         //  1 MiB
    private const int TARGET_CHUNK_SIZE = CHUNK_SIZE;                             //  4 MiB
    private const int MAX_CHUNK_SIZE  = 8 * 1024 * 1024;                         //  8 MiB
    private const uint MASK_LARGE    = (1u << 23) - 1;                           //  8 MiB CDC chunks
    private const uint MASK_SMALL    = (1u << 21) - 1;                           //  2 MiB CDC chunks
    /// <summary>
    /// Optional async lookup by chunk hash; when null, every first-seen chunk is treated as new.
    /// </summary>
    private readonly Func<string, Task<bool>>? _chunkExistsChecker;

    /// <summary>
    /// Returns the length of the next chunk at the start of data. Inputs of 1 MiB or less are taken
    /// whole, and no chunk is longer than 8 MiB. Hashing starts at offset MIN_CHUNK_SIZE, so the
    /// first 1 MiB never decides a cut.
    /// </summary>
    private static int FindNextChunkSize(ReadOnlySpan<byte> data)
    {
        if (data.Length == 0)
            return 0;

        if (data.Length <= MIN_CHUNK_SIZE)
            return data.Length;

        int windowEnd = Math.Min(data.Length, MAX_CHUNK_SIZE);
        // Gear rolling hash: each step shifts left one bit, so the low 23 bits depend only on the
        // last 23 bytes hashed, which makes cut points depend on local content.
        uint h = 0;

        // Before 4 MiB the 23-bit mask makes cuts rarer; after it the 21-bit mask makes them four
        // times likelier, pulling sizes toward the target. With 3 MiB of data, shortLimit equals
        // windowEnd and the second loop never runs.
        int shortLimit = Math.Min(windowEnd, TARGET_CHUNK_SIZE);
        for (int i = MIN_CHUNK_SIZE; i < shortLimit; i++)
        {
            h = (h << 1) + GearTable[data[i]];
            if ((h & MASK_LARGE) == 0)
                return i + 1;
        }

        for (int i = shortLimit; i < windowEnd; i++)
        {
            h = (h << 1) + GearTable[data[i]];
            if ((h & MASK_SMALL) == 0)
                return i + 1;
        }

        // No boundary found: cut at 8 MiB, or take all remaining data when less is left.
        return windowEnd;
    }

    /// <summary>
    /// Calls consumeChunk sequentially for each chunk in file order with its byte offset. It awaits
    /// each call before reading on.
    /// </summary>
    private static async Task StreamFileChunks(
        string filePath,
        Func<byte[], long, Task> consumeChunk)
    {
        byte[] buffer = new byte[MAX_CHUNK_SIZE];
        int buffered = 0;
        long chunkOffset = 0;

        await using FileStream stream = new(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: MIN_CHUNK_SIZE,
            options: FileOptions.SequentialScan | FileOptions.Asynchronous);

        long fileLength = stream.Length;

        while (chunkOffset < fileLength)
        {
            // Tops the buffer up to 8 MiB unless at end of file, so boundary choice sees the same
            // bytes however ReadAsync splits the reads.
            while (buffered < MAX_CHUNK_SIZE && stream.Position < fileLength)
            {
                int bytesToRead = (int)Math.Min(MAX_CHUNK_SIZE - buffered, fileLength - stream.Position);
                int bytesRead = await stream.ReadAsync(buffer.AsMemory(buffered, bytesToRead));
                if (bytesRead == 0)
                    throw new EndOfStreamException($"Unexpected end of file while chunking '{filePath}'.");

                buffered += bytesRead;
            }

            int chunkSize = FindNextChunkSize(buffer.AsSpan(0, buffered));
            if (chunkSize <= 0)
                throw new InvalidDataException($"Unable to determine a chunk boundary for '{filePath}'.");

            // A fresh array is needed because the buffer is overwritten on the next pass, while
            // consumers may store the chunk (NewChunks does).
            byte[] chunkData = GC.AllocateUninitializedArray<byte>(chunkSize);
            Buffer.BlockCopy(buffer, 0, chunkData, 0, chunkSize);
            await consumeChunk(chunkData, chunkOffset);

            chunkOffset += chunkSize;
            // Moves leftover bytes to the front; they begin the next chunk at chunkOffset.
            buffered -= chunkSize;
            if (buffered > 0)
                Buffer.BlockCopy(buffer, chunkSize, buffer, 0, buffered);
        }
    }

    public ChunkManager(Func<string, Task<bool>>? chunkExistsChecker = null)
    {
        _chunkExistsChecker = chunkExistsChecker;
    }

    /// <summary>
    /// Chunk a build directory and produce hash information.
    /// </summary>
    public async Task<ChunkingResult> ChunkDirectory(
        string buildPath,
        string version,
        string platform,
        string branch,
        IProgress<(int current, int total, string file)>? progress = null,
        List<string>? excludePatterns = null)
    {
        var result = new ChunkingResult();
        result.Manifest.Version = version;
        result.Manifest.Platform = platform;
        result.Manifest.Branch = branch;

        // Collect all files, filtering exclude patterns
        var allFiles = Directory.GetFiles(buildPath, "*", SearchOption.AllDirectories)
            .Where(f =>
            {
                if (excludePatterns == null) return true;
                var rel = Path.GetRelativePath(buildPath, f);
                return !excludePatterns.Any(p =>
                    rel.Contains(p, StringComparison.OrdinalIgnoreCase));
            })
            .OrderBy(f => f)
            .ToList();

        int totalFiles = allFiles.Count;
        int filesProcessed = 0;
        // Shared across all files so each distinct hash is checked and stored once; its count
        // becomes UniqueChunks.
        var seenChunks = new HashSet<string>();

        foreach (var filePath in allFiles)
        {
            var relativePath = Path.GetRelativePath(buildPath, filePath);

            // Reports before each file, so current is the number already finished.
            progress?.Report((filesProcessed, totalFiles, relativePath));

            var fileEntry = await ChunkFile(filePath, relativePath, result, seenChunks);
            result.Manifest.Files.Add(fileEntry);
            result.Manifest.TotalSize += fileEntry.Size;
            // Counts every chunk reference, duplicates included, unlike UniqueChunks.
            result.Manifest.TotalChunks += fileEntry.Chunks.Count;
            filesProcessed++;
        }

        result.Manifest.UniqueChunks = seenChunks.Count;

        return result;
    }

    /// <summary>Chunk a single file using CDC and detect executable bit on Unix.</summary>
    private async Task<FileEntry> ChunkFile(
        string filePath,
        string relativePath,
        ChunkingResult result,
        HashSet<string> seenChunks)
    {
        var fileInfo = new FileInfo(filePath);
        var fileEntry = new FileEntry
        {
            Path = relativePath.Replace('\\', '/'),
            Size = fileInfo.Length
        };

        if (!System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(
                System.Runtime.InteropServices.OSPlatform.Windows))
        {
            // Only the owner's execute bit is read; any failure leaves IsExecutable false.
            try
            {
                var mode = File.GetUnixFileMode(filePath);
                fileEntry.IsExecutable = (mode & UnixFileMode.UserExecute) != 0;
            }
            catch { }
        }

        // Empty files get an entry with no chunks.
        if (fileInfo.Length == 0)
            return fileEntry;

        await StreamFileChunks(filePath, async (chunkData, offset) =>
        {
            byte[] hashBytes = SHA256.HashData(chunkData);
            string hash = Convert.ToHexString(hashBytes).ToLowerInvariant();

            fileEntry.Chunks.Add(new ChunkInfo
            {
                Hash = hash,
                Offset = offset,
                Size = chunkData.Length
            });

            // Only the first occurrence of a hash queries the checker. A chunk is added to
            // ExistingChunks or NewChunks, never both.
            if (!seenChunks.Contains(hash))
            {
                seenChunks.Add(hash);

                bool exists = _chunkExistsChecker != null && await _chunkExistsChecker(hash);
                if (exists)
                {
                    result.ExistingChunks.Add(hash);
                }
                else
                {
                    result.NewChunks[hash] = chunkData;
                }
            }
        });

        return fileEntry;
    }

    public static string SerializeManifest(Manifest manifest)
    {
        // CamelCase names must match those used by DeserializeManifest, since deserialization here
        // is case-sensitive.
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    public static Manifest DeserializeManifest(string json)
    {
        return JsonSerializer.Deserialize<Manifest>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        })!;
    }

    /// <summary>
    /// Returns target hashes absent from source; with no source, every distinct target hash. E.g.
    /// target {a,b,c}, source {b} gives {a,c}.
    /// </summary>
    public static HashSet<string> GetRequiredChunks(Manifest? source, Manifest target)
    {
        HashSet<string> sourceChunks;
        if (source != null)
        {
            sourceChunks = source.Files.SelectMany(f => f.Chunks.Select(c => c.Hash)).ToHashSet();
        }
        else
        {
            sourceChunks = [];
        }

        var targetChunks = target.Files.SelectMany(f => f.Chunks.Select(c => c.Hash)).ToHashSet();

        return targetChunks.Where(h => !sourceChunks.Contains(h)).ToHashSet();
    }

    // =========================================================================
    // Package distribution: CDC chunking of a single package file
    // =========================================================================

    public class PackageManifest
    {
        public string Version { get; set; } = "";
        public string BuildNumber { get; set; } = "";
        public string Platform { get; set; } = "";
        public string Branch { get; set; } = "";
        public string Format { get; set; } = "zip";
        public long PackageSize { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public string PackageHash { get; set; } = ""; // Overall SHA256 of package
        public List<ChunkInfo> Chunks { get; set; } = [];
        public int TotalChunks { get; set; }
    }

    public async Task<(PackageManifest manifest, Dictionary<string, byte[]> newChunks)> ChunkPackage(
        string packagePath,
        string version,
        string platform,
        string branch,
        IProgress<(long bytes, long total)>? progress = null)
    {
        var fileInfo = new FileInfo(packagePath);
        if (!fileInfo.Exists)
            throw new FileNotFoundException("Package not found", packagePath);

        // Format becomes the lowercase extension without its dot, e.g. "Build.ZIP" gives "zip".
        string ext = fileInfo.Extension.ToLowerInvariant().TrimStart('.');
        var manifest = new PackageManifest
        {
            Version = version,
            Platform = platform,
            Branch = branch,
            Format = ext,
            PackageSize = fileInfo.Length
        };

        var newChunks = new Dictionary<string, byte[]>();
        var seenChunks = new HashSet<string>();

        // Compute overall package hash
        using (var fs = File.OpenRead(packagePath))
        using (var sha = SHA256.Create())
        {
            manifest.PackageHash = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant();
        }

        await StreamFileChunks(packagePath, async (chunkData, offset) =>
        {
            byte[] hashBytes = SHA256.HashData(chunkData);
            string hash = Convert.ToHexString(hashBytes).ToLowerInvariant();

            manifest.Chunks.Add(new ChunkInfo
            {
                Hash = hash,
                Offset = offset,
                Size = chunkData.Length
            });

            if (!seenChunks.Contains(hash))
            {
                seenChunks.Add(hash);
                // Unlike ChunkFile, chunks the checker reports as present are not recorded
                // anywhere; only new ones are returned.
                bool exists = _chunkExistsChecker != null && await _chunkExistsChecker(hash);
                if (!exists)
                    newChunks[hash] = chunkData;
            }

            // Bytes done is the end offset of the chunk just processed, so the last report equals
            // the package size.
            progress?.Report((offset + chunkData.Length, fileInfo.Length));
        });

        // Counts all chunk references, duplicates included.
        manifest.TotalChunks = manifest.Chunks.Count;

        return (manifest, newChunks);
    }

    public static string SerializePackageManifest(PackageManifest manifest)
    {
        return JsonSerializer.Serialize(manifest, new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        });
    }

    public static PackageManifest DeserializePackageManifest(string json)
    {
        return JsonSerializer.Deserialize<PackageManifest>(json, new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        })!;
    }

    /// <summary>
    /// Sums each required hash once. Sizes come from the target's first entry for that hash, and
    /// the total is summed as long to hold totals above 2 GiB.
    /// </summary>
    public static long EstimateDownloadSize(Manifest? source, Manifest target)
    {
        var requiredHashes = GetRequiredChunks(source, target);
        var chunkSizes = new Dictionary<string, int>();

        foreach (var f in target.Files)
            foreach (var c in f.Chunks)
                chunkSizes.TryAdd(c.Hash, c.Size);

        return requiredHashes.Sum(h => (long)chunkSizes.GetValueOrDefault(h, CHUNK_SIZE));
    }

    public class Manifest
    {
        public string ProductId { get; set; } = "weldarel";
        public string Version { get; set; } = "";
        public string BuildNumber { get; set; } = "";
        public string Platform { get; set; } = "";
        public string Branch { get; set; } = "";
        public bool PrivateChunks { get; set; }
        public bool Mandatory { get; set; }
        public string ReleaseNotes { get; set; } = "";
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public List<FileEntry> Files { get; set; } = [];
        public long TotalSize { get; set; }
        public int TotalChunks { get; set; }
        public int UniqueChunks { get; set; }
    }

    public class FileEntry
    {
        public string Path { get; set; } = "";
        public long Size { get; set; }
        public List<ChunkInfo> Chunks { get; set; } = [];
        public bool IsExecutable { get; set; }
    }

    public class ChunkInfo
    {
        public string Hash { get; set; } = "";
        /// <summary>
        /// Byte position of the chunk within its file or package.
        /// </summary>
        public long Offset { get; set; }
        public int Size { get; set; }
    }

    public class ChunkingResult
    {
        public Manifest Manifest { get; set; } = new();
        /// <summary>
        /// Raw bytes of chunks first seen in this run and not reported as existing, keyed by hash.
        /// </summary>
        public Dictionary<string, byte[]> NewChunks { get; set; } = [];
        /// <summary>
        /// Hashes the checker reported as already present.
        /// </summary>
        public HashSet<string> ExistingChunks { get; set; } = [];
    }
}
