namespace ErgoWatchPro.Tests;

/// <summary>
/// LocalApplicationData follows XDG_DATA_HOME on Linux, a process-wide variable: every test that
/// points it at its own fresh folder runs in this one collection, never alongside another.
/// </summary>
[CollectionDefinition("AppData", DisableParallelization = true)]
public sealed class AppDataCollection;

public abstract class AppDataFolder : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("ergowatch-").FullName;

    protected AppDataFolder() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);

    /// <summary>Guards the user's real data: a service whose folder is elsewhere fails the test.</summary>
    protected string Inside(string serviceFolder)
    {
        Assert.StartsWith(Root, serviceFolder);
        return serviceFolder;
    }

    public void Dispose() => Directory.Delete(Root, true);
}
