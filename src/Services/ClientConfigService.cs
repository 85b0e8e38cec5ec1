/*
 * Finds the game's config.ini and reads or writes a fixed set of window, audio, render and UI
 * values in it. The constructor settles BaseDirectory, ClientDirectory and ConfigIniPath once, and
 * both LoadGraphicsSettings and SaveGraphicsSettings work from ConfigIniPath. Loading parses
 * sections and keys case-insensitively into a ClientGraphicsSettings and matches width and height
 * to a Resolutions entry. Saving turns the chosen ResolutionId back into width and height, edits
 * the file's existing lines through SetIniValue so other lines are kept, and writes the whole file
 * back.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PriviDor.Models;

namespace PriviDor.Services
{
    /// <summary>
    /// Servicio para leer y modificar el archivo client/config.ini (formato INI estándar)
    /// </summary>
    public class ClientConfigService
    {
        /// <summary>
        /// Set to the first directory found that holds a "client" subfolder, or to the executable's
        /// directory when none is found.
        /// </summary>
        public string BaseDirectory { get; }
        public string ClientDirectory { get; }
        public string ConfigIniPath { get; }

        public ClientConfigService()
        {
            // Climb up directories to find the root folder containing the 'client' directory
            string exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Trailing separators are removed so that the first Directory.GetParent call moves up
            // a real level instead of only dropping the separator.
            string currentDir = exeDir.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            
            // Checks the executable's directory and at most seven ancestors, and stops early at
            // the filesystem root.
            for (int i = 0; i < 8; i++)
            {
                if (Directory.Exists(Path.Combine(currentDir, "client")))
                {
                    BaseDirectory = currentDir;
                    break;
                }
                var parent = Directory.GetParent(currentDir);
                if (parent == null) break;
                currentDir = parent.FullName;
            }

            // In this fallback BaseDirectory keeps the untrimmed executable path, which may end
            // with a separator.
            if (string.IsNullOrEmpty(BaseDirectory))
            {
                BaseDirectory = exeDir;
            }
            
            // Check if we are already inside a client folder structure
            if ((File.Exists(Path.Combine(BaseDirectory, "SoldeviaGame.exe")) ||
                 File.Exists(Path.Combine(BaseDirectory, "Main.exe")) ||
                 File.Exists(Path.Combine(BaseDirectory, "Soldevia.exe"))) &&
                Directory.Exists(Path.Combine(BaseDirectory, "Data")))
            {
                // A known game executable next to a Data folder means BaseDirectory is already the
                // client folder, so no "client" segment is appended.
                ClientDirectory = BaseDirectory;
            }
            else
            {
                ClientDirectory = Path.Combine(BaseDirectory, "client");
            }
                
            // Check if config.ini exists in client directory or in base directory
            string clientConfig = Path.Combine(ClientDirectory, "config.ini");
            string baseConfig = Path.Combine(BaseDirectory, "config.ini");
            // The client folder's config.ini wins over one in BaseDirectory. When neither exists,
            // the client path is kept so that a later save creates the file there.
            if (File.Exists(clientConfig))
            {
                ConfigIniPath = clientConfig;
            }
            else if (File.Exists(baseConfig))
            {
                ConfigIniPath = baseConfig;
            }
            else
            {
                ConfigIniPath = clientConfig; // Default fallback
            }
        }

        /// <summary>
        /// Load maps width and height to an Id here, and save maps an Id back to its size. Save
        /// falls back to the first entry, so the list order matters.
        /// </summary>
        public static readonly List<ResolutionOption> Resolutions = new()
        {
            new ResolutionOption { Id = 1, Label = "1920 x 1080 (16:9 Full HD)", Width = 1920, Height = 1080 },
            new ResolutionOption { Id = 2, Label = "1600 x 900 (16:9 HD+)", Width = 1600, Height = 900 },
            new ResolutionOption { Id = 3, Label = "1366 x 768 (16:9 Laptop)", Width = 1366, Height = 768 },
            new ResolutionOption { Id = 4, Label = "1280 x 720 (16:9 HD)", Width = 1280, Height = 720 },
            new ResolutionOption { Id = 5, Label = "1024 x 768 (4:3 Clásica)", Width = 1024, Height = 768 },
            new ResolutionOption { Id = 6, Label = "800 x 600 (4:3 Retro)", Width = 800, Height = 600 }
        };
        
        public const int DefaultResolutionId = 1;

        /// <summary>
        /// Lee la configuración gráfica desde el archivo client/config.ini (formato INI estándar)
        /// </summary>
        public ClientGraphicsSettings LoadGraphicsSettings()
        {
            // The defaults of ClientGraphicsSettings are what callers get when the file is
            // missing.
            var settings = new ClientGraphicsSettings();

            if (!File.Exists(ConfigIniPath))
                return settings;

            try
            {
                var lines = File.ReadAllLines(ConfigIniPath);
                string currentSection = string.Empty;
                
                foreach (var line in lines)
                {
                    var trimmed = line.Trim();
                    if (string.IsNullOrEmpty(trimmed) || trimmed.StartsWith(';') || trimmed.StartsWith('#'))
                        continue;

                    if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    {
                        // Section names are uppercased, so [window] and [Window] both match. Keys
                        // that appear before any header sit under the empty section and are
                        // ignored.
                        currentSection = trimmed[1..^1].Trim().ToUpperInvariant();
                        continue;
                    }

                    int sepIndex = trimmed.IndexOf('=');
                    // Skips lines with no '=' and lines whose key is empty, such as "=5".
                    if (sepIndex <= 0) continue;

                    string key = trimmed[..sepIndex].Trim().ToUpperInvariant();
                    // The split happens at the first '=', so any later '=' stays in the value.
                    string value = trimmed[(sepIndex + 1)..].Trim();

                    // Unknown sections or keys and non-integer values leave the setting unchanged.
                    // A repeated key overwrites the earlier one, so the last occurrence wins.
                    switch (currentSection)
                    {
                        case "WINDOW":
                            // For the flag keys only the value 1 counts as true, so "Windowed=2"
                            // gives false.
                            if (key == "WIDTH" && int.TryParse(value, out int w)) settings.Width = w;
                            else if (key == "HEIGHT" && int.TryParse(value, out int h)) settings.Height = h;
                            else if (key == "WINDOWED" && int.TryParse(value, out int win)) settings.WindowMode = (win == 1);
                            break;
                        case "AUDIO":
                            if (key == "SOUNDVOLUME" && int.TryParse(value, out int s))
                            {
                                settings.SoundVolume = s;
                                // The enabled flag follows the volume: SoundVolume=0 reads as
                                // disabled with volume 0.
                                settings.SoundEnabled = (s > 0);
                            }
                            else if (key == "MUSICVOLUME" && int.TryParse(value, out int m))
                            {
                                settings.MusicVolume = m;
                                settings.MusicEnabled = (m > 0);
                            }
                            break;
                        case "RENDER":
                            if (key == "VSYNC" && int.TryParse(value, out int vs)) settings.VSync = (vs == 1);
                            else if (key == "GRASS" && int.TryParse(value, out int gr)) settings.Grass = (gr == 1);
                            break;
                        case "UI":
                            if (key == "MAXSCALE" && int.TryParse(value, out int ms)) settings.MaxScale = ms;
                            else if (key == "SHOWITEMNAME" && int.TryParse(value, out int item)) settings.ShowItemName = (item == 1);
                            break;
                    }
                }
                
                // Match resolution
                var match = Resolutions.FirstOrDefault(r => r.Width == settings.Width && r.Height == settings.Height);
                // For example, 1366x768 gives Id 3. A size not in the list, such as 1440x900,
                // gives Id 1, but Width and Height stay 1440x900.
                settings.ResolutionId = match?.Id ?? DefaultResolutionId;
            }
            catch (Exception ex)
            {
                // If a read or parse error occurs, whatever was filled in so far is returned, and
                // ResolutionId may not have been matched.
                Console.WriteLine($"[ConfigService] Error leyendo {ConfigIniPath}: {ex.Message}");
            }
            return settings;
        }

        /// <summary>
        /// Guarda la configuración gráfica en el archivo client/config.ini (formato INI estándar)
        /// </summary>
        public bool SaveGraphicsSettings(ClientGraphicsSettings settings)
        {
            // Determine resolution from id
            var res = Resolutions.FirstOrDefault(r => r.Id == settings.ResolutionId) ?? Resolutions[0];
            // Overwrites the caller's Width and Height from the resolution. An unknown Id writes
            // 1920x1080.
            settings.Width = res.Width;
            settings.Height = res.Height;

            try
            {
                // Starts from the existing lines so that comments and unrelated keys survive the
                // rewrite.
                var lines = File.Exists(ConfigIniPath) ? File.ReadAllLines(ConfigIniPath).ToList() : new List<string>();

                SetIniValue(lines, "Window", "Width", settings.Width.ToString());
                SetIniValue(lines, "Window", "Height", settings.Height.ToString());
                SetIniValue(lines, "Window", "Windowed", settings.WindowMode ? "1" : "0");
                
                // A stream that is enabled with volume 0 is written as 5, so a reload still sees
                // it as enabled. A disabled stream is written as 0 whatever its stored volume.
                int soundVal = settings.SoundEnabled ? (settings.SoundVolume > 0 ? settings.SoundVolume : 5) : 0;
                int musicVal = settings.MusicEnabled ? (settings.MusicVolume > 0 ? settings.MusicVolume : 5) : 0;
                SetIniValue(lines, "Audio", "SoundVolume", soundVal.ToString());
                SetIniValue(lines, "Audio", "MusicVolume", musicVal.ToString());
                
                SetIniValue(lines, "Render", "VSync", settings.VSync ? "1" : "0");
                SetIniValue(lines, "Render", "Grass", settings.Grass ? "1" : "0");
                SetIniValue(lines, "UI", "MaxScale", settings.MaxScale.ToString());
                SetIniValue(lines, "UI", "ShowItemName", settings.ShowItemName ? "1" : "0");

                // Creates the target folder, for example a missing client directory, before
                // writing.
                string? dir = Path.GetDirectoryName(ConfigIniPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                File.WriteAllLines(ConfigIniPath, lines);
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ConfigService] Error guardando {ConfigIniPath}: {ex.Message}");
                // On failure the caller's settings already hold the changed Width and Height.
                return false;
            }
        }

        /// <summary>
        /// Updates or adds key=value in a section of the given list. Only the first header that
        /// matches, trimmed and compared case-insensitively, is used, and a missing section is
        /// added at the end.
        /// </summary>
        public static void SetIniValue(List<string> lines, string section, string key, string value)
        {
            string sectionHeader = $"[{section}]";
            int sectionIndex = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                if (lines[i].Trim().Equals(sectionHeader, StringComparison.OrdinalIgnoreCase))
                {
                    sectionIndex = i;
                    break;
                }
            }

            if (sectionIndex == -1)
            {
                // Section not found, append it
                if (lines.Count > 0 && !string.IsNullOrWhiteSpace(lines[^1]))
                {
                    // Keeps one blank line between the previous content and the new section.
                    lines.Add("");
                }
                lines.Add(sectionHeader);
                lines.Add($"{key}={value}");
            }
            else
            {
                // Search for key in this section
                int keyIndex = -1;
                // The search stops at the next header, so a key of the same name in a later
                // section is never touched. Keys are compared case-insensitively after trimming.
                for (int i = sectionIndex + 1; i < lines.Count; i++)
                {
                    string trimmed = lines[i].Trim();
                    if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                    {
                        // Reached next section
                        break;
                    }
                    
                    int sepIdx = trimmed.IndexOf('=');
                    if (sepIdx > 0)
                    {
                        string keyName = trimmed[..sepIdx].Trim();
                        if (keyName.Equals(key, StringComparison.OrdinalIgnoreCase))
                        {
                            keyIndex = i;
                            break;
                        }
                    }
                }

                if (keyIndex != -1)
                {
                    // Replaces the whole line, so the key takes the casing passed in and any
                    // surrounding spaces are lost.
                    lines[keyIndex] = $"{key}={value}";
                }
                else
                {
                    // Key not found in section, append at the end of section
                    int insertIdx = sectionIndex + 1;
                    // Walks to the next header or to the end of the list. With "[Window]",
                    // "Width=1", "" and "[Audio]", the new line goes just before "[Audio]", after
                    // the blank line.
                    while (insertIdx < lines.Count)
                    {
                        string trimmed = lines[insertIdx].Trim();
                        if (trimmed.StartsWith('[') && trimmed.EndsWith(']'))
                        {
                            break;
                        }
                        insertIdx++;
                    }
                    lines.Insert(insertIdx, $"{key}={value}");
                }
            }
        }
    }
}
