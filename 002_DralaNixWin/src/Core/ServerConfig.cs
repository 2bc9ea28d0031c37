/*
 * Chooses the backend origin. The first candidate that is non-blank and passes
 * BackendRules.IsAllowed wins, trimmed and without a trailing slash; otherwise the shipped
 * constant is used. Save validates and writes the per-user server.url.
 */
namespace DralaNix.Win.Core;

/// <summary>
/// Where the customer's app talks.
///
/// Order: environment → saved value → file beside the exe → shipped default.
/// </summary>
public static class ServerConfig
{
    private const string ShippedApiOrigin = "https://api.service.example";

    public static string Resolve(string? settingsDir = null)
    {
        // Example: with the variable unset and a saved file holding a 192.168.x.x address, that
        // entry becomes null and the file beside the exe is tried next.
        foreach (var v in new[]
        {
            Environment.GetEnvironmentVariable("DRALANIX_SERVER"),
            // An old saved file that points at a local address must not outrank the shipped default.
            IgnoreLegacyLocal(ReadFile(Path.Combine(settingsDir ?? AppSettings.DefaultDir, "server.url"))),
            ReadFile(Path.Combine(AppContext.BaseDirectory, "server.url")),
        })
            if (!string.IsNullOrWhiteSpace(v) && BackendRules.IsAllowed(v, out _))
                return v.Trim().TrimEnd('/');
        return ShippedApiOrigin;
    }

    public static bool IsLegacyLocal(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u))
            return false;
        var host = u.Host.ToLowerInvariant();
        // Blank or non-absolute input is not local; both bracketed and bare loopback IPv6 forms
        // are matched.
        return host.StartsWith("192.168.") || host.StartsWith("127.") || host == "localhost" ||
               host == "[::1]" || host == "::1";
    }

    private static string? IgnoreLegacyLocal(string? v) => IsLegacyLocal(v) ? null : v;

    public static bool Save(string url, out string error, string? settingsDir = null)
    {
        // The rules are checked before the local-address refusal, so a URL failing both reports
        // the rules' reason.
        if (!BackendRules.IsAllowed(url, out var reason)) { error = reason; return false; }
        if (IsLegacyLocal(url))
        {
            error = "内网/本机地址已不再支持，请填写正式服务器地址（形如 https://api.example.com）。";
            return false;
        }
        try
        {
            var dir = settingsDir ?? AppSettings.DefaultDir;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "server.url"), url.Trim().TrimEnd('/'));
            error = "";
            return true;
        }
        catch (Exception e) { error = "保存失败：" + e.Message; return false; }
    }

    private static string? ReadFile(string path)
    {
        // A missing or unreadable file counts as no value, so Resolve moves on to the next
        // candidate.
        try { return File.Exists(path) ? File.ReadAllText(path).Trim() : null; }
        catch { return null; }
    }
}
