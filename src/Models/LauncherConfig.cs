/*
 * Holds launcher settings, each with a built-in default: the server host, two ports, web endpoints
 * for status, patch manifest, client download, site, registration and community invite, plus two
 * startup flags. A freshly constructed instance is usable as it stands.
 */
using System.Text.Json;

namespace PriviDor.Models;

public class LauncherConfig
{
    public string ServerHost { get; set; } = "203.0.113.10";
    public int ConnectServerPort { get; set; } = 44405;
    public int GameServerPort { get; set; } = 55901;
    /// <summary>
    /// CheckStatusAsync takes a base URL of this form, trims trailing slashes and appends
    /// /api/status.
    /// </summary>
    public string WebApiUrl { get; set; } = "https://game-portal.example";
    public string PatchManifestUrl { get; set; } = "https://game-portal.example/api/patch/manifest";
    public string ClientDownloadUrl { get; set; } = "https://game-portal.example/api/descarga/zip";
    public string WebsiteUrl { get; set; } = "https://game-portal.example";
    public string RegisterUrl { get; set; } = "https://game-portal.example/registro";
    public string DiscordUrl { get; set; } = "https://discord.gg/INVITE_CODE";
    public bool MinimizeOnLaunch { get; set; } = true;
    public bool CheckUpdatesOnStart { get; set; } = true;
}
