// Stand-in for the product's account / billing / agent server (not the product's own server):
// the in-memory store behind it, seeded from seed.json. Every account starts at 0 points; the
// seed cannot set points (the setter is not public), only GivePoints, which a test calls, adds any.
using System.Security.Cryptography;
using System.Text.Json;

namespace DralaNix.Server;

/// <summary>An error reply: HTTP status plus { error, code }.</summary>
public sealed class Fail(int status, string code, string message) : Exception(message)
{
    public int Status => status;
    public string Code => code;
}

public sealed record Topup(long Ts, string Kind, double Delta, string? Note);
public sealed record Usage(long Started, double Points, double Seconds, string? Persona);

public sealed class Account
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Role { get; set; } = "customer";
    public double Points { get; internal set; }
    public int Level { get; set; }
    public string PromoCode { get; set; } = "";
    public bool CanCreateSubAgents { get; set; }
    public bool CanManageCustomers { get; set; }
    public double Rate { get; set; } = 0.1;
    public string? Parent { get; set; }
    public string Status { get; set; } = "active";
    public long? LastUsed { get; set; }
    public List<Topup> Topups { get; set; } = new();
    public List<Usage> Usage { get; set; } = new();
}

public sealed class Commission
{
    public string Agent { get; set; } = "";
    public long Ts { get; set; }
    public string Customer { get; set; } = "";
    public double BasePoints { get; set; }
    public double Rate { get; set; }
    public double Amount { get; set; }
    public string Status { get; set; } = "available";
}

public sealed class Payout
{
    public int Id { get; set; }
    public string Agent { get; set; } = "";
    public long CreatedAt { get; set; }
    public double Amount { get; set; }
    public double Usd { get; set; }
    public string Status { get; set; } = "pending";
    public string? AdminNote { get; set; }
}

public sealed class Session(string user, string persona, DateTimeOffset now)
{
    public string Id { get; } = "s-" + Store.Hex(8);
    public string Key { get; } = "tk-" + Store.Hex(16);
    public string User => user;
    public string Persona => persona;
    public DateTimeOffset Started { get; } = now;
    public DateTimeOffset LastCharge { get; set; } = now;
    public double Used { get; set; }
}

public sealed class Store
{
    public const double PerMinute = 30;
    public double UsdPerPoint { get; set; } = 0.01;
    public List<Account> Accounts { get; set; } = new();
    public List<Commission> Commissions { get; set; } = new();
    public List<Payout> Payouts { get; set; } = new();
    private readonly Dictionary<string, (string User, DateTimeOffset Expires)> _tokens = new();
    private readonly Dictionary<string, Session> _sessions = new();
    private TimeSpan _skew;

    public static Store Load(string? path = null) => JsonSerializer.Deserialize<Store>(
        File.ReadAllText(path ?? Path.Combine(AppContext.BaseDirectory, "seed.json")),
        new JsonSerializerOptions(JsonSerializerOptions.Web) { ReadCommentHandling = JsonCommentHandling.Skip })!;

