/*
 * Talks to the client HTTP API for login, account info and paid sessions. Every request goes
 * through CallAsync. It adds the device id, the build hash once known and, for authenticated
 * calls, the bearer token. It turns transport failures and non-2xx replies into AuthException with
 * a scrubbed message. LoginAsync stores the token that later calls reuse, LogoutAsync clears it,
 * and the session methods take the id returned by StartSessionAsync.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DralaNix.Win.Core;

public sealed class AuthClient
{
    /// <summary>
    /// One client is shared by all instances; hitting the 15-second timeout raises
    /// TaskCanceledException, which CallAsync reports as a network error.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    public string BaseUrl { get; set; }
    public string? Token { get; set; }

    public AuthClient(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
    }

    public async Task<JsonNode> CallAsync(HttpMethod method, string path, object? body = null, bool auth = true)
    {
        // Checked before any request is built, so a base URL on port 8787 fails with status 0 and
        // code bad_server.
        if (BaseUrl.Contains(":8787"))
            throw new AuthException(0, "bad_server", "不能使用 8787 端口。");
        using var req = new HttpRequestMessage(method, BaseUrl + path);
        req.Headers.Add("X-LJ-Device", DeviceBinding.DeviceId);
        var build = Integrity.BuildId;
        // BuildId stays empty until the background executable hash finishes, so early requests go
        // out without this header.
        if (!string.IsNullOrEmpty(build)) req.Headers.Add("X-LJ-Build", build);
        if (auth && Token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (body != null) req.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        int status;
        string content;
        try
        {
            using var resp = await Http.SendAsync(req);
            status = (int)resp.StatusCode;
            content = await resp.Content.ReadAsStringAsync();
        }
        catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException)
        {
            throw new AuthException(0, "network", "连不上灵镜服务器，请检查网络后再试。");
        }
        // An empty body becomes an empty object. An unparsable one leaves json null, so an error
        // falls back to the status text and a success returns an empty object whose fields read as
        // defaults.
        JsonNode? json = null;
        try
        {
            json = string.IsNullOrWhiteSpace(content) ? new JsonObject() : JsonNode.Parse(content);
        }
        catch (JsonException) { }
        if (status is < 200 or >= 300)
        {
            // Example: a 403 with no error field gives a message naming 403 and the code "error".
            var text = json?["error"]?.GetValue<string>() ?? $"服务器返回 {status}。";
            throw new AuthException(status, json?["code"]?.GetValue<string>() ?? "error", Brand.Scrub(text));
        }
        return json ?? new JsonObject();
    }

    private static double Num(JsonNode? n) => n?.AsValue().GetValue<double>() ?? 0;

    public async Task<LoginResult> LoginAsync(string username, string password, bool remember)
    {
        var j = await CallAsync(HttpMethod.Post, "/api/client/login",
            new { username, password, remember, device = DeviceBinding.DeviceId }, auth: false);
        var token = j["token"]?.GetValue<string>() ?? "";
        // The token must carry the lj_ prefix; otherwise Token is left unchanged and a 502
        // bad_reply is thrown.
        if (!token.StartsWith("lj_"))
            throw new AuthException(502, "bad_reply", "服务器返回的登录信息不完整。");
        Token = token;
        return Parse(j, token);
    }

    /// <summary>
    /// Absent fields fall back to empty strings, role customer, zero points and false flags; a
    /// level of 3.7 is truncated to 3.
    /// </summary>
    private static LoginResult Parse(JsonNode j, string token) => new(
        Token: token,
        Username: j["username"]?.GetValue<string>() ?? "",
        Role: j["role"]?.GetValue<string>() ?? "customer",
        Points: Num(j["points"]),
        Level: j["level"] != null ? (int)Num(j["level"]) : 0,
        PromoCode: j["promoCode"]?.GetValue<string>() ?? "",
        CanCreateSubAgents: j["canCreateSubAgents"]?.GetValue<bool>() ?? false,
        CanManageCustomers: j["canManageCustomers"]?.GetValue<bool>() ?? false);

    public async Task<LoginResult> MeAsync() => Parse(await CallAsync(HttpMethod.Get, "/api/client/me"), Token ?? "");

    public async Task LogoutAsync()
    {
        // Server or network failures are swallowed so the local token is dropped either way.
        try { await CallAsync(HttpMethod.Post, "/api/client/logout", new { }); } catch { }
        Token = null;
    }

    public async Task<SessionStart> StartSessionAsync(string persona)
    {
        // ttlSeconds 86400 asks for a 24-hour key; a reply key not starting with tk- is refused
        // rather than returned.
        var j = await CallAsync(HttpMethod.Post, "/api/client/session/start", new { persona, ttlSeconds = 86400 });
        var key = j["temporaryApiKey"]?.GetValue<string>() ?? "";
        if (!key.StartsWith("tk-"))
            throw new AuthException(502, "bad_key", "服务器返回的不是临时密钥，已拒绝。");
        return new SessionStart(j["sessionId"]?.GetValue<string>() ?? "", key, Num(j["points"]));
    }

    public async Task<Beat> HeartbeatAsync(string sessionId)
    {
        var j = await CallAsync(HttpMethod.Post, "/api/client/session/heartbeat", new { sessionId });
        return new Beat(Num(j["points"]), Num(j["usedPoints"]), j["stop"]?.GetValue<bool>() ?? false);
    }

    public async Task<double> StopSessionAsync(string sessionId)
    {
        var j = await CallAsync(HttpMethod.Post, "/api/client/session/stop", new { sessionId });
        return Num(j["points"]);
    }
}
