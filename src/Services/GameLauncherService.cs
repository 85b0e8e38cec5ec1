/*
 * Finds the game client's executable and Data folder under the configured client and base
 * directories, rewrites the server address and port in the client's config.ini, and starts the
 * client process. LaunchGame drives the flow. CheckClientFiles validates through GetMainExePath
 * and HasClientDataDirectory, ResolveHost turns the host into an address string, and
 * ApplyConnectionSettings produces the new ini lines. A failed start is retried with another
 * executable or with elevation. Once a process exists, a background task waits for its main window
 * and sets the title and icon through user32 calls.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace PriviDor.Services;

/// <summary>
/// Launches the MU Online client process
/// </summary>
public class GameLauncherService
{
    /// <summary>
    /// Supplies the ClientDirectory and BaseDirectory roots from which every path in this class is
    /// built.
    /// </summary>
    private readonly ClientConfigService _configService;

    public GameLauncherService(ClientConfigService configService)
    {
        _configService = configService;
    }

    /// <summary>
    /// Returns the path to the main client executable, or null if none found.
    /// </summary>
    public string? GetMainExePath()
    {
        // Within each folder the names are tried in this order, and the whole client-directory
        // loop runs before the base directory. With only Main.exe in the client folder and
        // SoldeviaGame.exe in the base folder, the client's Main.exe is returned.
        string[] names = ["SoldeviaGame.exe", "Soldevia.exe", "Main.exe", "main.exe"];
        foreach (string name in names)
        {
            string clientExePath = Path.Combine(_configService.ClientDirectory, name);
            if (File.Exists(clientExePath)) return clientExePath;
        }

        foreach (string name in names)
        {
            string baseExePath = Path.Combine(_configService.BaseDirectory, name);
            if (File.Exists(baseExePath)) return baseExePath;
        }

        // Relative tools path for repository-relative instances
        var alternatives = new[]
        {
            Path.Combine(_configService.ClientDirectory, "out", "build", "windows-x64", "src", "Release", "SoldeviaGame.exe"),
            Path.Combine(_configService.ClientDirectory, "out", "build", "windows-x64", "src", "Release", "Soldevia.exe"),
            Path.Combine(_configService.ClientDirectory, "out", "build", "windows-x64", "src", "Release", "Main.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "out", "build", "windows-x64", "src", "Release", "SoldeviaGame.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "out", "build", "windows-x64", "src", "Release", "Soldevia.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "out", "build", "windows-x64", "src", "Release", "Main.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "src", "bin", "SoldeviaGame.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "src", "bin", "Soldevia.exe"),
            Path.Combine(_configService.BaseDirectory, "client", "src", "bin", "Main.exe"),
            Path.Combine(_configService.BaseDirectory, "tools", "mumain", "bin", "SoldeviaGame.exe"),
            Path.Combine(_configService.BaseDirectory, "tools", "mumain", "bin", "Soldevia.exe"),
            Path.Combine(_configService.BaseDirectory, "tools", "mumain", "bin", "Main.exe")
        };

        // The build-output locations are checked only after both plain folders fail, in the listed
        // order, so the first of the twelve entries that exists wins.
        foreach (var alt in alternatives)
        {
            if (File.Exists(alt)) return alt;
        }

        return null;
    }

    /// <summary>
    /// Returns true if the Data/ folder can be found at the client's search path.
    /// </summary>
    public bool HasClientDataDirectory()
    {
        string clientDataDir = Path.Combine(_configService.ClientDirectory, "Data");
        // Both the Player and Item subfolders must exist. A Data folder holding just one of them
        // is rejected, and the base folder is tried next.
        if (Directory.Exists(Path.Combine(clientDataDir, "Player")) && Directory.Exists(Path.Combine(clientDataDir, "Item")))
            return true;

        string baseDataDir = Path.Combine(_configService.BaseDirectory, "Data");
        return Directory.Exists(Path.Combine(baseDataDir, "Player")) && Directory.Exists(Path.Combine(baseDataDir, "Item"));
    }

    /// <summary>
    /// Reports only the first problem found. The executable is checked before the Data folder, so
    /// when both are absent missingFile names the executable. missingFile is a display label, not a
    /// path.
    /// </summary>
    public bool CheckClientFiles(out string? missingFile)
    {
        var exePath = GetMainExePath();
        if (exePath == null)
        {
            missingFile = "SoldeviaGame.exe o Main.exe";
            return false;
        }

        if (!HasClientDataDirectory())
        {
            missingFile = "Carpeta Data/";
            return false;
        }

        missingFile = null;
        return true;
    }

    /// <summary>
    /// ApplyWindowBranding applies this title to the client's main window after launch.
    /// </summary>
    public const string GameWindowTitle = "Soldevia MU";

    /// <summary>
    /// These three user32 imports are used only by ApplyWindowBranding. CharSet.Unicode binds them
    /// to the wide-character variants for the string parameters.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool SetWindowText(IntPtr hWnd, string lpString);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadImage(IntPtr hInst, string name, uint type, int cx, int cy, uint fuLoad);

    [DllImport("user32.dll")]
    private static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Launch the game overriding hostname/port in config.ini
    /// </summary>
    public Process? LaunchGame(string host, int port, out string? errorMessage)
    {
        errorMessage = null;

        // CheckClientFiles and the GetMainExePath call below probe the filesystem twice. The
        // second call returns the same path unless the files change in between.
        if (!CheckClientFiles(out string? missing))
        {
            errorMessage = $"No se encontró el archivo '{missing}' en la ruta: {_configService.ClientDirectory}";
            return null;
        }

        string exePath = GetMainExePath()!; // Not null since CheckClientFiles passed
        string targetIp = ResolveHost(host) ?? "127.127.127.127";

        // Override the server address and port in the local config.ini
        string configIniPath = Path.Combine(_configService.ClientDirectory, "config.ini");
        // Only the config.ini in the client directory is rewritten, and only when it already
        // exists. A read or write failure is logged to the console, and the launch continues with
        // the file as it was.
        if (File.Exists(configIniPath))
        {
            try
            {
                var lines = File.ReadAllLines(configIniPath);
                var updatedLines = ApplyConnectionSettings(lines, targetIp, port);
                File.WriteAllLines(configIniPath, updatedLines);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[GameLauncher] Error actualizando config.ini: {ex.Message}");
            }
        }

        // Work directory must have the Data folder that HasClientDataDirectory accepted (with
        // Player and Item): the client folder's own, else the base folder's.
        string clientDataDir = Path.Combine(_configService.ClientDirectory, "Data");
        string workingDir = Directory.Exists(Path.Combine(clientDataDir, "Player")) && Directory.Exists(Path.Combine(clientDataDir, "Item"))
            ? _configService.ClientDirectory
            : _configService.BaseDirectory;

        // With UseShellExecute set to true, Process.Start may return null, and the "runas" verb
        // used further down becomes usable.
        var psi = new ProcessStartInfo
        {
            FileName = exePath,
            WorkingDirectory = workingDir,
            UseShellExecute = true
        };

        Process? process = null;
        try
        {
            process = Process.Start(psi);
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 225 || ex.HResult == unchecked((int)0x800700E1))
        {
            // Win32 225 = Operation did not complete successfully because the file contains a virus or potentially unwanted software
            // Retry with the other client executable names found in the working directory
            string[] fallbacks = ["SoldeviaGame.exe", "Soldevia.exe", "Main.exe"];
            // Only names other than the one that just failed are tried, compared
            // case-insensitively as full paths. They are looked for in workingDir rather than the
            // folder exePath came from. Each failed attempt is swallowed, and the loop stops at
            // the first non-null process.
            foreach (string exeName in fallbacks)
            {
                string candidate = Path.Combine(workingDir, exeName);
                if (File.Exists(candidate) && !string.Equals(candidate, exePath, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        psi.FileName = candidate;
                        process = Process.Start(psi);
                        if (process != null) break;
                    }
                    catch { }
                }
            }

            // Reached when no alternative executable existed or every alternative also failed to
            // start.
            if (process == null)
            {
                errorMessage = "Windows Defender bloqueó el inicio del cliente por ser un juego nuevo/no firmado. " +
                               "Por favor abrí 'Seguridad de Windows' > 'Protección contra virus y amenazas' > 'Historial de protección' " +
                               "y seleccioná 'Permitir en el dispositivo'.";
                return null;
            }
        }
        catch (Exception)
        {
            // Any other exception, including a Win32Exception with a different code, leads to one
            // retry of the same executable with the "runas" verb, which requests elevation. If
            // that retry fails, its message becomes the error.
            try
            {
                psi.Verb = "runas";
                process = Process.Start(psi);
            }
            catch (Exception ex2)
            {
                errorMessage = "Error al iniciar el juego: " + ex2.Message;
                return null;
            }
        }

        if (process != null)
        {
            // The task is not awaited, so the caller gets the process immediately while branding
            // runs in the background.
            _ = ApplyWindowBrandingAsync(process);
        }

        return process;
    }

    private async System.Threading.Tasks.Task ApplyWindowBrandingAsync(Process process)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        try
        {
            // Polls at most 60 times with 500 ms pauses, about 30 seconds, and stops early once
            // the process exits. Refresh is needed because Process caches MainWindowHandle after
            // the first read.
            for (int i = 0; i < 60 && !process.HasExited; i++)
            {
                process.Refresh();
                if (process.MainWindowHandle != IntPtr.Zero)
                {
                    ApplyWindowBranding(process.MainWindowHandle, ResolveGameIconPath());
                    return;
                }

                await System.Threading.Tasks.Task.Delay(500).ConfigureAwait(false);
            }
        }
        catch (InvalidOperationException)
        {
            // Process exited before the shell refreshed its window handle.
        }
    }

    internal static void ApplyWindowBranding(IntPtr hwnd, string? iconPath)
    {
        // The title is set even when no usable icon file is found.
        SetWindowText(hwnd, GameWindowTitle);

        if (string.IsNullOrWhiteSpace(iconPath) || !File.Exists(iconPath))
        {
            return;
        }

        const uint IMAGE_ICON = 1;
        const uint LR_LOADFROMFILE = 0x00000010;
        const uint WM_SETICON = 0x0080;
        const int ICON_SMALL = 0;
        const int ICON_BIG = 1;

        // Loads 32x32 and 16x16 images from the same .ico file. WM_SETICON with ICON_BIG and
        // ICON_SMALL assigns them to the window's large and small icon slots.
        IntPtr bigIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 32, 32, LR_LOADFROMFILE);
        IntPtr smallIcon = LoadImage(IntPtr.Zero, iconPath, IMAGE_ICON, 16, 16, LR_LOADFROMFILE);

        if (bigIcon != IntPtr.Zero)
        {
            SendMessage(hwnd, WM_SETICON, new IntPtr(ICON_BIG), bigIcon);
        }

        // If the 16x16 load fails, the 32x32 handle also serves as the small icon.
        if (smallIcon != IntPtr.Zero)
        {
            SendMessage(hwnd, WM_SETICON, new IntPtr(ICON_SMALL), smallIcon);
        }
        else if (bigIcon != IntPtr.Zero)
        {
            SendMessage(hwnd, WM_SETICON, new IntPtr(ICON_SMALL), bigIcon);
        }
    }

    internal string? ResolveGameIconPath()
    {
        // An icon in the client folder takes precedence over the Assets copy beside the
        // application. The method returns null when neither exists.
        string clientIcon = Path.Combine(_configService.ClientDirectory, "soldevia.ico");
        if (File.Exists(clientIcon))
        {
            return clientIcon;
        }

        string appIcon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "soldevia.ico");
        return File.Exists(appIcon) ? appIcon : null;
    }

    private static string? ResolveHost(string host)
    {
        // DEV/LOCAL ONLY: intento local o con flag explícito (--local o --dev)
        var args = Environment.GetCommandLineArgs();
        // Each flag must match a whole argument, ignoring case, so "--DEV" counts but "--dev=1"
        // does not.
        bool isLocalDev = args.Contains("--local", StringComparer.OrdinalIgnoreCase) ||
                          args.Contains("--dev", StringComparer.OrdinalIgnoreCase);

        if (!isLocalDev)
        {
            // Sobrescribimos el host para evitar cualquier fallback a loopback en el cliente base
            if (string.IsNullOrWhiteSpace(host) || 
                host == "127.0.0.1" || 
                host == "localhost" || 
                host == "127.127.127.127")
            {
                return "203.0.113.10";
            }
        }

        // Si ya es IP válida → usar directo
        if (System.Net.IPAddress.TryParse(host, out _))
        {
            return host == "127.0.0.1" ? "127.127.127.127" : host;
        }

        // Si es hostname → resolver DNS
        try
        {
            // Only the first IPv4 address in the DNS answer is used. An IPv6-only answer or a
            // lookup exception falls through to the final return.
            var address = System.Net.Dns.GetHostEntry(host)
                .AddressList
                .FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork); // IPv4

            if (address != null)
            {
                var resolved = address.ToString();
                return resolved == "127.0.0.1" ? "127.127.127.127" : resolved;
            }
        }
        catch
        {
            // Fallback visible abajo
        }

        // Reached on DNS failure or when no IPv4 address was returned. The result then depends
        // only on the dev flag.
        return isLocalDev ? "127.127.127.127" : "203.0.113.10"; // Último resguardo para producción
    }

    internal static string[] ApplyConnectionSettings(string[] lines, string ipAddress, int port)
    {
        // Cloning leaves the caller's array unchanged.
        var updated = (string[])lines.Clone();

        for (int i = 0; i < updated.Length; i++)
        {
            string trimmed = updated[i].TrimStart();
            // The prefix test runs after leading whitespace is trimmed and ignores case. Every
            // matching line is rewritten with its indentation dropped and the key's case
            // normalized: "  serverport=44405" with port 55901 becomes "ServerPort=55901". Keys
            // missing from the file are not added.
            if (trimmed.StartsWith("ServerIP=", StringComparison.OrdinalIgnoreCase))
            {
                updated[i] = "ServerIP=" + ipAddress;
            }
            else if (trimmed.StartsWith("ServerPort=", StringComparison.OrdinalIgnoreCase))
            {
                updated[i] = $"ServerPort={port}";
            }
        }

        return updated;
    }
}
