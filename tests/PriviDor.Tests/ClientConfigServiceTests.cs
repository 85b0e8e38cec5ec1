using PriviDor.Models;
using PriviDor.Services;

namespace PriviDor.Tests;

/// <summary>
/// Every test in this collection rewrites the same client folder, so xUnit runs them one after
/// another rather than in parallel.
/// </summary>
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

        // The saved id comes back with its preset size, 1366x768.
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
        // Lines outside the settings sections, the comment included, must keep their text and
        // order.
        Assert.Equal(new[] { "; comentario", "[Connection]", "ServerIP=127.0.0.1", "ServerPort=44405" }, lines[..4]);
    }

    [Fact]
    public void DisabledSoundSavesZeroAndEnabledAtZeroSavesFive()
    {
        var service = ClientFolder.Reset();

        // Disabled sound is written as volume 0 whatever SoundVolume held, here 8.
        service.SaveGraphicsSettings(new ClientGraphicsSettings { SoundEnabled = false, SoundVolume = 8 });
        Assert.Contains("SoundVolume=0", File.ReadAllLines(service.ConfigIniPath));
        Assert.False(service.LoadGraphicsSettings().SoundEnabled);

        // Enabled at volume 0 is written as 5, so enabled sound is never stored as 0 and reads
        // back as on.
        service.SaveGraphicsSettings(new ClientGraphicsSettings { SoundEnabled = true, SoundVolume = 0 });
        Assert.Contains("SoundVolume=5", File.ReadAllLines(service.ConfigIniPath));
        Assert.True(service.LoadGraphicsSettings().SoundEnabled);
    }

    [Fact]
    public void SizeOutsideThePresetsLoadsAsResolutionOne()
    {
        // 2560x1440 matches no preset, so the id falls back to 1.
        var service = ClientFolder.Reset("[Window]", "Width=2560", "Height=1440");
        Assert.Equal(1, service.LoadGraphicsSettings().ResolutionId);
    }

    [Fact]
    public void SetIniValueAddsMissingSectionOrKeyAndReplacesKeyWhateverItsCase()
    {
        var lines = new List<string> { "[Window]", "width = 800", "", "[Audio]", "SoundVolume=3" };

        ClientConfigService.SetIniValue(lines, "Window", "Width", "1920");
        ClientConfigService.SetIniValue(lines, "window", "Height", "1080");
        ClientConfigService.SetIniValue(lines, "UI", "MaxScale", "150");

        // The key is found whatever its case and rewritten as Key=value. A new key goes at the end
        // of its section, after the blank line and before [Audio]. A missing section is appended
        // after a blank separator.
        Assert.Equal(new[] { "[Window]", "Width=1920", "", "Height=1080", "[Audio]", "SoundVolume=3", "", "[UI]", "MaxScale=150" }, lines);
    }
}
