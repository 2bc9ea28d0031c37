namespace DralaNix.Win.Core;

/// <summary>
/// Developer mode only: asks the temp-key service for a temporary key. No login and no server session;
/// billing stays local. Failures surface as AuthException, as for the account server.
/// </summary>
public static class TokenClient
{
    public sealed record Issued(string Key, int? Remaining);

    public static async Task<Issued> IssueAsync(string backendUrl)
    {
        var j = await new AuthClient(backendUrl.Trim()).CallAsync(HttpMethod.Post, "/api/dev/temp-key", new { }, auth: false);
        return new Issued(j["key"]?.GetValue<string>() ?? "", j["remaining"]?.GetValue<int>());
    }
}