    public static string Hex(int bytes) => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(bytes));

    private DateTimeOffset Now => DateTimeOffset.UtcNow + _skew;

    /// <summary>The only way an account gets points (tests call it in-process).</summary>
    public void GivePoints(string username, double points) { lock (this) Find(username)!.Points += points; }

    /// <summary>Moves the store's clock forward (session charges, token expiry).</summary>
    public void Advance(TimeSpan by) { lock (this) _skew += by; }

    private Account? Find(string username) => Accounts.FirstOrDefault(a => a.Username == username);

    public (string Token, Account Account) Login(string username, string password, bool remember)
    {
        var a = Find(username);
        if (a == null || a.Password != password) throw new Fail(401, "bad_login", "账号或密码错误。");
        if (a.Status != "active") throw new Fail(403, "frozen", "账号已冻结，请联系客服。");
        var token = "lj_" + Hex(16);
        _tokens[token] = (a.Username, Now + (remember ? TimeSpan.FromDays(30) : TimeSpan.FromDays(1)));
        return (token, a);
    }

    public static string Bearer(string? header) => header is { } h && h.StartsWith("Bearer ") ? h[7..] : "";

    public Account User(string token)
    {
        if (!_tokens.TryGetValue(token, out var t)) throw new Fail(401, "no_session", "请先登录。");
        if (t.Expires <= Now)
        {
            _tokens.Remove(token);
            throw new Fail(401, "session_expired", "登录已过期，请重新登录。");
        }
        var a = Find(t.User)!;
        if (a.Status != "active") throw new Fail(403, "frozen", "账号已冻结，请联系客服。");
        return a;
    }

    public void Logout(string token) => _tokens.Remove(token);

    public Session Start(Account a, string persona)
    {
        if (a.Points < PerMinute * 2) throw new Fail(402, "no_points", "积分不足 2 分钟，请先充值。");
        var s = new Session(a.Username, persona, Now);
        _sessions[s.Id] = s;
        return s;
    }

    /// <summary>Charges 30 points a minute since the last charge; ends the session on stop or at 0.</summary>
    public (double Used, bool Stop) Charge(Account a, string? sessionId, bool end)
    {
        if (!_sessions.TryGetValue(sessionId ?? "", out var s) || s.User != a.Username)
            throw new Fail(404, "unknown_session", "会话不存在或已结束。");
        var now = Now;
        var cost = Math.Min(a.Points, (now - s.LastCharge).TotalMinutes * PerMinute);
        a.Points -= cost;
        s.Used += cost;
        s.LastCharge = now;
        bool stop = a.Points <= 0;
        if (stop || end)
        {
            _sessions.Remove(s.Id);
            a.Usage.Insert(0, new Usage(s.Started.ToUnixTimeSeconds(), s.Used, (now - s.Started).TotalSeconds, s.Persona));
            a.LastUsed = now.ToUnixTimeSeconds();
        }
        return (s.Used, stop);
    }

    /// <summary>Every agent below this one (children, grandchildren, …).</summary>
    public IEnumerable<Account> SubAgents(Account a) => Accounts
        .Where(x => x.Role == "agent" && x.Parent == a.Username).SelectMany(x => SubAgents(x).Prepend(x));

    /// <summary>Customers of this agent and of its sub-agents.</summary>
    public IEnumerable<Account> Customers(Account a)
    {
        var owners = SubAgents(a).Select(x => x.Username).Append(a.Username).ToHashSet();
        return Accounts.Where(x => x.Role == "customer" && x.Parent != null && owners.Contains(x.Parent));
    }

    /// <summary>Commission rows are "settled", "requested" or (anything else) "available".</summary>
    private IEnumerable<Commission> Rows(Account a, string status) => Commissions.Where(c =>
        c.Agent == a.Username && (c.Status is "settled" or "requested" ? c.Status : "available") == status);

    public double Commission(Account a, string status) => Rows(a, status).Sum(c => c.Amount);

    public void CreateSubAgent(Account a, string username, string password)
    {
        if (!a.CanCreateSubAgents) throw new Fail(403, "not_allowed", "三级代理不能再开下级代理。");
        if (username.Length == 0 || password.Length == 0) throw new Fail(400, "bad_input", "请填写下级代理的账号和密码。");
        if (Find(username) != null) throw new Fail(409, "exists", "这个账号已经存在。");
        Accounts.Add(new Account
        {
            Id = Accounts.Max(x => x.Id) + 1, Username = username, Password = password, Role = "agent",
            Level = a.Level + 1, PromoCode = Hex(4).ToUpperInvariant(), CanCreateSubAgents = a.Level + 1 < 3,
            CanManageCustomers = true, Parent = a.Username,
        });
    }

    public Payout RequestPayout(Account a)
    {
        if (Payouts.Any(p => p.Agent == a.Username && p.Status == "pending"))
            throw new Fail(409, "payout_pending", "已有一笔提取申请在核对中，请等它处理完。");
        var amount = Commission(a, "available");
        if (amount <= 0) throw new Fail(409, "nothing_payable", "暂无可提取的佣金。");
        foreach (var c in Rows(a, "available")) c.Status = "requested";
        var p = new Payout
        {
            Id = Payouts.Select(x => x.Id).DefaultIfEmpty().Max() + 1, Agent = a.Username,
            CreatedAt = Now.ToUnixTimeSeconds(), Amount = amount, Usd = Math.Round(amount * UsdPerPoint, 2),
        };
        Payouts.Add(p);
        return p;
    }
}
