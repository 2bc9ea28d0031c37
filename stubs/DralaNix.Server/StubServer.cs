// Stand-in for the product's account / billing / agent server (not the product's own server):
// the HTTP calls the app makes (client login/session calls, agent back office, developer temp key).
using System.Text.Json.Serialization;

namespace DralaNix.Server;

public sealed record LoginReq(string? Username, string? Password, bool Remember, string? Device);
public sealed record StartReq(string? Persona, int TtlSeconds);
public sealed record SessionReq(string? SessionId);
public sealed record SubReq(string? Username, string? Password);

/// <summary>Login and /me reply; /me has no token.</summary>
public sealed record AccountReply(
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Token,
    string Username, string Role, double Points, int Level, string PromoCode,
    bool CanCreateSubAgents, bool CanManageCustomers)
{
    public AccountReply(string? token, Account a) : this(token, a.Username, a.Role, a.Points, a.Level,
        a.PromoCode, a.CanCreateSubAgents, a.CanManageCustomers) { }
}

public static class StubServer
{
    /// <summary>Builds the server on url (e.g. http://127.0.0.1:0 for a free port; read app.Urls after StartAsync).</summary>
    public static WebApplication Build(string url, Store s)
    {
        var b = WebApplication.CreateBuilder();
        b.WebHost.UseUrls(url);
        b.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
        var app = b.Build();
        app.Use(async (ctx, next) =>
        {
            try { await next(ctx); }
            catch (Fail f)
            {
                ctx.Response.StatusCode = f.Status;
                await ctx.Response.WriteAsJsonAsync(new { error = f.Message, code = f.Code });
            }
        });

        // Every call runs under the store's lock; auth calls resolve the bearer token first.
        IResult Client(HttpContext c, Func<Account, object> f)
        {
            lock (s) return Results.Json(f(s.User(Store.Bearer(c.Request.Headers.Authorization))));
        }
        IResult Agent(HttpContext c, Func<Account, object> f) => Client(c, a =>
            a.Role == "agent" ? f(a) : throw new Fail(403, "not_agent", "只有代理账号可以使用代理后台。"));

        app.MapPost("/api/client/login", (LoginReq r) =>
        {
            lock (s)
            {
                var (token, a) = s.Login(r.Username?.Trim() ?? "", r.Password ?? "", r.Remember);
                return Results.Json(new AccountReply(token, a));
            }
        });
        app.MapGet("/api/client/me", (HttpContext c) => Client(c, a => new AccountReply(null, a)));
        app.MapPost("/api/client/logout", (HttpContext c) => Client(c, a =>
        {
            s.Logout(Store.Bearer(c.Request.Headers.Authorization));
            return new { };
        }));
        app.MapPost("/api/client/session/start", (HttpContext c, StartReq r) => Client(c, a =>
        {
            var x = s.Start(a, r.Persona ?? "");
            return new { sessionId = x.Id, temporaryApiKey = x.Key, points = a.Points };
        }));
        app.MapPost("/api/client/session/heartbeat", (HttpContext c, SessionReq r) => Client(c, a =>
        {
            var (used, stop) = s.Charge(a, r.SessionId, false);
            return new { points = a.Points, usedPoints = used, stop };
        }));
        app.MapPost("/api/client/session/stop", (HttpContext c, SessionReq r) => Client(c, a =>
        {
            s.Charge(a, r.SessionId, true);
            return new { points = a.Points };
        }));

        app.MapGet("/api/agent/overview", (HttpContext c) => Agent(c, a => new
        {
            a.Level, a.PromoCode, a.CanCreateSubAgents, a.CanManageCustomers, a.Rate,
            customers = s.Customers(a).Count(),
            subAgents = s.SubAgents(a).Count(),
            commission = new
            {
                payable = s.Commission(a, "available"), settled = s.Commission(a, "settled"),
                requested = s.Commission(a, "requested"), usdPerPoint = s.UsdPerPoint,
            },
        }));
        app.MapGet("/api/agent/customers", (HttpContext c) => Agent(c, a => new
        {
            customers = s.Customers(a).Select(x => new
            {
                x.Id, x.Username, balance = x.Points, x.Status, owner = x.Parent, x.LastUsed,
                totalTopup = x.Topups.Where(t => t.Kind == "topup").Sum(t => t.Delta),
            }).ToList(),
        }));
        app.MapGet("/api/agent/customers/{id:int}/records", (HttpContext c, int id) => Agent(c, a =>
        {
            var x = s.Customers(a).FirstOrDefault(x => x.Id == id) ?? throw new Fail(404, "not_found", "没有这个客户。");
            return new { customer = x.Username, topups = x.Topups, usage = x.Usage };
        }));
        app.MapGet("/api/agent/subagents", (HttpContext c) => Agent(c, a => new
        {
            subAgents = s.SubAgents(a).Select(x => new
            {
                x.Id, x.Username, x.Level, x.Rate,
                customers = s.Accounts.Count(k => k.Role == "customer" && k.Parent == x.Username),
                parent = x.Parent, x.Status, directChild = x.Parent == a.Username,
            }).ToList(),
        }));
        app.MapPost("/api/agent/subagents", (HttpContext c, SubReq r) => Agent(c, a =>
        {
            s.CreateSubAgent(a, r.Username?.Trim() ?? "", r.Password ?? "");
            return new { };
        }));
        app.MapGet("/api/agent/commissions", (HttpContext c) => Agent(c, a => new
        {
            rows = s.Commissions.Where(k => k.Agent == a.Username)
                .Select(k => new { k.Ts, k.Customer, k.BasePoints, k.Rate, k.Amount, k.Status }).ToList(),
        }));
        app.MapGet("/api/agent/payouts", (HttpContext c) => Agent(c, a => new
        {
            payouts = s.Payouts.Where(p => p.Agent == a.Username).OrderByDescending(p => p.Id)
                .Select(p => new { p.Id, p.CreatedAt, p.Amount, p.Usd, p.Status, p.AdminNote }).ToList(),
        }));
        app.MapPost("/api/agent/payouts", (HttpContext c) => Agent(c, a =>
        {
            var p = s.RequestPayout(a);
            return new { payout = new { p.Id, p.Amount, p.Usd }, message = $"提取申请 #{p.Id} 已提交，等待客服核对。" };
        }));

        // Developer temp key (TokenClient): no account behind it, so billing is unpaid: 0 remaining.
        app.MapPost("/api/dev/temp-key", () => Results.Json(new { key = "tk-" + Store.Hex(16), remaining = 0 }));
        return app;
    }
}
