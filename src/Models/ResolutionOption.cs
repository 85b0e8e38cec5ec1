namespace PriviDor.Models;

/// <summary>
/// A preset window size; settings refer to it by Id.
/// </summary>
public class ResolutionOption
{
    public int Id { get; set; }
    public string Label { get; set; } = string.Empty;
    public int Width { get; set; }
    public int Height { get; set; }
}
