using System.Security.Cryptography;
using WeldaRel.DepotCli;

namespace WeldaRel.Tests;

public class DepotTests
{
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
        var big = Random(20 * 1024 * 1024, 1);
        var folder = Folder(("game.exe", [1, 2, 3]), ("data/terrain.pak", big), ("empty.txt", []));
        var result = await new ChunkManager().ChunkDirectory(folder, "1.0.0", "linux", "public");

        var manifest = ChunkManager.DeserializeManifest(ChunkManager.SerializeManifest(result.Manifest));
        Assert.Equal(["data/terrain.pak", "empty.txt", "game.exe"], manifest.Files.Select(f => f.Path));
        Assert.Equal(big.Length + 3, manifest.TotalSize);
        var terrain = manifest.Files[0];
        Assert.True(terrain.Chunks.Count >= 3);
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
        Assert.Equal(manifest.UniqueChunks, result.NewChunks.Count);
        Assert.Equal(result.NewChunks.Count, ChunkManager.GetRequiredChunks(null, manifest).Count);
        Assert.Equal(big.Length + 3, ChunkManager.EstimateDownloadSize(null, manifest));
    }
}
