/*
 * Describes a patch manifest read from JSON, mapping snake_case keys to a version, a base URL, an
 * optional launcher entry and a file list.
 */
using System.Text.Json.Serialization;

namespace PriviDor.Models;

public class PatchManifest
{
    [JsonPropertyName("version")]
    public string Version { get; set; } = "1.0.0";

    [JsonPropertyName("base_url")]
    public string BaseUrl { get; set; } = string.Empty;

    [JsonPropertyName("launcher")]
    public PatchFileEntry? Launcher { get; set; }

    [JsonPropertyName("files")]
    public List<PatchFileEntry> Files { get; set; } = new();
}
