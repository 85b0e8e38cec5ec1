namespace PriviDor.Models;

/// <summary>
/// One progress report of a verify, patch, install or self-update run; percentages go from 0 to
/// 100.
/// </summary>
public class PatchProgress
{
    public string CurrentFile { get; set; } = string.Empty;
    public int ProcessedFiles { get; set; }
    public int TotalFiles { get; set; }
    public double DownloadPercentage { get; set; }
    public double MatchPercentage { get; set; }
    public double Percentage { get; set; }
    public string StatusText { get; set; } = string.Empty;
    public long BytesDownloaded { get; set; }
    public long TotalBytes { get; set; }
}
