namespace DralaNix.Win.Core;

/// <summary>
/// Developer mode only: asks the temp-key service for a tk- key. No login and no server session;
/// billing stays local. Failures surface as AuthException, as for the account server.
/// </summary>
public static class TokenClient
{
    public sealed record Issued(string Key, int? Remaining);

    public static async Task<Issued> IssueAsync(string backendUrl)
    {
        var j = await new AuthClient(backendUrl.Trim()).CallAsync(HttpMethod.Post, "/api/dev/temp-key", new { }, auth: false);
        var key = j["key"]?.GetValue<string>() ?? "";
        // Same rule as AuthClient.StartSessionAsync: only a temporary key is taken.
        if (!key.StartsWith("tk-"))
            throw new AuthException(502, "bad_key", "临时密钥服务返回的不是临时密钥，已拒绝。");
        return new Issued(key, j["remaining"]?.GetValue<int>());
    }
}
