/*
 * Reads an optional configured data root path and stores a new one.
 */
using System.Runtime.Versioning;
using Microsoft.Win32;

namespace SELVILOR.App.Config;

internal interface IDataRootStore
{
    string? TryGetConfiguredRoot();

    void SetConfiguredRoot(string root);
}
