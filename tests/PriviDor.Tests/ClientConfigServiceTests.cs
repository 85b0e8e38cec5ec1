using PriviDor.Models;
using PriviDor.Services;

namespace PriviDor.Tests;

[Collection(nameof(ClientFolder))]
public class ClientConfigServiceTests
{
    [Fact]
    public void SavedSettingsLoadBackAndUnrelatedLinesSurvive()
    {
        var service = ClientFolder.Reset("; comentario", "[Connection]", "ServerIP=127.0.0.1", "ServerPort=44405", "[Window]", "Width=800");
        Assert.Equal(Path.Combine(ClientFolder.Path, "config.ini"), service.ConfigIniPath);

        var saved = new ClientGraphicsSettings
        {
            ResolutionId = 3, WindowMode = false, VSync = false, Grass = false, MaxScale = 120,
            ShowItemName = false, SoundEnabled = true, SoundVolume = 7, MusicEnabled = false
        };
        Assert.True(service.SaveGraphicsSettings(saved));
        var loaded = service.LoadGraphicsSettings();

        Assert.Equal((3, 1366, 768), (loaded.ResolutionId, loaded.Width, loaded.Height));
        Assert.False(loaded.WindowMode);
        Assert.False(loaded.VSync);
        Assert.False(loaded.Grass);
        Assert.False(loaded.ShowItemName);
        Assert.Equal(120, loaded.MaxScale);
        Assert.True(loaded.SoundEnabled);
        Assert.Equal(7, loaded.SoundVolume);
        Assert.False(loaded.MusicEnabled);
        var lines = File.ReadAllLines(service.ConfigIniPath);
        Assert.Equal(new[] { "; comentario", "[Connection]", "ServerIP=127.0.0.1", "ServerPort=44405" }, lines[..4]);
    }
}
