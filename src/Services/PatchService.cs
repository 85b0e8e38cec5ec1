using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using PriviDor.Models;

namespace PriviDor.Services;

public class PatchService
{
    private const int MaxDownloadAttempts = 3;
    private const int MaxParallelDownloads = 4;

    private static readonly string[] PreservedOnReinstall = { "client/config.ini", "launcher_config.json" };
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>
    /// Obtiene el manifest remoto con cache-busting temporal y un timeout acotado.
    /// </summary>
    public async Task<PatchManifest?> FetchManifestAsync(string manifestUrl, TimeSpan? timeout = null)
    {
        try
        {
            // The current Unix time makes each request URL unique, so caches do not return an
            // older manifest.
            string urlWithCacheBust = manifestUrl.Contains('?') 
                ? $"{manifestUrl}&_t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}" 
                : $"{manifestUrl}?_t={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";

            // The timeout covers both the response headers and reading the body. Any failure,
            // including bad JSON, returns null instead of throwing.
            using var cts = new CancellationTokenSource(timeout ?? TimeSpan.FromSeconds(30));
            using var response = await HttpClient.GetAsync(urlWithCacheBust, cts.Token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            
            var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            return JsonSerializer.Deserialize<PatchManifest>(json);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[PatchService] No se pudo obtener el manifest: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Indica si el cliente del juego está en ejecución desde la carpeta indicada. Los juegos
    /// actuales se llaman Main.exe; se siguen contemplando los nombres previos.
    /// </summary>
    public static bool IsGameRunning(string clientDir)
    {
        string root = Path.GetFullPath(clientDir);
        foreach (var name in new[] { "Main", "Soldevia", "SoldeviaGame", "main" })
        {
            var processes = System.Diagnostics.Process.GetProcessesByName(name);
            foreach (var p in processes)
            {
                try
                {
                    // Reading MainModule can throw for processes of other users or elevated
                    // processes; those are skipped and do not count as the game.
                    string? exePath = p.MainModule?.FileName;
                    if (exePath != null && Path.GetFullPath(exePath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    {
                        // The ones after the match are not reached by the loop, so all are disposed here.
                        foreach (var other in processes) other.Dispose();
                        return true;
                    }
                }
                catch (Exception) { }
                finally
                {
                    // Every Process object from GetProcessesByName is disposed, including those
                    // that are only checked and rejected.
                    p.Dispose();
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Verifica uno por uno los archivos requeridos por el cliente de Main.exe,
    /// comparando su tamaño y su hash SHA-256. Los que falten o tengan contenido distinto se
    /// descargan en paralelo directamente desde el servidor y se escriben de inmediato en la
    /// carpeta del cliente.
    /// Reporta el avance total (matching + downloading) para que la barra de progreso nunca
    /// retroceda entre fases.
    /// </summary>
    public async Task<PatchResult> VerifyAndPatchAsync(string clientDir, PatchManifest manifest, IProgress<PatchProgress> progress, CancellationToken ct = default)
    {
        var filesToDownload = new List<PatchFileEntry>();
        int total = manifest.Files.Count;
        int matchedCount = 0;

        // Fase 1: Verificación secuencial por hash SHA-256
        for (int i = 0; i < total; i++)
        {
            ct.ThrowIfCancellationRequested();
            var entry = manifest.Files[i];
            string destPath = ResolveSafeClientPath(clientDir, entry.Path);
            
            bool isMainExe = string.Equals(entry.Path, "Main.exe", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(entry.Path, "Soldevia.exe", StringComparison.OrdinalIgnoreCase) ||
                             string.Equals(entry.Path, "SoldeviaGame.exe", StringComparison.OrdinalIgnoreCase);

            // Uses i rather than i + 1, so the bar reads 0% for the first file and never reaches
            // 100% during verification; the final reports set 100.
            double matchPercent = Math.Round(i / (double)total * 100, 1);

            progress.Report(new PatchProgress
            {
                CurrentFile = entry.Path,
                ProcessedFiles = i + 1,
                TotalFiles = total,
                DownloadPercentage = 0,
                MatchPercentage = matchPercent,
                Percentage = matchPercent,
                StatusText = $"Verificando integridad del cliente ({i + 1}/{total})..."
            });

            bool isMatch = false;
            if (File.Exists(destPath))
            {
                var existingFileInfo = new FileInfo(destPath);
                // A size mismatch queues the file without hashing it; a manifest size of 0 or less
                // skips this check and relies on the hash alone.
                if (entry.Size > 0 && existingFileInfo.Length != entry.Size)
                {
                    filesToDownload.Add(entry);
                    continue;
                }

                string actualHash = await ComputeSha256Async(destPath, ct);
                if (string.Equals(actualHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    isMatch = true;
                }
            }
            else if (isMainExe)
            {
                // Si no existe Main.exe pero existe una versión antigua (Soldevia.exe, SoldeviaGame.exe), la hasheamos
                string[] alternatives = { "SoldeviaGame.exe", "Soldevia.exe", "Main.exe" };
                foreach (var alt in alternatives)
                {
                    string altPath = Path.Combine(clientDir, alt);
                    if (File.Exists(altPath))
                    {
                        var altFileInfo = new FileInfo(altPath);
                        if (entry.Size <= 0 || altFileInfo.Length == entry.Size)
                        {
                            string altHash = await ComputeSha256Async(altPath, ct);
                            if (string.Equals(altHash, entry.Hash, StringComparison.OrdinalIgnoreCase))
                            {
                                isMatch = true;
                                break;
                            }
                        }
                    }
                }
            }

            if (isMatch)
            {
                matchedCount++;
            }
            else
            {
                filesToDownload.Add(entry);
            }
        }

        if (filesToDownload.Count == 0)
        {
            progress.Report(new PatchProgress { ProcessedFiles = total, TotalFiles = total, DownloadPercentage = 100, MatchPercentage = 100, Percentage = 100, StatusText = "Todos los archivos del cliente están al día." });
            return new PatchResult(PatchStatus.UpToDate, 0);
        }

        // The running check comes only after verification, so an up-to-date client is reported as
        // such even while the game is open.
        if (IsGameRunning(clientDir))
        {
            return new PatchResult(PatchStatus.GameRunning, 0, "Cerrá el juego para poder actualizar los archivos del cliente.");
        }

        int downloadTotal = filesToDownload.Count;
        // Every file not queued for download matched, so total progress starts here and grows by
        // one file per completed download. Example: 100 files, 20 to download, 5 done gives (80 +
        // 5) / 100 = 85%.
        int initialMatched = total - downloadTotal;
        string baseUrl = !string.IsNullOrWhiteSpace(manifest.BaseUrl) ? manifest.BaseUrl.TrimEnd('/') : "";

        // Fase 2: Descarga directa paralela a la carpeta física (sobreescribe si existe corrupto)
        int completed = 0;
        progress.Report(new PatchProgress
        {
            ProcessedFiles = 0,
            TotalFiles = downloadTotal,
            DownloadPercentage = 0,
            MatchPercentage = Math.Round(initialMatched / (double)total * 100, 1),
            Percentage = Math.Round(initialMatched / (double)total * 100, 1),
            StatusText = $"Descargando actualizaciones oficiales (0/{downloadTotal})..."
        });

        try
        {
            // At most four files download at once; the first failing file ends the loop and the
            // method returns Failed with the count completed so far, while cancellation is
            // rethrown to the caller.
            await Parallel.ForEachAsync(filesToDownload, new ParallelOptions
            {
                MaxDegreeOfParallelism = MaxParallelDownloads,
                CancellationToken = ct
            }, async (entry, token) =>
            {
                string destPath = ResolveSafeClientPath(clientDir, entry.Path);
                string url = baseUrl + "/" + entry.Path.TrimStart('/');
                await DownloadVerifiedAsync(url, destPath, entry, token).ConfigureAwait(false);
                
                // Downloads finish on several threads, so the counter is incremented atomically;
                // reports may still reach the progress handler out of order.
                int done = Interlocked.Increment(ref completed);
                double dlProgress = Math.Round(done / (double)downloadTotal * 100, 1);
                double totalProgress = Math.Round((initialMatched + done) / (double)total * 100, 1);

                progress.Report(new PatchProgress
                {
                    CurrentFile = entry.Path,
                    ProcessedFiles = done,
                    TotalFiles = downloadTotal,
                    DownloadPercentage = dlProgress,
                    MatchPercentage = totalProgress,
                    Percentage = totalProgress,
                    StatusText = $"Descargando actualizaciones oficiales ({done}/{downloadTotal})..."
                });
            }).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            return new PatchResult(PatchStatus.Failed, completed, ex.Message);
        }

        progress.Report(new PatchProgress
        {
            ProcessedFiles = downloadTotal,
            TotalFiles = downloadTotal,
            DownloadPercentage = 100,
            MatchPercentage = 100,
            Percentage = 100,
            StatusText = $"Actualización completada ({downloadTotal} archivo(s) actualizados)."
        });

        return new PatchResult(PatchStatus.Updated, downloadTotal);
    }

    /// <summary>
    /// Descarga un archivo verificando su hash al terminar. Escribe primero a un archivo
    /// temporal y lo mueve a su destino final en cuanto el hash coincide, de modo que un
    /// error de red a mitad de descarga nunca deja un archivo corrupto en el cliente.
    /// </summary>
    public static async Task DownloadVerifiedAsync(string url, string targetPath, PatchFileEntry expected, CancellationToken ct = default, IProgress<PatchProgress>? progress = null)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // The temp file sits beside the target so the final move is a rename in the same folder;
        // two downloads to the same target would share this name.
        string tempFile = targetPath + ".tmp";

        // Evita servir un artefacto viejo si el CDN o el proxy del usuario conserva la URL estable
        // (raw.githubusercontent.com especialmente). El hash del manifiesto cambia con cada update.
        if (!url.Contains("v=") && !string.IsNullOrWhiteSpace(expected.Hash))
        {
            url += url.Contains('?') ? $"&v={expected.Hash}" : $"?v={expected.Hash}";
        }

        int attempt = 1;
        while (true)
        {
            try
            {
                // ResponseHeadersRead streams the body to disk instead of buffering the whole file
                // in memory first.
                using (var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using (var fs = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        if (progress != null)
                        {
                            // Falls back to the manifest size when the server sends no
                            // Content-Length; with neither, the bar stays at 50% for the whole
                            // download.
                            long? totalBytes = response.Content.Headers.ContentLength ?? (expected.Size > 0 ? expected.Size : null);
                            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                            byte[] buffer = new byte[81920];
                            long totalRead = 0;
                            int read;
                            while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                            {
                                await fs.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                                totalRead += read;

                                double dl = totalBytes.HasValue && totalBytes.Value > 0 ? Math.Round(totalRead / (double)totalBytes.Value * 100, 1) : 50.0;
                                long mbRead = totalRead / 1024 / 1024;
                                long mbTotal = totalBytes.GetValueOrDefault() / 1024 / 1024;
                                
                                progress.Report(new PatchProgress
                                {
                                    DownloadPercentage = dl,
                                    MatchPercentage = 100,
                                    Percentage = dl,
                                    StatusText = totalBytes.HasValue ? $"Descargando launcher ({mbRead} MB / {mbTotal} MB)..." : "Descargando actualización del launcher..."
                                });
                            }
                        }
                        else
                        {
                            await response.Content.CopyToAsync(fs, ct).ConfigureAwait(false);
                        }
                    }
                }

                string actualHash = await ComputeSha256Async(tempFile, ct).ConfigureAwait(false);
                if (!string.Equals(actualHash, expected.Hash, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidOperationException($"Error de integridad en {expected.Path}: hash esperado {expected.Hash}, recibido {actualHash}.");
                }

                try
                {
                    // The move happens only after the hash matched, so the client folder never
                    // holds a partial or wrong file from this download; a failed attempt leaves
                    // only the .tmp, which is deleted.
                    File.Move(tempFile, targetPath, overwrite: true);
                    break; // Éxito!
                }
                catch (Exception ex) when ((ex is UnauthorizedAccessException || ex is IOException) && (Path.GetFileName(targetPath).Equals("Main.exe", StringComparison.OrdinalIgnoreCase) || Path.GetFileName(targetPath).Equals("Soldevia.exe", StringComparison.OrdinalIgnoreCase)))
                {
                    // Si Main.exe o Soldevia.exe están abiertos/bloqueados por el SO, descargamos a SoldeviaGame.exe como respaldo seguro (zero-downtime recovery)
                    string backupPath = Path.Combine(Path.GetDirectoryName(targetPath)!, "SoldeviaGame.exe");
                    try
                    {
                        // When Main.exe or Soldevia.exe cannot be replaced because it is locked,
                        // the verified bytes go to SoldeviaGame.exe in the same folder, and the
                        // download counts as done.
                        File.Move(tempFile, backupPath, overwrite: true);
                        break; // Éxito con backup
                    }
                    catch (Exception bex)
                    {
                        throw new InvalidOperationException($"No se pudo guardar {targetPath} ni su respaldo {backupPath}: {bex.Message}");
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException && attempt < MaxDownloadAttempts)
            {
                // Retry automático interno (Network Resilience)
                if (File.Exists(tempFile)) File.Delete(tempFile);
                // Waits 1 s after the first failure and 2 s after the second; with three attempts,
                // the third failure falls to the catch below, which deletes the .tmp and rethrows.
                await Task.Delay(TimeSpan.FromSeconds(attempt), ct).ConfigureAwait(false);
            }
            catch
            {
                if (File.Exists(tempFile)) File.Delete(tempFile);
                throw;
            }
            attempt++;
        }
    }

    internal static string ResolveSafeClientPath(string clientDir, string relativePath)
    {
        // Leading separators are trimmed because Path.Combine drops clientDir entirely when the
        // second part is rooted, so "/bin/x" must resolve under the client folder.
        string normalized = relativePath.Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
        string combined = Path.GetFullPath(Path.Combine(clientDir, normalized));
        string root = Path.GetFullPath(clientDir);
        // Appending the separator before the prefix test keeps a sibling folder whose name only
        // starts with the client folder name from passing as inside it; the root itself is
        // accepted by the second test.
        if (!combined.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            && !combined.Equals(root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Ruta de actualización no permitida: " + relativePath);
        }
        return combined;
    }

    public static async Task<string> ComputeSha256Async(string filePath, CancellationToken ct = default)
    {
        using var sha256 = SHA256.Create();
        // Shares read access so files that other processes have open for reading can still be
        // hashed.
        await using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        var hash = await sha256.ComputeHashAsync(stream, ct);
        return Convert.ToHexStringLower(hash);
    }

    public static async Task<PatchManifest> GenerateManifestFromDirectoryAsync(string clientDir, string baseUrl, string[]? excludeExtensions = null)
    {
        // The version string is the UTC time to the minute, so two manifests generated in the same
        // minute share a version.
        var manifest = new PatchManifest { Version = DateTime.UtcNow.ToString("yyyyMMdd.HHmm"), BaseUrl = baseUrl, Files = new List<PatchFileEntry>() };
        excludeExtensions ??= new[] { ".tmp", ".bak", ".log", ".pdb" };

        var files = Directory.GetFiles(clientDir, "*.*", SearchOption.AllDirectories);
        foreach (var file in files)
        {
            var ext = Path.GetExtension(file).ToLowerInvariant();
            if (excludeExtensions.Contains(ext)) continue;

            // Paths are stored with forward slashes, which download URLs and ResolveSafeClientPath
            // both expect.
            var relPath = Path.GetRelativePath(clientDir, file).Replace('\\', '/');
            var fi = new FileInfo(file);
            var hash = await ComputeSha256Async(file);
            manifest.Files.Add(new PatchFileEntry { Path = relPath, Size = fi.Length, Hash = hash });
        }
        return manifest;
    }

    /// <summary>
    /// Bajada e instalación completa del cliente (paquete zip). Usado cuando el jugador
    /// abre el launcher en una máquina donde el cliente oficial aún no está instalado.
    /// </summary>
    public async Task<bool> DownloadAndExtractClientAsync(string downloadUrl, string clientDir, IProgress<PatchProgress> progress, CancellationToken ct = default)
    {
        progress.Report(new PatchProgress { DownloadPercentage = 0, MatchPercentage = 0, Percentage = 0, StatusText = "Iniciando descarga del paquete base del cliente..." });

        string tempZip = Path.Combine(Path.GetTempPath(), $"soldevia-client-{Guid.NewGuid():N}.zip");

        try
        {
            using var response = await HttpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var totalBytes = response.Content.Headers.ContentLength;

            await using var contentStream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using (var fileStream = new FileStream(tempZip, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                byte[] buffer = new byte[81920];
                long totalRead = 0;
                int read;
                while ((read = await contentStream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
                    totalRead += read;

                    // 85% para la descarga, 15% para la extracción
                    double dlPercent = totalBytes.HasValue && totalBytes.Value > 0 ? Math.Round(totalRead / (double)totalBytes.Value * 85.0, 1) : 0;
                    double overallPercent = totalBytes.HasValue && totalBytes.Value > 0 ? Math.Round(totalRead / (double)totalBytes.Value * 100.0, 1) : 0;
                    
                    long downloadedMb = totalRead / 1024 / 1024;
                    long totalMb = totalBytes.GetValueOrDefault() / 1024 / 1024;

                    progress.Report(new PatchProgress
                    {
                        BytesDownloaded = totalRead,
                        TotalBytes = totalBytes.GetValueOrDefault(),
                        DownloadPercentage = overallPercent,
                        MatchPercentage = 0,
                        Percentage = dlPercent,
                        StatusText = totalBytes.HasValue 
                            ? $"Descargando cliente oficial: {downloadedMb} MB / {totalMb} MB ({overallPercent:F0}%)" 
                            : $"Descargando cliente oficial: {downloadedMb} MB..."
                    });
                }
            }

            // Extracción
            progress.Report(new PatchProgress { DownloadPercentage = 100, MatchPercentage = 0, Percentage = 85.0, StatusText = "Extrayendo e instalando archivos del cliente..." });
            
            Directory.CreateDirectory(clientDir);

            using var archive = System.IO.Compression.ZipFile.OpenRead(tempZip);
            int totalEntries = archive.Entries.Count;
            int extractedEntries = 0;

            string currentLauncherExe = Environment.ProcessPath ?? "";

            // Blindaje anti Zip-Slip (path traversal): las entradas se resuelven contra la raíz
            // del cliente antes de extraer.
            string rootFull = Path.GetFullPath(clientDir);
            // The root ends with a separator so a prefix test cannot accept a sibling folder such
            // as "client2" for "client".
            if (!rootFull.EndsWith(Path.DirectorySeparatorChar)) rootFull += Path.DirectorySeparatorChar;

            foreach (var entry in archive.Entries)
            {
                extractedEntries++;
                ct.ThrowIfCancellationRequested();

                // Ignoramos BAT heredados y nunca tocamos el propio ejecutable del launcher.
                if (string.Equals(entry.Name, "JUGAR.bat", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(entry.Name, "JUGAR_DIRECTO.bat", StringComparison.OrdinalIgnoreCase) ||
                    // manifest.json es un artefacto de la herramienta de publicación, no del cliente.
                    string.Equals(entry.Name, "manifest.json", StringComparison.OrdinalIgnoreCase) ||
                    // El launcher se distribuye solo (actualiza sus bytes y se reemplaza).
                    string.Equals(entry.Name, "LAUNCHER.exe", StringComparison.OrdinalIgnoreCase)) 
                    continue;

                string destinationPath = Path.GetFullPath(Path.Combine(clientDir, entry.FullName.Replace('/', Path.DirectorySeparatorChar)));

                // Entrada de directorio: se valida SIEMPRE (un dir fuera de la raíz es señal de ataque).
                if (string.IsNullOrEmpty(entry.Name) && entry.FullName.EndsWith('/'))
                {
                    if (destinationPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase) ||
                        string.Equals(destinationPath, rootFull.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
                    {
                        Directory.CreateDirectory(destinationPath);
                    }
                    continue;
                }

                // Zip-Slip: una entrada cuya ruta resuelta queda fuera de la raíz se rechaza.
                if (!destinationPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
                    continue;

                string? destinationDir = Path.GetDirectoryName(destinationPath);
                if (!string.IsNullOrEmpty(destinationDir))
                    Directory.CreateDirectory(destinationDir);

                // The game executable from the package is written only as SoldeviaGame.exe and
                // only when that file does not exist yet; any existing Main.exe or Soldevia.exe is
                // left as it is.
                if (string.Equals(entry.Name, "Main.exe", StringComparison.OrdinalIgnoreCase) || string.Equals(entry.Name, "Soldevia.exe", StringComparison.OrdinalIgnoreCase))
                {
                    string backupPath = Path.GetFullPath(Path.Combine(destinationDir ?? clientDir, "SoldeviaGame.exe"));
                    if (!backupPath.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!File.Exists(backupPath))
                    {
                        entry.ExtractToFile(backupPath, true);
                    }
                }
                else if (!File.Exists(destinationPath) || !PreservedOnReinstall.Contains(entry.FullName, StringComparer.OrdinalIgnoreCase))
                {
                    // Salta el propio ejecutable del launcher (ProcessPath) y archivos preservados.
                    // Se extrae siempre (sobreescritura incondicional): una entrada intencional del
                    // paquete no debe saltearse por ser "más vieja igual" que el archivo en disco,
                    // sino por estar bloqueada/en uso (IOException -> best-effort, se ataja abajo).
                    if (string.IsNullOrEmpty(currentLauncherExe) || !string.Equals(destinationPath, Path.GetFullPath(currentLauncherExe), StringComparison.OrdinalIgnoreCase))
                    {
                        try
                        {
                            entry.ExtractToFile(destinationPath, overwrite: true);
                        }
                        catch (IOException ex) when ((ex.HResult & 0xFFFF) is 32 or 33)
                        {
                            // Omitir archivos que están en uso de forma segura (violación de uso
                            // compartido o de bloqueo); cualquier otro error corta la instalación.
                        }

                        // Reports every 40th entry and at the last entry, to limit the number of
                        // UI updates on large archives. Skipped entries advance the counter but do
                        // not report.
                        if (extractedEntries % 40 == 0 || extractedEntries == totalEntries)
                        {
                            double extractPercent = Math.Round(extractedEntries / (double)totalEntries * 100.0, 1);
                            double overallInstallPercent = 85.0 + Math.Round(extractedEntries / (double)totalEntries * 15.0, 1);
                            
                            progress.Report(new PatchProgress
                            {
                                DownloadPercentage = 100,
                                MatchPercentage = extractPercent,
                                Percentage = overallInstallPercent,
                                StatusText = $"Instalando archivos del cliente ({extractedEntries}/{totalEntries})..."
                            });
                        }
                    }
                }
            }

            progress.Report(new PatchProgress { DownloadPercentage = 100, MatchPercentage = 100, Percentage = 100.0, StatusText = "Instalación completada con éxito. ¡Listo para jugar!" });
            return true;
        }
        finally
        {
            // The temp zip is removed on success, failure and cancellation; a delete failure is
            // ignored.
            if (File.Exists(tempZip)) { try { File.Delete(tempZip); } catch { } }
        }
    }
}
