namespace DralaNix.Win.Core;

/// <summary>
/// Which server and temp-key service addresses the app accepts: a complete http:// or https://
/// address. Local addresses pass here; ServerConfig.Save refuses them separately.
/// </summary>
public static class BackendRules
{
    public static bool IsAllowed(string url, out string reason)
    {
        reason = "";
        if (string.IsNullOrWhiteSpace(url)) { reason = "请先填写服务地址。"; return false; }
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) ||
            (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp) || u.Host.Length == 0)
        {
            reason = "地址格式不对，请填写完整地址（形如 https://api.example.com）。";
            return false;
        }
        return true;
    }
}
