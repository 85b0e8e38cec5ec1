using System.Net;
using System.Net.Sockets;
using PriviDor.Services;

namespace PriviDor.Tests;

public class ServerStatusServiceTests
{
    /// <summary>
    /// Sample of the portal's status payload. Server time and date are carried through as plain
    /// strings.
    /// </summary>
    private const string StatusJson = """
        {"server_name":"Prueba","version":"S1","status":{"connect_server":"ONLINE","game_server":"ONLINE",
         "online_players":7,"max_players":50,"load_percent":14.0,"server_time":"10:20:30","server_date":"01/02/2026"},
         "castle_siege":{"status":"Sin asedio"}}
        """;

    [Fact]
    public async Task ListeningPortsAndEndpointGiveOnlineStatus()
    {
        // Port 0 lets the OS assign free ports, which are read back from LocalEndpoint below.
        var login = new TcpListener(IPAddress.Loopback, 0);
        var game = new TcpListener(IPAddress.Loopback, 0);
        login.Start();
        game.Start();
        using var portal = new LoopbackServer();
        portal.Map("/api/status", StatusJson);
        try
        {
            var status = await new ServerStatusService().CheckStatusAsync("127.0.0.1",
                ((IPEndPoint)login.LocalEndpoint).Port, ((IPEndPoint)game.LocalEndpoint).Port, portal.Url);

            Assert.True(status.IsFullyOnline);
            Assert.True(status.PingMs >= 0);
            Assert.Equal((7, 50, 14.0), (status.OnlinePlayers, status.MaxPlayers, status.LoadPercent));
            Assert.Equal(("Prueba", "S1", "Sin asedio"), (status.ServerName, status.Version, status.CastleSiegeStatus));
            Assert.Equal(("10:20:30", "01/02/2026"), (status.ServerTime, status.ServerDate));
        }
        finally
        {
            login.Stop();
            game.Stop();
        }
    }

    [Fact]
    public async Task NothingListeningGivesOfflineWithoutPing()
    {
        // Ports and portal URL that nothing in this test listens on.
        var status = await new ServerStatusService().CheckStatusAsync("127.0.0.1",
            LoopbackServer.FreePort(), LoopbackServer.FreePort(), $"http://127.0.0.1:{LoopbackServer.FreePort()}");

        Assert.False(status.ConnectServerOnline);
        Assert.False(status.GameServerOnline);
        // -1 ping and "--:--:--" are what an unreachable server reports.
        Assert.Equal(-1, status.PingMs);
        Assert.Equal("--:--:--", status.ServerTime);
    }

    [Fact]
    public async Task EndpointOnlineWithClosedPortsUsesHttpRoundTripAsPing()
    {
        using var portal = new LoopbackServer();
        portal.Map("/api/status", StatusJson);

        // The trailing slash on the portal URL must still reach /api/status.
        var status = await new ServerStatusService().CheckStatusAsync("127.0.0.1",
            LoopbackServer.FreePort(), LoopbackServer.FreePort(), portal.Url + "/");

        // Both game ports are closed, yet the endpoint's ONLINE report counts as fully online. The
        // ping comes from the HTTP round trip.
        Assert.True(status.IsFullyOnline);
        Assert.True(status.PingMs >= 0);
        Assert.Equal(7, status.OnlinePlayers);
    }
}
