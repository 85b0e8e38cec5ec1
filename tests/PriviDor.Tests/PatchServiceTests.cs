using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PriviDor.Models;
using PriviDor.Services;

namespace PriviDor.Tests;

/// <summary>
/// Each instance gets its own temp root and loopback portal, so these tests share nothing and need
/// no collection.
/// </summary>
public sealed class PatchServiceTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("prividor-").FullName;
    private readonly LoopbackServer _portal = new();
    private readonly PatchService _service = new();

    public void Dispose()
    {
        _portal.Dispose();
        Directory.Delete(_root, recursive: true);
    }

    private string Write(string relative, string content)
    {
        string path = Path.Combine(_root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>Publishes a source folder as the portal would and serves its files.</summary>
    private async Task<PatchManifest> PublishAsync(params (string Path, string Content)[] files)
    {
        foreach (var (path, content) in files)
        {
            Write("source/" + path, content);
            // Each file is served under /files/ plus its relative path, the same base URL given to
            // manifest generation below.
            _portal.Map("/files/" + path, content);
        }
        // Hashes in the manifest come from the source copies written above.
        var manifest = await PatchService.GenerateManifestFromDirectoryAsync(Path.Combine(_root, "source"), _portal.Url + "/files/");
        _portal.Map("/manifest", JsonSerializer.Serialize(manifest));
        return manifest;
    }

    [Fact]
    public async Task VerifyAndPatchReplacesCorruptedAndMissingFiles()
    {
        // Main.exe already matches, item.bmd is stale and player.bmd is missing, so exactly two
        // files should be fetched.
        await PublishAsync(("Main.exe", "bien"), ("Data/Item/item.bmd", "objetos v2"), ("Data/Player/player.bmd", "personaje"));
        Write("client/Main.exe", "bien");
        Write("client/Data/Item/item.bmd", "objetos v1");
        string client = Path.Combine(_root, "client");

        var manifest = await _service.FetchManifestAsync(_portal.Url + "/manifest");
        Assert.NotNull(manifest);
        var progress = new ProgressLog();
        var result = await _service.VerifyAndPatchAsync(client, manifest, progress);

        Assert.Equal(new PatchResult(PatchStatus.Updated, 2), result);
        Assert.Equal("objetos v2", File.ReadAllText(Path.Combine(client, "Data/Item/item.bmd")));
        Assert.Equal("personaje", File.ReadAllText(Path.Combine(client, "Data/Player/player.bmd")));
        Assert.Equal(100, progress.Reports[^1].Percentage);
        // A second pass over the patched folder must find every hash matching and download
        // nothing.
        Assert.Equal(PatchStatus.UpToDate, (await _service.VerifyAndPatchAsync(client, manifest, progress)).Status);
    }

    [Fact]
    public async Task ServedFileWithWrongHashFailsAndLeavesNoFile()
    {
        await PublishAsync(("Data/Item/item.bmd", "objetos"));
        // Remapped after publishing, so the served bytes no longer match the manifest hash.
        _portal.Map("/files/Data/Item/item.bmd", "alterado");
        var manifest = await _service.FetchManifestAsync(_portal.Url + "/manifest");

        var result = await _service.VerifyAndPatchAsync(Path.Combine(_root, "client"), manifest!, new ProgressLog());

        Assert.Equal(PatchStatus.Failed, result.Status);
        Assert.Contains("integridad", result.Error);
        // The folder exists after the attempt, but neither the bad file nor any partial copy may
        // remain in it.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "client/Data/Item")));
    }

    [Fact]
    public async Task ManifestPathOutsideClientFolderIsRefused()
    {
        // The hash is never reached. The path leaves the client folder and must throw before
        // anything is written.
        var manifest = new PatchManifest { BaseUrl = _portal.Url, Files = { new PatchFileEntry { Path = "../fuera.txt", Hash = "00" } } };

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _service.VerifyAndPatchAsync(Path.Combine(_root, "client"), manifest, new ProgressLog()));
        Assert.False(File.Exists(Path.Combine(_root, "fuera.txt")));
    }

    [Fact]
    public async Task FetchManifestGivesNullOnMissingOrBadManifest()
    {
        _portal.Map("/roto", "{ no es json");

        // A missing manifest (HTTP 404) and unparsable JSON both give null rather than an
        // exception.
        Assert.Null(await _service.FetchManifestAsync(_portal.Url + "/no-existe"));
        Assert.Null(await _service.FetchManifestAsync(_portal.Url + "/roto"));
    }

    [Fact]
    public async Task CancelledDownloadEndsInOperationCanceled()
    {
        var manifest = await PublishAsync(("Data/Item/item.bmd", "objetos"));
        // The 10 s server delay outlasts the 300 ms token, so the download is cancelled midway.
        _portal.Delay = TimeSpan.FromSeconds(10);
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            _service.VerifyAndPatchAsync(Path.Combine(_root, "client"), manifest, new ProgressLog(), cts.Token));
        Assert.False(File.Exists(Path.Combine(_root, "client/Data/Item/item.bmd")));
    }

    [Fact]
    public async Task ClientZipIsInstalledKeepingConfigAndRenamingMainExe()
    {
        using (var zip = new MemoryStream())
        {
            using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
            {
                // The last entry climbs out of the install folder and must not be written outside
                // it.
                foreach (var name in new[] { "client/config.ini", "client/Main.exe", "client/Data/Item/item.bmd", "../fuera.txt" })
                {
                    using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                    writer.Write("del paquete " + name);
                }
            }
            _portal.Map("/api/descarga/zip", zip.ToArray());
        }
        string baseDir = Path.Combine(_root, "base");
        // The player's existing config.ini must survive the package's copy.
        Write("base/client/config.ini", "del jugador");
        var progress = new ProgressLog();

        Assert.True(await _service.DownloadAndExtractClientAsync(_portal.Url + "/api/descarga/zip", baseDir, progress));

        Assert.Equal("del jugador", File.ReadAllText(Path.Combine(baseDir, "client/config.ini")));
        // The packaged Main.exe is stored under the other executable name, and no Main.exe is
        // left.
        Assert.Equal("del paquete client/Main.exe", File.ReadAllText(Path.Combine(baseDir, "client/SoldeviaGame.exe")));
        Assert.False(File.Exists(Path.Combine(baseDir, "client/Main.exe")));
        Assert.True(File.Exists(Path.Combine(baseDir, "client/Data/Item/item.bmd")));
        Assert.False(File.Exists(Path.Combine(_root, "fuera.txt")));
        Assert.Equal(100, progress.Reports[^1].Percentage);
    }

    // Self-update download: the launcher's bytes go through DownloadVerifiedAsync with a progress.

    [Fact]
    public async Task VerifiedDownloadPlacesFileAndReportsProgress()
    {
        var content = Encoding.UTF8.GetBytes("launcher nuevo");
        _portal.Map("/launcher.exe", content);
        // Hash is the lowercase hex SHA-256 of the exact bytes served, and Size is their length.
        var entry = new PatchFileEntry { Path = "launcher.exe", Size = content.Length, Hash = Convert.ToHexStringLower(SHA256.HashData(content)) };
        string target = Path.Combine(_root, "app/PriviDor.exe.update");
        var progress = new ProgressLog();

        await PatchService.DownloadVerifiedAsync(_portal.Url + "/launcher.exe", target, entry, default, progress);

        Assert.Equal(content, File.ReadAllBytes(target));
        // After success no target.tmp may remain beside the target.
        Assert.False(File.Exists(target + ".tmp"));
        Assert.Equal(100, progress.Reports[^1].DownloadPercentage);
    }

    [Fact]
    public async Task VerifiedDownloadWithWrongHashThrowsAndLeavesNoTempFile()
    {
        _portal.Map("/launcher.exe", "launcher alterado");
        // A hash of the right hex length that the served bytes do not produce.
        var entry = new PatchFileEntry { Path = "launcher.exe", Hash = new string('0', 64) };
        string target = Path.Combine(_root, "app/PriviDor.exe.update");

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            PatchService.DownloadVerifiedAsync(_portal.Url + "/launcher.exe", target, entry, default, new ProgressLog()));
        // On a hash mismatch neither the target nor a temp file may stay in the folder.
        Assert.Empty(Directory.EnumerateFiles(Path.Combine(_root, "app")));
    }
}
