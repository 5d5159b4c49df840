using System.Text;
using IxbeDor.Patching;

namespace IxbeDor.Tests;

public class PatchEngineTests : TempRootTest
{
    [Fact]
    public async Task UpdateInstallsChangedFilesAndSavesState()
    {
        await using var server = await PatchServer.StartAsync();
        Write("system/old.txt", "old");
        Write("data/same.txt", "same");
        server.Publish(7, ("system/old.txt", "changed"), ("data/new.txt", "new"), ("data/same.txt", "same"));
        var engine = server.Engine(Root);

        var (manifest, changes) = await engine.CheckAsync(repair: false);
        // data/same.txt already matches, so it is left out. The rest keep manifest order.
        Assert.Equal(["system/old.txt", "data/new.txt"], changes.Select(x => x.Path));
        await engine.ApplyAsync(manifest, changes);

        Assert.Equal("changed", File.ReadAllText(PathOf("system/old.txt")));
        Assert.Equal("new", File.ReadAllText(PathOf("data/new.txt")));
        // The test server publishes sequence 7 as version 2.5.7.
        Assert.Equal(new PatchState(7, "2.5.7"), PatchStateStore.Load(Root));
        Assert.Empty((await engine.CheckAsync(repair: false)).Item2);
    }

    [Fact]
    public async Task VerifyFilesFindsDamagedFileOnlyWithRepair()
    {
        await using var server = await PatchServer.StartAsync();
        server.Publish(3, ("data/a.txt", "good"));
        var engine = server.Engine(Root);
        var (manifest, changes) = await engine.CheckAsync(repair: false);
        await engine.ApplyAsync(manifest, changes);
        // "bad!" has the same length as "good", so only hashing can tell them apart.
        Write("data/a.txt", "bad!");

        // Without repair only metadata is compared, and the length still matches.
        Assert.Empty((await engine.CheckAsync(repair: false)).Item2);
        Assert.Equal("data/a.txt", Assert.Single((await engine.CheckAsync(repair: true)).Item2).Path);
        // A second launcher that holds the update lock stops the check.
        using (GameProcessGuard.AcquireUpdateLock(Root))
            await Assert.ThrowsAsync<IOException>(() => engine.CheckAsync(repair: true));
    }

    [Fact]
    public async Task BlobThatDoesNotMatchLeavesGameFolderAsItWas()
    {
        await using var server = await PatchServer.StartAsync();
        Write("data/a.txt", "old");
        server.Publish(2, ("data/a.txt", "new"), ("data/b.txt", "bee"));
        var engine = server.Engine(Root);
        var (manifest, changes) = await engine.CheckAsync(repair: false);
        // The second blob gets content that does not match its hash, so the failure comes after
        // the first file may already be staged.
        server.Files[manifest.Files[1].Blob!] = Encoding.UTF8.GetBytes("BEE");

        await Assert.ThrowsAsync<InvalidDataException>(() => engine.ApplyAsync(manifest, changes));

        Assert.Equal("old", File.ReadAllText(PathOf("data/a.txt")));
        Assert.False(File.Exists(PathOf("data/b.txt")));
        // The staging folder may remain, but nothing may be left in it.
        Assert.Empty(Directory.GetFileSystemEntries(PathOf(".patch")));
    }

    [Fact]
    public async Task NextCheckRollsBackAnInterruptedInstall()
    {
        await using var server = await PatchServer.StartAsync();
        server.Publish(1, ("data/a.txt", "old"));
        Write("data/a.txt", "old");
        Write("stage/a.txt", "new");
        Write("stage/b.txt", "added");
        Write("stage/a2.txt", "newer");
        // An install that stopped after three files, one path twice, before its commit.
        var journal = await PatchJournal.CreateAsync(Root, CancellationToken.None);
        await journal.InstallAsync("data/a.txt", PathOf("stage/a.txt"), CancellationToken.None);
        await journal.InstallAsync("data/b.txt", PathOf("stage/b.txt"), CancellationToken.None);
        // The same path again: rollback must restore the first backup ("old"), not "new".
        await journal.InstallAsync("data/a.txt", PathOf("stage/a2.txt"), CancellationToken.None);

        var (_, changes) = await server.Engine(Root).CheckAsync(repair: false);

        Assert.Equal("old", File.ReadAllText(PathOf("data/a.txt")));
        Assert.False(File.Exists(PathOf("data/b.txt")));
        // After rollback the journal folder is removed completely.
        Assert.False(Directory.Exists(PathOf(".patch")));
        // The restored file matches the manifest, so there is nothing to install.
        Assert.Empty(changes);
    }

    [Fact]
    public async Task NewsAndStatusAreFetchedWithinTheirLimit()
    {
        await using var server = await PatchServer.StartAsync();
        server.Files[PatchConstants.NewsName] = Encoding.UTF8.GetBytes("""[{"title":"T","body":"B"}]""");
        server.Files[PatchConstants.StatusName] = Encoding.UTF8.GetBytes("""{"state":"maintenance","message":"M"}""");
        using var http = new SecureHttpClient(server.BaseAddress);

        var news = NativeMetadata.ParseNews(await http.GetBytesAsync(PatchConstants.NewsName, PatchConstants.MaxMetadataBytes, default));
        var status = NativeMetadata.ParseStatus(await http.GetBytesAsync(PatchConstants.StatusName, PatchConstants.MaxMetadataBytes, default));

        Assert.Equal("T", Assert.Single(news).Title);
        Assert.Equal("maintenance", status.State);
        // A 10-byte limit is smaller than the news body, so reading stops with
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => http.GetBytesAsync(PatchConstants.NewsName, 10, default));
        // A missing file surfaces as an HTTP error, not as an empty body.
        await Assert.ThrowsAsync<HttpRequestException>(() => http.GetBytesAsync("missing.json", 10, default));
    }

    [Fact]
    public void PathRulesKeepUpdatesInsideTheGameFolder()
    {
        PathSecurity.ValidateManifestPath("system/data/a.bin");
        // Traversal, absolute paths, empty and dot segments, backslashes, reserved top folders in
        // any case, user config files and a 241-character path are all refused.
        foreach (var path in new[] { "../a", "data/../../a", "/etc/a", "data//a", "data/./a", "data\\a",
                     "Launcher/a", ".patch/a", "logs/a", "data/User.ini", "system/settings.json", new string('a', 241) })
            Assert.Throws<InvalidDataException>(() => PathSecurity.ValidateManifestPath(path));

        Assert.Throws<UnauthorizedAccessException>(() => PathSecurity.ResolveUnderRoot(Root, "../outside", true));
        Write("real/file.txt", "x");
        Directory.CreateSymbolicLink(PathOf("linked"), PathOf("real"));
        File.CreateSymbolicLink(PathOf("leaf.txt"), PathOf("real/file.txt"));
        // A symlinked directory partway along the path is refused even when a leaf symlink is
        // allowed.
        Assert.Throws<UnauthorizedAccessException>(() => PathSecurity.ResolveUnderRoot(Root, "linked/file.txt", true));
        Assert.Throws<UnauthorizedAccessException>(() => PathSecurity.ResolveUnderRoot(Root, "leaf.txt", false));
        // When leaf symlinks are allowed, the link path itself is returned, not its target.
        Assert.Equal(PathOf("leaf.txt"), PathSecurity.ResolveUnderRoot(Root, "leaf.txt", true));
        // Paths that do not exist yet, parent folders included, resolve normally.
        Assert.Equal(PathOf("new/dir/a.txt"), PathSecurity.ResolveUnderRoot(Root, "new/dir/a.txt", false));
    }
}
