/*
 * Points the local data folder (XDG_DATA_HOME on Linux, LocalApplicationData in .NET) at a new
 * empty temporary folder, so each test starts with empty stores.
 */
namespace FenbeRo.Tests;

public abstract class LocalDataFolder : IDisposable
{
    protected LocalDataFolder()
    {
        DataFolder = Path.Combine(Path.GetTempPath(), "fenbero-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(DataFolder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataFolder);
    }

    protected string DataFolder { get; }

    public void Dispose()
    {
        try
        {
            Directory.Delete(DataFolder, true);
        }
        catch (IOException)
        {
        }
    }
}
