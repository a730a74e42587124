/*
 * Tests ChunkManager's content-defined chunking. It splits a folder, or a whole package file, into
 * chunks named by SHA-256, sorts files by path and leaves out excluded ones. GetRequiredChunks and
 * EstimateDownloadSize compare an installed manifest with a target. Seeded random data keeps the
 * chunk boundaries the same on every run.
 */
using System.Security.Cryptography;
using WeldaRel.DepotCli;

namespace WeldaRel.Tests;

public class DepotTests
{
    /// <summary>
    /// Writes each (path, bytes) pair into a fresh temporary folder, creating subfolders such as
    /// data first.
    /// </summary>
    static string Folder(params (string Path, byte[] Data)[] files)
    {
        var folder = Api.TempDir();
        foreach (var (path, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(folder, path))!);
            File.WriteAllBytes(Path.Combine(folder, path), data);
        }
        return folder;
    }

    static byte[] Random(int size, int seed) { var data = new byte[size]; new Random(seed).NextBytes(data); return data; }

    [Fact]
    public async Task J24_ChunksABuildIntoAManifestTheHubInstallsFrom()
    {
        // 20 MiB split into chunks of at most 8 MiB needs at least three chunks, which is why the
        // chunk count is checked below.
        var big = Random(20 * 1024 * 1024, 1);
        var folder = Folder(("game.exe", [1, 2, 3]), ("data/terrain.pak", big), ("empty.txt", []));
        var result = await new ChunkManager().ChunkDirectory(folder, "1.0.0", "linux", "public");

        var manifest = ChunkManager.DeserializeManifest(ChunkManager.SerializeManifest(result.Manifest));
        // Files come back sorted by path. TotalSize is the 20 MiB asset plus the 3-byte game.exe;
        // the empty file adds nothing and has no chunks.
        Assert.Equal(["data/terrain.pak", "empty.txt", "game.exe"], manifest.Files.Select(f => f.Path));
        Assert.Equal(big.Length + 3, manifest.TotalSize);
        var terrain = manifest.Files[0];
        Assert.True(terrain.Chunks.Count >= 3);
        // Chunks must tile the file: each starts where the last ended, and each hash is the
        // lowercase hex SHA-256 of exactly that slice.
        long offset = 0;
        foreach (var chunk in terrain.Chunks)
        {
            Assert.Equal(offset, chunk.Offset);
            Assert.InRange(chunk.Size, 1, 8 * 1024 * 1024);
            Assert.Equal(chunk.Hash, Convert.ToHexString(SHA256.HashData(big.AsSpan((int)offset, chunk.Size))).ToLowerInvariant());
            offset += chunk.Size;
        }
        Assert.Equal(big.Length, offset);
        Assert.Empty(manifest.Files[1].Chunks);
        // With no known-chunk lookup every unique chunk is new. With no installed manifest every
        // chunk and every byte is required.
        Assert.Equal(manifest.UniqueChunks, result.NewChunks.Count);
        Assert.Equal(result.NewChunks.Count, ChunkManager.GetRequiredChunks(null, manifest).Count);
        Assert.Equal(big.Length + 3, ChunkManager.EstimateDownloadSize(null, manifest));
    }

    [Fact]
    public async Task ChunkBoundariesFollowContentWithinTheOneAndEightMiBBounds()
    {
        var data = Random(24 * 1024 * 1024, 2);
        // b.bin is a.bin with 100 bytes in front. Because boundaries follow content, every chunk
        // of a.bin after its first also appears in b.bin.
        var shifted = new byte[data.Length + 100];
        data.CopyTo(shifted, 100);
        var folder = Folder(("a.bin", data), ("b.bin", shifted), ("zeros.bin", new byte[20 * 1024 * 1024]), ("small.bin", Random(900 * 1024, 3)));
        var files = (await new ChunkManager().ChunkDirectory(folder, "1", "linux", "public")).Manifest.Files;

        var a = files[0].Chunks.Select(c => c.Hash).ToList();
        var b = files[1].Chunks.Select(c => c.Hash).ToList();
        Assert.True(a.Skip(1).All(b.Contains), "chunks after an insertion are shared");
        // Every chunk but the last stays above 1 MiB and at most 8 MiB. Sorted by path, files[2]
        // is small.bin and files[3] is zeros.bin. The 20 MiB of zeros is cut at the maximum into
        // 8, 8 and 4 MiB. The 900 KiB file is below the minimum and stays one chunk.
        Assert.All(files[0].Chunks.SkipLast(1), c => Assert.InRange(c.Size, 1024 * 1024 + 1, 8 * 1024 * 1024));
        Assert.Equal([8 * 1024 * 1024, 8 * 1024 * 1024, 4 * 1024 * 1024], files[3].Chunks.Select(c => c.Size));
        Assert.Equal(900 * 1024, Assert.Single(files[2].Chunks).Size);
    }

    [Fact]
    public async Task ExclusionsKnownChunksAndTheRequiredDownloadFollowTheSource()
    {
        var folder = Folder(("game.exe", [1]), ("logs/today.txt", [2]), ("catalog.dat", [3]), ("same.bin", [1]));
        var known = Convert.ToHexString(SHA256.HashData(new byte[] { 1 })).ToLowerInvariant();
        // The lookup reports the hash of the single byte 1 as already stored. The pattern LOG
        // drops both logs/today.txt and catalog.dat, so it matches anywhere in the path regardless
        // of case.
        var result = await new ChunkManager(hash => Task.FromResult(hash == known)).ChunkDirectory(folder, "1", "linux", "public", excludePatterns: ["LOG"]);
        Assert.Equal(["game.exe", "same.bin"], result.Manifest.Files.Select(f => f.Path));
        // game.exe and same.bin hold the same byte, giving two chunks, one unique and none new.
        // The lookup already knows that chunk, so it is listed under ExistingChunks.
        Assert.Equal((2, 1, 0), (result.Manifest.TotalChunks, result.Manifest.UniqueChunks, result.NewChunks.Count));
        Assert.Equal([known], result.ExistingChunks);

        var target = (await new ChunkManager().ChunkDirectory(Folder(("game.exe", [1]), ("new.bin", [4, 5])), "2", "linux", "public")).Manifest;
        // Against the first manifest only new.bin's chunk, the bytes 4 and 5, is missing: one
        // chunk of 2 bytes.
        Assert.Equal(2, ChunkManager.EstimateDownloadSize(result.Manifest, target));
        Assert.Single(ChunkManager.GetRequiredChunks(result.Manifest, target));
    }

    [Fact]
    public async Task APackageIsHashedWholeAndChunkedInOrder()
    {
        var data = Random(3 * 1024 * 1024, 4);
        var folder = Folder(("build.ZIP", data));
        // The .ZIP extension is reported as format zip. The package is hashed as a whole, and
        // joining its chunks in manifest order gives back the original bytes. A missing package
        // throws FileNotFoundException.
        var (manifest, chunks) = await new ChunkManager().ChunkPackage(Path.Combine(folder, "build.ZIP"), "1.0", "linux", "public");
        manifest = ChunkManager.DeserializePackageManifest(ChunkManager.SerializePackageManifest(manifest));

        Assert.Equal(Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant(), manifest.PackageHash);
        Assert.Equal(("zip", data.Length, manifest.Chunks.Count), (manifest.Format, manifest.PackageSize, manifest.TotalChunks));
        Assert.Equal(data.Length, manifest.Chunks.Sum(c => (long)c.Size));
        Assert.Equal(data, manifest.Chunks.SelectMany(c => chunks[c.Hash]).ToArray());
        await Assert.ThrowsAsync<FileNotFoundException>(() => new ChunkManager().ChunkPackage(Path.Combine(folder, "none.zip"), "1", "linux", "public"));
    }
}
