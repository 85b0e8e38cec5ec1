using System.Text.Json.Serialization;

namespace PriviDor.Models;

/// <summary>
/// One file of the manifest: its path relative to the client folder, its size in bytes and its
/// SHA-256 hash in hex.
/// </summary>
public class PatchFileEntry
{
    [JsonPropertyName("path")]
    public string Path { get; set; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("hash")]
    public string Hash { get; set; } = string.Empty;
}
