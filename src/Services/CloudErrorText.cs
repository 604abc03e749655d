using System.Net;
using System.Net.Sockets;
using SELVILOR.App.Localization;

namespace SELVILOR.App.Services;

/// <summary>User-facing text for the cloud's error codes, and telling a network failure from the rest.</summary>
public static class CloudErrorText
{
    /// <summary>
    /// The server's code ("rate_limited", "license_expired", "HTTP 503", …) as a sentence in the
    /// interface language: error_cloud_&lt;code&gt; or the licence caption of the same name, a few
    /// other spellings mapped onto those. An unknown code is returned as it is.
    /// </summary>
    public static string Describe(string? error)
    {
        var code = error?.Trim() ?? "";
        var key = code switch
        {
            "" or "empty" or "cloud_light_empty" => "error_cloud_gemini_empty",
            "truncated" or "cloud_light_truncated" => "error_cloud_light_truncated",
            "blocked" or "safety" => "error_cloud_gemini_blocked",
            "HTTP 429" => "error_cloud_rate_limited",
            "HTTP 502" or "HTTP 503" or "HTTP 504" => "error_cloud_server_busy",
            _ when code.StartsWith("license_", StringComparison.Ordinal) => code,
            _ => "error_cloud_" + code,
        };

        var text = Lang.T(key);
        // Lang.T gives the key back when it has no such text.
        return text == key ? code : text;
    }

    /// <summary>
    /// True when the request never got an answer: the connection could not be made or broke
    /// (anywhere in the inner exceptions). HTTP error statuses are answers and do not count.
    /// </summary>
    public static bool IsNetworkFailure(Exception ex)
    {
        for (var e = ex; e is not null; e = e.InnerException)
        {
            if (e is HttpRequestException or WebException or SocketException)
                return true;
            if (e is AggregateException aggregate && aggregate.InnerExceptions.Any(IsNetworkFailure))
                return true;
        }

        return false;
    }
}
