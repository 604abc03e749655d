/*
 * Points AppPaths at a throwaway pointer file so that the data-root choice, the folders under it,
 * logging and migration can be checked without touching real settings. The constructor swaps the
 * static DataRootSettings.Store and Dispose puts the saved one back. Because that store is
 * process-wide, the class sits in the DataRoot collection, whose tests xUnit does not run in
 * parallel with each other.
 */
using SELVILOR.App.Config;

namespace SELVILOR.App.Tests;

/// <summary>Each test points the data root at its own temp folder through a pointer file there.</summary>
[Collection("DataRoot")]
public sealed class DataRootTests : IDisposable
{
    /// <summary>
    /// Field initialisers run before the constructor body, so this captures the store in use before
    /// the swap, and Dispose can restore it.
    /// </summary>
    private readonly IDataRootStore _savedStore = DataRootSettings.Store;
    private readonly string _temp = Path.Combine(Path.GetTempPath(), "selvilor-tests-" + Guid.NewGuid().ToString("N"));
    private readonly string _pointer;

    public DataRootTests()
    {
        // The pointer lives in its own subfolder apart from the chosen roots. Nothing creates it
        // up front, so each test starts with no choice made.
        _pointer = Path.Combine(_temp, "pointer", "data-root.txt");
        DataRootSettings.Store = new DataRootSettings.PointerFileStore(_pointer);
    }

    public void Dispose()
    {
        DataRootSettings.Store = _savedStore;
        if (Directory.Exists(_temp))
            Directory.Delete(_temp, recursive: true);
    }

    [Fact]
    public void Without_a_choice_the_default_root_is_used_and_a_choice_is_kept_for_the_next_start()
    {
        // With no pointer file yet, a selection is needed and DataRoot falls back to the default
        // root.
        Assert.True(AppPaths.NeedsDataRootSelection);
        Assert.Equal(DataRootSettings.GetDefaultRoot(), AppPaths.DataRoot);

        var chosen = Path.Combine(_temp, "chosen");
        AppPaths.ConfigureDataRoot(chosen);

        Assert.False(AppPaths.NeedsDataRootSelection);
        // Matching with a trailing separator shows that DataRoot is a folder inside the chosen
        // path, not the path itself.
        Assert.StartsWith(chosen + Path.DirectorySeparatorChar, AppPaths.DataRoot);
        // A new store over the same pointer path reads back the chosen folder, as the next start
        // would.
        Assert.Equal(chosen, new DataRootSettings.PointerFileStore(_pointer).TryGetConfiguredRoot());
    }

    [Fact]
    public void Data_folders_and_the_log_are_created_under_the_chosen_root()
    {
        AppPaths.ConfigureDataRoot(Path.Combine(_temp, "chosen"));
        var root = AppPaths.DataRoot;
        // Logs, Temp, Models and UserData all sit directly under DataRoot.
        Assert.All(new[] { AppPaths.Logs, AppPaths.Temp, AppPaths.Models, AppPaths.UserData },
            dir => Assert.Equal(root, Path.GetDirectoryName(dir)));
        // A relative ./models resolves to the same Models folder.
        Assert.Equal(AppPaths.Models, AppPaths.Resolve("./models"));

        AppLogger.Info("hello");

        // The log goes to logs/wf.log under the root, with each line tagged [INFO].
        Assert.Contains("[INFO] hello", File.ReadAllText(Path.Combine(root, "logs", "wf.log")));
    }

    [Fact]
    public void Migration_moves_the_old_data_folder_into_the_new_root()
    {
        AppPaths.ConfigureDataRoot(Path.Combine(_temp, "chosen"));
        var oldRoot = Path.Combine(_temp, "old");
        var newRoot = Path.Combine(_temp, "new");
        Directory.CreateDirectory(Path.Combine(oldRoot, "models"));
        File.WriteAllText(Path.Combine(oldRoot, "config.yaml"), "config");
        File.WriteAllText(Path.Combine(oldRoot, "models", "m.bin"), "model");

        // TryMoveUserData returns true after moving top-level files and nested folders and
        // removing the old root entirely.
        Assert.True(DataRootMigration.TryMoveUserData(oldRoot, newRoot));

        Assert.Equal("config", File.ReadAllText(Path.Combine(newRoot, "config.yaml")));
        Assert.Equal("model", File.ReadAllText(Path.Combine(newRoot, "models", "m.bin")));
        Assert.False(Directory.Exists(oldRoot));
    }
}
