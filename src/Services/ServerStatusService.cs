/*
 * Builds a ServerStatusInfo by probing the connect and game server ports over TCP one after the
 * other. If a web API base is given, it then fetches that API's status JSON and overlays any
 * fields present. Probes set the online flags and ping; the API can only turn flags on, and
 * supplies names, player counts, load, clock and castle siege text. Any HTTP or parsing failure is
 * swallowed, keeping whatever the probes and earlier fields already set.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using PriviDor.Models;

namespace PriviDor.Services;

public class ServerStatusService
{
    /// <summary>
    /// One client is shared by all checks, and its 3.5 s timeout bounds how long the web API step
    /// can add.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(3.5) };

    public async Task<ServerStatusInfo> CheckStatusAsync(string host, int csPort, int gsPort, string webApiUrl)
    {
        var status = new ServerStatusInfo();

        // The probes run sequentially, so with both ports silent a check can spend about 4 s
        // before the HTTP request starts.
        int csPing = await PingPortAsync(host, csPort);
        status.ConnectServerOnline = csPing >= 0;

        int gsPing = await PingPortAsync(host, gsPort);
        status.GameServerOnline = gsPing >= 0;

        // Ping prefers the game server's connect time, falls back to the connect server's, and is
        // otherwise -1.
        if (gsPing >= 0)
        {
            status.PingMs = gsPing;
        }
        else if (csPing >= 0)
        {
            status.PingMs = csPing;
        }
        else
        {
            status.PingMs = -1;
        }

        // Get info from Web API
        if (!string.IsNullOrWhiteSpace(webApiUrl))
        {
            // Started before the request so the round-trip time can stand in as a ping when both
            // TCP probes failed.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                var url = webApiUrl.TrimEnd('/') + "/api/status";
                var json = await HttpClient.GetStringAsync(url);
                sw.Stop();

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;

                if (root.TryGetProperty("server_name", out var name)) status.ServerName = name.GetString() ?? status.ServerName;
                if (root.TryGetProperty("version", out var ver)) status.Version = ver.GetString() ?? status.Version;

                if (root.TryGetProperty("status", out var statusObj))
                {
                    if (statusObj.TryGetProperty("connect_server", out var cs)) 
                    {
                        // Only "ONLINE", in any letter case, sets the flag; any other value leaves
                        // the probe's result unchanged.
                        if (cs.GetString()?.Equals("ONLINE", StringComparison.OrdinalIgnoreCase) == true) status.ConnectServerOnline = true;
                    }
                    if (statusObj.TryGetProperty("game_server", out var gs)) 
                    {
                        if (gs.GetString()?.Equals("ONLINE", StringComparison.OrdinalIgnoreCase) == true) status.GameServerOnline = true;
                    }
                    // GetInt32 throws on a non-integer value, which jumps to the catch; fields
                    // read earlier stay set and later ones are skipped.
                    if (statusObj.TryGetProperty("online_players", out var op)) status.OnlinePlayers = op.GetInt32();
                    if (statusObj.TryGetProperty("max_players", out var mp)) status.MaxPlayers = mp.GetInt32();
                    if (statusObj.TryGetProperty("load_percent", out var lp)) status.LoadPercent = lp.GetDouble();
                    if (statusObj.TryGetProperty("server_time", out var time)) status.ServerTime = time.GetString() ?? status.ServerTime;
                    if (statusObj.TryGetProperty("server_date", out var date)) status.ServerDate = date.GetString() ?? status.ServerDate;
                }

                if (root.TryGetProperty("castle_siege", out var siege))
                {
                    if (siege.TryGetProperty("status", out var sStatus)) status.CastleSiegeStatus = sStatus.GetString() ?? status.CastleSiegeStatus;
                }

                // Example: both probes return -1, but the API reports game_server ONLINE after 150
                // ms, so PingMs becomes 150.
                if (status.PingMs < 0)
                {
                    if (status.ConnectServerOnline || status.GameServerOnline)
                    {
                        status.PingMs = (int)sw.ElapsedMilliseconds;
                    }
                }
            }
            catch
            {
                // When the game port answered, the local clock replaces the time and date even if
                // the response had already supplied them.
                if (status.GameServerOnline)
                {
                    status.ServerTime = DateTime.Now.ToString("HH:mm:ss");
                    status.ServerDate = DateTime.Now.ToString("dd/MM/yyyy");
                }
            }
        }

        return status;
    }

    /// <summary>
    /// Returns the milliseconds taken to open a TCP connection, or -1 on timeout, error or an
    /// unconnected client.
    /// </summary>
    private static async Task<int> PingPortAsync(string host, int port, int timeoutMs = 2000)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            using var client = new TcpClient();
            // If the delay finishes first, the method returns -1 and the using declarations
            // dispose the client and the token source.
            using var cts = new CancellationTokenSource(timeoutMs);
            
            Task connectTask;
            // Literal addresses connect directly; other hosts use the name-resolving overload,
            // whose lookup time counts toward the measured ping.
            if (System.Net.IPAddress.TryParse(host, out var ip))
                connectTask = client.ConnectAsync(ip, port);
            else
                connectTask = client.ConnectAsync(host, port);

            // Wait for connection or timeout
            if (await Task.WhenAny(connectTask, Task.Delay(timeoutMs, cts.Token)) == connectTask && client.Connected)
            {
                // Reached only when the connect task finished first and the socket is connected. A
                // refused connect can also finish first, but it fails the Connected check.
                sw.Stop();
                return (int)sw.ElapsedMilliseconds;
            }
        }
        catch
        {
            // Connection refused or unreachable rapidly means down
        }

        // -1 is the down signal that CheckStatusAsync tests with >= 0.
        return -1;
    }
}
