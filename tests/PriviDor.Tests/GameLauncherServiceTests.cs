using PriviDor.Services;

namespace PriviDor.Tests;

/// <summary>
/// Shares the client folder with the config tests, so it joins their collection to avoid running
/// alongside them.
/// </summary>
[Collection(nameof(ClientFolder))]
public class GameLauncherServiceTests
{
    [Fact]
    public void LaunchGameRewritesServerAddressAndStartsClient()
    {
        var config = ClientFolder.Reset("[Connection]", "ServerIP=10.0.0.1", "ServerPort=1", "[Window]", "Width=800");
        Directory.CreateDirectory(Path.Combine(ClientFolder.Path, "Data", "Player"));
        Directory.CreateDirectory(Path.Combine(ClientFolder.Path, "Data", "Item"));
        string exe = Path.Combine(ClientFolder.Path, "Main.exe");
        // The fake client is a shell script that captures the ServerIP line it finds when it
        // starts.
        File.WriteAllText(exe, "#!/bin/sh\ngrep ServerIP config.ini > started.txt\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using var process = new GameLauncherService(config).LaunchGame("127.0.0.2", 44405, out var error);

        Assert.Null(error);
        Assert.NotNull(process);
        Assert.True(process.WaitForExit(10_000));
        // Only ServerIP and ServerPort change. Every other line keeps its place.
        Assert.Equal(new[] { "[Connection]", "ServerIP=127.0.0.2", "ServerPort=44405", "[Window]", "Width=800" },
            File.ReadAllLines(Path.Combine(ClientFolder.Path, "config.ini")));
        // The captured line proves config.ini was rewritten before the client started.
        Assert.Equal("ServerIP=127.0.0.2", File.ReadAllText(Path.Combine(ClientFolder.Path, "started.txt")).Trim());
    }

    [Fact]
    public void LaunchGameRunsInTheFolderWhoseDataFolderIsComplete()
    {
        var config = ClientFolder.Reset("ServerIP=10.0.0.1");
        // This Data folder lacks Player and Item, while the one in BaseDirectory has both. The
        // launcher must pick BaseDirectory as the working folder.
        Directory.CreateDirectory(Path.Combine(ClientFolder.Path, "Data"));
        string baseData = Path.Combine(config.BaseDirectory, "Data");
        Directory.CreateDirectory(Path.Combine(baseData, "Player"));
        Directory.CreateDirectory(Path.Combine(baseData, "Item"));
        string exe = Path.Combine(ClientFolder.Path, "Main.exe");
        File.WriteAllText(exe, "#!/bin/sh\npwd > \"$0.cwd\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        try
        {
            using var process = new GameLauncherService(config).LaunchGame("127.0.0.2", 44405, out var error);

            Assert.Null(error);
            Assert.True(process!.WaitForExit(10_000));
            // pwd prints no trailing slash, so the expected path drops one.
            Assert.Equal(Path.GetFullPath(config.BaseDirectory).TrimEnd('/'), File.ReadAllText(exe + ".cwd").Trim());
        }
        finally
        {
            // This folder lies outside the reset client folder, so it is removed here. Otherwise
            // later tests would find a complete Data folder there.
            Directory.Delete(baseData, recursive: true);
        }
    }

    [Fact]
    public void LaunchGameWithoutDataFolderNamesWhatIsMissing()
    {
        var config = ClientFolder.Reset("ServerIP=10.0.0.1");
        File.WriteAllText(Path.Combine(ClientFolder.Path, "Main.exe"), "");

        var process = new GameLauncherService(config).LaunchGame("127.0.0.2", 44405, out var error);

        Assert.Null(process);
        Assert.Contains("Carpeta Data/", error);
        // A refused launch leaves config.ini untouched.
        Assert.Equal("ServerIP=10.0.0.1", File.ReadAllText(config.ConfigIniPath).Trim());
    }
}
