using NAudio.Wave;

namespace SELVILOR.App.Services;

/// <summary>
/// WAV → MP3 for the cloud light upload.
/// No MP3 encoder that runs on net48 without a native Windows DLL is served as a package (NAudio
/// only decodes MP3, and NAudio.Lame / Media Foundation need native Windows libraries), so the
/// encoding is done by the LAME command-line encoder: engines/lame/lame.exe in the data folder
/// when present, otherwise "lame" on the PATH (on Linux, Debian's lame package).
/// </summary>
internal static class WavToMp3Encoder
{
    private static readonly TimeSpan EncodeTimeout = TimeSpan.FromSeconds(60);

    /// <summary>Encodes at a constant <paramref name="bitrateKbps"/>; throws when no encoder is found or it fails.</summary>
    public static void EncodeToMp3(string wavPath, string mp3Path, int bitrateKbps)
    {
        var lame = FindEncoder()
            ?? throw new FileNotFoundException("No MP3 encoder: lame is neither in engines/lame nor on the PATH.");

        Directory.CreateDirectory(Path.GetDirectoryName(mp3Path)!);
        // The recorder writes float samples; LAME reads 16-bit PCM, so the samples are converted
        // into a temporary WAV first.
        var pcmPath = Path.Combine(Path.GetDirectoryName(mp3Path)!, Path.GetFileNameWithoutExtension(mp3Path) + ".pcm16.wav");
        try
        {
            using (var reader = new WaveFileReader(wavPath))
                WaveFileWriter.CreateWaveFile16(pcmPath, reader.ToSampleProvider());

            using var process = Process.Start(new ProcessStartInfo(
                lame,
                $"--quiet --cbr -b {bitrateKbps} \"{pcmPath}\" \"{mp3Path}\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            })!;
            var error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit((int)EncodeTimeout.TotalMilliseconds))
            {
                process.Kill();
                throw new TimeoutException("lame did not finish in time.");
            }

            if (process.ExitCode != 0 || !File.Exists(mp3Path))
                throw new InvalidOperationException($"lame failed (exit {process.ExitCode}): {error.Result.Trim()}");
        }
        finally
        {
            try { File.Delete(pcmPath); } catch { }
        }
    }

    private static string? FindEncoder()
    {
        var bundled = AppPaths.Resolve("./engines/lame/lame.exe");
        if (File.Exists(bundled))
            return bundled;

        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            if (string.IsNullOrWhiteSpace(dir))
                continue;
            foreach (var name in new[] { "lame", "lame.exe" })
            {
                var candidate = Path.Combine(dir.Trim(), name);
                if (File.Exists(candidate))
                    return candidate;
            }
        }

        return null;
    }
}
