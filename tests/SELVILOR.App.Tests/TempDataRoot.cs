using SELVILOR.App.Config;

namespace SELVILOR.App.Tests;

/// <summary>
/// Points the program's data root at a temp folder for one test and puts the real one back after
/// it; the classes that use it share the "DataRoot" collection, since the store is static.
/// </summary>
public abstract class TempDataRoot : IDisposable
{
    private readonly IDataRootStore _savedStore = DataRootSettings.Store;
    protected readonly string _temp = Path.Combine(Path.GetTempPath(), "selvilor-tests-" + Guid.NewGuid().ToString("N"));

    protected TempDataRoot(string rootName = "data")
    {
        DataRootSettings.Store = new DataRootSettings.PointerFileStore(Path.Combine(_temp, "pointer", "data-root.txt"));
        AppPaths.ConfigureDataRoot(Path.Combine(_temp, rootName));
    }

    public virtual void Dispose()
    {
        DataRootSettings.Store = _savedStore;
        if (Directory.Exists(_temp))
            Directory.Delete(_temp, recursive: true);
    }
}
