/*
 * Estimates how many bytes a bootstrap download needs, compares that with free space on the target
 * path's drive, and turns bootstrap exceptions into localized messages. Exceptions are classified
 * by walking the inner-exception chain for disk-full or TLS signs. The two plan records at the end
 * are the inputs to the estimators.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using SELVILOR.App.Config;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

internal static class BootstrapDiskSpace
{
    /// <summary>
    /// Sizes are decimal bytes, and every estimate starts from this 1 GB buffer. A plan needing
    /// both whisper parts and the llama engine, with no missing models, needs 1,000,000,000 +
    /// 120,000,000 + 834,000,000 + 150,000,000 = 2,104,000,000 bytes, shown as "2.1".
    /// </summary>
    public const long SafetyBufferBytes = 1_000_000_000;
    public const long WhisperEngineBytes = 120_000_000;
    public const long WhisperModelBytes = 834_000_000;
    public const long LlamaEngineBytes = 150_000_000;

    public static long EstimateFullBootstrapBytes(BootstrapPlan plan)
    {
        long required = SafetyBufferBytes;
        if (plan.NeedsWhisperEngine)
            required += WhisperEngineBytes;
        if (plan.NeedsWhisperModel)
            required += WhisperModelBytes;
        if (plan.NeedsLlamaEngine)
            required += LlamaEngineBytes;
        // Each missing model adds its typical download size; an empty list adds nothing beyond the
        // fixed parts.
        foreach (var model in plan.MissingLlmModels)
            required += model.TypicalDownloadBytes;
        return required;
    }

    public static long EstimateSelectedLocalModelBytes(SelectedLocalModelPlan plan)
    {
        long required = SafetyBufferBytes;
        if (plan.NeedsLlamaEngine)
            required += LlamaEngineBytes;
        // The model's size counts only when NeedsModel is set, so an engine-only plan costs buffer
        // plus engine.
        if (plan.NeedsModel)
            required += plan.Model.TypicalDownloadBytes;
        return required;
    }

    /// <summary>
    /// Returns null when free space is at least the requirement (equality passes). Returns the
    /// unavailable message when the drive cannot be read.
    /// </summary>
    public static string? TryBuildInsufficientSpaceMessage(long requiredBytes, string targetDirectory)
    {
        if (!TryGetAvailableBytes(targetDirectory, out var freeBytes, out var displayRoot))
            return Lang.T("bootstrap_disk_unavailable", displayRoot);

        if (freeBytes >= requiredBytes) return null;
        return Lang.T("bootstrap_disk_space_insufficient", FormatGb(requiredBytes), FormatGb(freeBytes), targetDirectory, displayRoot);
    }

    public static string MapBootstrapException(Exception ex, long requiredBytes, string targetDirectory)
    {
        if (IsDiskFull(ex))
        {
            // The result is ignored; if the lookup fails, free space stays 0 and the message shows
            // "0.0" with the target directory as its root.
            TryGetAvailableBytes(targetDirectory, out var freeBytes, out var displayRoot);
            return Lang.T("bootstrap_disk_full", FormatGb(requiredBytes), FormatGb(freeBytes), targetDirectory, displayRoot);
        }

        // Disk-full is tested first, so a chain showing both disk-full and TLS signs yields the
        // disk-full message.
        if (IsSslOrTlsError(ex))
            return Lang.T("bootstrap_ssl_failed", DescribeExceptionChain(ex));

        return ex.Message;
    }

    /// <summary>True when the exception chain indicates TLS/SSL handshake or certificate failure.</summary>
    internal static bool IsSslOrTlsError(Exception ex)
    {
        // Walks from the outer exception to the innermost. Matching is a case-insensitive
        // substring test, so any message merely containing "certificate" counts.
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (current is System.Security.Authentication.AuthenticationException)
                return true;

            var message = current.Message;
            if (message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("TLS", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("certificate", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("secure channel", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static string DescribeExceptionChain(Exception ex)
    {
        var parts = new List<string>();
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            if (!string.IsNullOrWhiteSpace(current.Message))
                parts.Add(current.Message.Trim());
        }

        // Distinct drops repeated messages; outer "A", inner "B", innermost "A" gives "A -> B". If
        // every message is blank, the outer type name is used.
        return parts.Count > 0 ? string.Join(" -> ", parts.Distinct()) : ex.GetType().Name;
    }

    private static bool TryGetAvailableBytes(string targetDirectory, out long freeBytes, out string displayRoot)
    {
        freeBytes = 0;
        displayRoot = targetDirectory;
        try
        {
            // A relative path resolves against the current directory; "D:\data\models" has root
            // "D:\". Until this succeeds, displayRoot keeps the raw target directory.
            var full = Path.GetFullPath(targetDirectory);
            displayRoot = Path.GetPathRoot(full) ?? full;
            var drive = new DriveInfo(displayRoot);
            if (!drive.IsReady)
                return false;
            freeBytes = drive.AvailableFreeSpace;
            // Drops the trailing backslash for display, turning "C:\" into "C:".
            displayRoot = drive.Name.TrimEnd('\\');
            return true;
        }
        catch
        {
            // Any failure, including an invalid path or unknown drive, is reported as unavailable
            // rather than thrown.
            return false;
        }
    }

    private static bool IsDiskFull(Exception ex)
    {
        for (Exception? current = ex; current != null; current = current.InnerException)
        {
            // HResults are checked only on IOException, while message phrases are checked on every
            // exception in the chain.
            if (current is IOException io && IsDiskFullHResult(io.HResult))
                return true;

            var message = current.Message;
            if (message.Contains("not enough space", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("disk full", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("nincs elég hely", StringComparison.OrdinalIgnoreCase) ||
                message.Contains("insufficient disk space", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Two fixed HResult values are treated as disk full.
    /// </summary>
    private static bool IsDiskFullHResult(int hresult) =>
        hresult == unchecked((int)0x80070070) || hresult == unchecked((int)0x80070027);

    /// <summary>
    /// Decimal gigabytes with one invariant-culture decimal; 834,000,000 bytes gives "0.8".
    /// </summary>
    private static string FormatGb(long bytes) => (bytes / 1_000_000_000.0).ToString("0.0", CultureInfo.InvariantCulture);
}

internal sealed record BootstrapPlan(
    bool NeedsWhisperEngine,
    bool NeedsWhisperModel,
    bool NeedsLlamaEngine,
    IReadOnlyList<LocalLlmModelDefinition> MissingLlmModels);

internal sealed record SelectedLocalModelPlan(
    bool NeedsLlamaEngine,
    bool NeedsModel,
    LocalLlmModelDefinition Model);
