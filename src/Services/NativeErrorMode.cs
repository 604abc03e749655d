/*
 * Turns off Windows critical-error and open-file error dialogs for the process and returns a
 * disposable that puts the previous error mode back.
 */
using System.Runtime.InteropServices;

namespace SELVILOR.App.Services;

internal static class NativeErrorMode
{
    private const uint SemFailCriticalErrors = 0x0001;
    private const uint SemNoOpenFileErrorBox = 0x8000;

    [DllImport("kernel32.dll")]
    private static extern uint SetErrorMode(uint uMode);

    public static IDisposable SuppressCriticalErrorDialogs()
    {
        var previous = SetErrorMode(SemFailCriticalErrors | SemNoOpenFileErrorBox);
        return new Restore(previous);
    }

    private sealed class Restore : IDisposable
    {
        private readonly uint _previous;
        private bool _disposed;

        public Restore(uint previous) => _previous = previous;

        public void Dispose()
        {
            // A second Dispose does nothing, so it cannot replace a mode set after the first
            // restore.
            if (_disposed) return;
            _disposed = true;
            _ = SetErrorMode(_previous);
        }
    }
}
