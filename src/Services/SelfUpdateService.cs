using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using PriviDor.Models;

namespace PriviDor.Services;

/// <summary>
/// Autoactualización del launcher: el manifest lo publica igual que a un archivo del cliente
/// y el mismo motor verifica el hash. Si la copia corriendo está vieja, el launcher se
/// reemplaza a sí mismo y se reinicia. El intercambio de bytes lo hace un script .cmd tras
/// cerrar el proceso: Windows no deja sobrescribir un exe en ejecución, pero no le impide moverlo.
/// </summary>
public class SelfUpdateService
{
    /// <summary>Argumento con el que la copia de la raíz se reinicia tras actualizarse.</summary>
    public const string UpdatedArgument = "--updated";
    public const string PlayArgument = "--play";

    private const string StagedSuffix = ".update";

    /// <summary>
    /// Retries the move up to 40 times about one second apart, because the old launcher may still
    /// hold its exe open; after that it gives up and starts nothing. On success it starts the new
    /// exe and deletes its own script.
    /// </summary>
    private const string UpdateScript = """
        @echo off
        setlocal
        set "NEW=%~1"
        set "EXE=%~2"
        set "ARGS=%~3"
        set /a tries=0
        :retry
        move /y "%NEW%" "%EXE%" >nul 2>&1
        if not errorlevel 1 goto done
        set /a tries+=1
        if %tries% geq 40 exit /b 1
        ping -n 2 127.0.0.1 >nul
        goto retry
        :done
        start "" "%EXE%" %ARGS%
        (goto) 2>nul & del "%~f0"
        """;

    /// <summary>Borra los restos de una autoactualización anterior (descarga sin aplicar o script suelto).</summary>
    public static void CleanupLeftovers()
    {
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrEmpty(exePath)) return;
        foreach (var leftover in new[] { exePath + StagedSuffix, exePath + StagedSuffix + ".tmp" })
        {
            try { if (File.Exists(leftover)) File.Delete(leftover); }
            catch (IOException) { /* la copia actual todavía lo mantiene tomado un instante */ }
        }
    }

    /// <summary>
    /// Carpeta de fuente del repo (git / src del launcher / proyecto CMake del cliente) en lugar de una
    /// carpeta de cliente instalado.
    /// </summary>
    public static bool IsDevEnvironment(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return false;
        // Any one of these markers is enough to treat the folder as a source checkout.
        return Directory.Exists(Path.Combine(dir, ".git"))
            || Directory.Exists(Path.Combine(dir, "launcher", "src"))
            || File.Exists(Path.Combine(dir, "client", "CMakeLists.txt"));
    }

    /// <summary>¿Puede este proceso reemplazar su propio ejecutable (carpeta escribible y proceso nativo)?</summary>
    public static bool CanSelfUpdate(out string exePath)
    {
        exePath = Environment.ProcessPath ?? string.Empty;
        if (string.IsNullOrEmpty(exePath)) return false;
        // Bajo `dotnet PriviDor.dll` la entrada es dotnet; bajo un .exe nativo no.
        if (string.Equals(Path.GetFileName(exePath), "dotnet.exe", StringComparison.OrdinalIgnoreCase)) return false;
        return CanWriteTo(Path.GetDirectoryName(exePath));
    }

    /// <summary>¿El manifest describe un launcher distinto al que está corriendo?</summary>
    public static async Task<bool> IsUpdateAvailableAsync(PatchManifest manifest, CancellationToken ct = default)
    {
        if (manifest.Launcher is null
            || string.IsNullOrWhiteSpace(manifest.Launcher.Hash)
            || !CanSelfUpdate(out var exePath))
        {
            return false;
        }

        var actual = await PatchService.ComputeSha256Async(exePath, ct).ConfigureAwait(false);
        // Any difference from the published hash counts as an update, including when the local
        // copy is newer.
        return !string.Equals(actual, manifest.Launcher.Hash, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Descarga el launcher publicado y verifica el hash de los bytes. Devuelve la ruta del
    /// archivo verificado (cerca del ejecutable actual, para que mover sea siempre un rename barato).
    /// </summary>
    public static async Task<string> DownloadAsync(
        PatchManifest manifest,
        IProgress<PatchProgress>? progress = null,
        CancellationToken ct = default)
    {
        var launcher = manifest.Launcher ?? throw new InvalidOperationException("El manifest no publica un launcher.");
        if (!CanSelfUpdate(out var exePath))
        {
            throw new InvalidOperationException("Este launcher no puede actualizarse a sí mismo desde su ubicación actual.");
        }

        var baseUrl = manifest.BaseUrl.TrimEnd('/');
        // The staged file sits beside the exe, so the script's move is a rename in the same
        // folder; CleanupLeftovers removes it if it is never applied.
        var staged = exePath + StagedSuffix;
        await PatchService.DownloadVerifiedAsync(baseUrl + "/" + launcher.Path.TrimStart('/'), staged, launcher, ct, progress).ConfigureAwait(false);
        return staged;
    }

    /// <summary>
    /// Lanza el script del reemplazo y devuelve el control al llamador, que debe cerrarse para
    /// soltar el lock sobre el ejecutable y poder ser movido. El script espera el cierre del
    /// proceso, mueve el archivo verificado y levanta la copia nueva con los argumentos dados.
    /// </summary>
    public static void ApplyAndRestart(string stagedPath, string exePath, string restartArguments)
    {
        var script = Path.Combine(Path.GetTempPath(), $"prividor-update-{Guid.NewGuid():N}.cmd");
        // Line endings are forced to CRLF so cmd.exe parses the labels and goto correctly whatever
        // endings the source file has.
        File.WriteAllText(script, UpdateScript.Replace("\r\n", "\n").Replace("\n", "\r\n"));

        var psi = new ProcessStartInfo(script)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        psi.ArgumentList.Add(stagedPath);
        psi.ArgumentList.Add(exePath);
        // The restart arguments are passed as one quoted argument; the script strips the quotes
        // and expands them unquoted, so they split back into separate arguments.
        psi.ArgumentList.Add(restartArguments);
        Process.Start(psi);
    }

    private static bool CanWriteTo(string? directory)
    {
        try
        {
            // A unique file name keeps concurrent probes from colliding. The empty file is written
            // and deleted to test real write access, which folder attributes alone do not show.
            var probe = Path.Combine(directory!, $".write-probe-{Guid.NewGuid():N}");
            File.WriteAllBytes(probe, []);
            File.Delete(probe);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
