/*
 * Snapshot of server state filled by ServerStatusService. Its defaults describe an offline server
 * with placeholder time and date text.
 */
namespace PriviDor.Models;

public class ServerStatusInfo
{
    public bool ConnectServerOnline { get; set; } = false;
    public bool GameServerOnline { get; set; } = false;
    public int OnlinePlayers { get; set; } = 0;
    public int MaxPlayers { get; set; } = 1000;
    public double LoadPercent { get; set; } = 0;
    /// <summary>
    /// -1 means no latency was measured. It stays -1 only if no port answered and the web API set
    /// no online flag.
    /// </summary>
    public int PingMs { get; set; } = -1;
    public string ServerTime { get; set; } = "--:--:--";
    public string ServerDate { get; set; } = "--/--/----";
    public string ServerName { get; set; } = "Soldevia MU";
    public string Version { get; set; } = "Season 6 Episodio 3";
    public string CastleSiegeStatus { get; set; } = "En curso";
    
    /// <summary>
    /// True only when both servers are reported online.
    /// </summary>
    public bool IsFullyOnline => ConnectServerOnline && GameServerOnline;
}
