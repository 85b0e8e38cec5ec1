using PriviDor.Services;

namespace PriviDor.Tests;

/// <summary>
/// ClientConfigService finds the client folder by walking up from the test binaries, so the tests
/// that use it share one folder beside them and run one at a time.
/// </summary>
[CollectionDefinition(nameof(ClientFolder), DisableParallelization = true)]
public class ClientFolder
{
    public static string Path => System.IO.Path.Combine(AppContext.BaseDirectory, "client");

    /// <summary>Empties the client folder, writes the given config.ini and returns a new service.</summary>
    public static ClientConfigService Reset(params string[] configLines)
    {
        if (Directory.Exists(Path)) Directory.Delete(Path, recursive: true);
        Directory.CreateDirectory(Path);
        File.WriteAllLines(System.IO.Path.Combine(Path, "config.ini"), configLines);
        return new ClientConfigService();
    }
}
