namespace PriviDor.Models;

/// <summary>
/// Graphics, audio and UI values of client/config.ini. Defaults match the ones MainViewModel starts
/// with until the file is read.
/// </summary>
public class ClientGraphicsSettings
{
    public int Width { get; set; } = 1920;
    public int Height { get; set; } = 1080;
    public bool WindowMode { get; set; } = true;
    public int SoundVolume { get; set; }
    public bool SoundEnabled { get; set; } = true;
    public int MusicVolume { get; set; }
    public bool MusicEnabled { get; set; } = true;
    public bool VSync { get; set; } = true;
    public bool Grass { get; set; } = true;
    public int MaxScale { get; set; } = 150;
    public bool ShowItemName { get; set; } = true;
    public int ResolutionId { get; set; } = 1;
}
