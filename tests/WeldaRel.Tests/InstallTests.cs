/*
 * Tests InstallDeltaPlanner and InstallIntegrity on small hand-built manifests in which each file
 * is one chunk, hashed as the SHA-256 of its text. They cover which files an update must write and
 * refusing paths that leave the install folder. They also cover seeding the chunk cache from
 * installed files, and counting damaged files together with the bytes needed to repair them.
 */
using WeldaRel.DepotCli;
using WeldaRel.Launcher.Services;

namespace WeldaRel.Tests;

public class InstallTests
{
    static ChunkManager.FileEntry Entry(string path, string text, bool executable = false) => new()
    {
        Path = path, Size = text.Length, IsExecutable = executable,
        Chunks = [new() { Hash = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant(), Size = text.Length }],
    };

    static ChunkManager.Manifest Manifest(params ChunkManager.FileEntry[] files) => new() { Files = [.. files] };

    static string Folder(params (string Path, string Text)[] files)
    {
        var folder = Api.TempDir();
        foreach (var (path, text) in files) File.WriteAllText(Path.Combine(folder, path), text);
        return folder;
    }

    [Fact]
    public void ThePlannerRewritesOnlyFilesWhoseSizeChunksOrExecutableFlagChanged()
    {
        var folder = Folder(("same", "aaaa"), ("exec", "bbbb"), ("grown", "cccc"), ("edited", "dddd"));
        var local = Manifest(Entry("same", "aaaa"), Entry("exec", "bbbb"), Entry("grown", "cccc"), Entry("edited", "dddd"));
        var target = Manifest(Entry("same", "aaaa"), Entry("exec", "bbbb", executable: true), Entry("grown", "ccccc"), Entry("edited", "eeee"), Entry("new", "ffff"));

        // same is skipped because nothing changed. exec differs only in its executable flag, grown
        // in size, and edited only in content at the same size; new is absent locally. Deleting
        // same from disk makes it due again, so the planner checks the folder as well as the
        // manifests.
        Assert.Equal(["exec", "grown", "edited", "new"], InstallDeltaPlanner.GetFilesToWrite(local, target, folder).Select(f => f.Path));
        File.Delete(Path.Combine(folder, "same"));
        Assert.Contains("same", InstallDeltaPlanner.GetFilesToWrite(local, target, folder).Select(f => f.Path));
    }

    [Fact]
    public void PathsThatEscapeTheInstallFolderAreRefused()
    {
        var folder = Api.TempDir();
        // Parent steps, absolute paths, empty paths and current-folder paths are all refused.
        // Backslashes count as separators, so a\b resolves to a/b inside the folder.
        foreach (var path in new[] { "../x", "a/../../x", "/etc/passwd", "", ".", "a\\..\\..\\x" })
            Assert.Throws<InvalidDataException>(() => InstallDeltaPlanner.ResolveInstallPath(folder, path));
        Assert.Equal(Path.Combine(folder, "a", "b"), InstallDeltaPlanner.ResolveInstallPath(folder, "a\\b"));
        Assert.Throws<InvalidDataException>(() => InstallDeltaPlanner.GetFilesToWrite(null, Manifest(Entry("../evil", "x")), folder));
    }

    [Fact]
    public async Task InstalledChunksSeedTheCacheOnlyWhileTheirBytesStillMatch()
    {
        var folder = Folder(("good", "good"), ("changed", "CHANGED"));
        var local = Manifest(Entry("good", "good"), Entry("changed", "changed"), Entry("../outside", "x"));
        // The manifest's ../outside entry does not stop the index from being built.
        var index = InstallDeltaPlanner.InstalledChunkIndex.Create(local, folder);
        var cache = Path.Combine(Api.TempDir(), "chunk");

        Assert.True(await index.TrySeedCacheAsync(local.Files[0].Chunks[0].Hash, 4, cache, default));
        Assert.Equal("good", File.ReadAllText(cache));
        // The file changed now holds CHANGED while the manifest hashes changed, so its bytes no
        // longer match. Asking for good with size 5 instead of 4 also fails. A failed seed leaves
        // no cache file behind.
        Assert.False(await index.TrySeedCacheAsync(local.Files[1].Chunks[0].Hash, 7, cache + "2", default));
        Assert.False(await index.TrySeedCacheAsync(local.Files[0].Chunks[0].Hash, 5, cache + "3", default));
        Assert.False(File.Exists(cache + "2"));
    }

    [Fact]
    public async Task IntegrityCountsDamagedMissingShortAndMalformedFilesWithTheirRepairSize()
    {
        var folder = Folder(("ok", "okay"), ("bad", "BAD!"), ("short", "sho"), ("odd", "odd!"), ("empty", ""));
        var odd = Entry("odd", "odd!");
        odd.Chunks[0].Offset = 1;
        var manifest = Manifest(Entry("ok", "okay"), Entry("bad", "bad!"), Entry("missing", "gone"), Entry("short", "shor"), odd, new() { Path = "empty" });
        var messages = new List<string>();

        // The damaged files are bad (wrong bytes), missing, short (3 of 4 bytes) and odd (chunk
        // offset 1). The empty file with no chunks passes. Each damaged file needs its 4 manifest
        // bytes, so the repair size is 16.
        var (valid, damaged, repairSize) = await InstallIntegrity.VerifyAsync(folder, manifest, (_, message) => messages.Add(message));
        Assert.Equal((false, 4, 16L), (valid, damaged, repairSize));
        Assert.Equal("4 files need repair", messages[^1]);
        // Files on disk that the manifest does not list do not count against it.
        Assert.True((await InstallIntegrity.VerifyAsync(folder, Manifest(Entry("ok", "okay"))))!.Valid);
    }
}
