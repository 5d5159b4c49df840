using System.Diagnostics;
using System.Net;
using IxbeDor.Launcher;
using IxbeDor.Patching;

namespace IxbeDor.Tests;

public class LanguageAndPlayTests : TempRootTest
{
    [Fact]
    public void ChangeLanguageChecksThePackAndSavesTheChoice()
    {
        Write("locale/en-US/data/text.txt", "English");
        // The launcher config is written under the test binary's folder, not Root, so the finally
        // block removes it.
        var settings = Path.Combine(AppContext.BaseDirectory, "launcher");
        try
        {
            Assert.True(ClientLocale.TryValidateAvailable(Root, "en-US", out _));
            new LauncherConfig("en-US").SaveAtomically();
            Assert.Equal("en-US", LauncherConfig.Load().Language);

            // ru-RU is a supported culture, but it has no pack here, so the reason names its
            // folder.
            Assert.False(ClientLocale.TryValidateAvailable(Root, "ru-RU", out var reason));
            Assert.Contains("locale/ru-RU", reason);
            Assert.False(ClientLocale.TryValidateAvailable(Root, "de-DE", out _));
            // Saving an unsupported language throws, just as validating it fails.
            Assert.Throws<InvalidDataException>(() => new LauncherConfig("de-DE").SaveAtomically());
        }
        finally
        {
            Directory.Delete(settings, recursive: true);
        }
    }

    [Fact]
    public async Task PlayStepsApplyThePackAndPointTheServerSetAtTheServer()
    {
        Write("locale/en-US/data/text.txt", "English");
        Write("data/text.txt", "Русский");
        // Without system/serverset.txt the patcher throws rather than creating the file.
        await Assert.ThrowsAsync<FileNotFoundException>(() =>
            ServerSetPatcher.PatchFileAtomicallyAsync(Root, IPAddress.Loopback, default));
        // Comma-separated and space-separated lines with a trailing comment must both keep
        // everything except the address.
        Write("system/serverset.txt", "Main,192.0.2.10,1973\r\nTest 198.51.100.7 1974 # v2.5.1\r\n");

        await ClientLocale.ApplyAtomicallyAsync(Root, "en-US", default);
        await ServerSetPatcher.PatchFileAtomicallyAsync(Root, IPAddress.Loopback, default);

        Assert.Equal("English", File.ReadAllText(PathOf("data/text.txt")));
        Assert.Equal("Main,127.0.0.1,1973\r\nTest 127.0.0.1 1974 # v2.5.1\r\n", File.ReadAllText(PathOf("system/serverset.txt")));
        await Assert.ThrowsAsync<InvalidDataException>(() => ClientLocale.ApplyAtomicallyAsync(Root, "ru-RU", default));
    }

    [Fact]
    public void GameRunningFromTheRootBlocksPlayAndUpdates()
    {
        Directory.CreateDirectory(PathOf("system"));
        // A copied sleep binary runs from the root's system folder. The test needs a Unix
        // /bin/sleep.
        File.Copy("/bin/sleep", PathOf("system/Game"));
        using var game = Process.Start(PathOf("system/Game"), "30");
        try
        {
            Assert.Throws<InvalidOperationException>(() => GameProcessGuard.EnsureGameNotRunning(Root));
        }
        finally
        {
            game.Kill();
            game.WaitForExit();
        }
        // Once the process has exited, the same check passes.
        GameProcessGuard.EnsureGameNotRunning(Root);
    }
}
