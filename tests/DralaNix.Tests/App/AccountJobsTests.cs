/*
 * These tests drive MainViewModel only through Execute with command tags, against a server started
 * per test by TestEnv.StartServerAsync, which also hands back its in-process store. The tests
 * change that store directly (GivePoints, Advance, CreateSubAgent) to reach states the app itself
 * cannot make. Commands run fire-and-forget, so each test polls for a visible property through
 * Until before asserting. SignIn and Agent build on Until: one types credentials and presses
 * login, the other also waits for the agent data that login fetches.
 */
using System.Diagnostics;
using Avalonia.Headless.XUnit;
using DralaNix.Win;
using DralaNix.Win.Core;
using DralaNix.Win.ViewModels;
using Xunit;

namespace DralaNix.Tests;

/// <summary>
/// Sign-in and out, the server address, connect up to the cloud and the agent back office (jobs A2, A3,
/// A6, A10): MainViewModel.Execute with the tags MainWindow routes, over AuthClient, against the server
/// stand-in.
/// </summary>
public class AccountJobsTests
{
    /// <summary>
    /// An address the tests expect no server to answer on. The refusal case expects the can't-reach
    /// message naming it, and the server-address test starts from it.
    /// </summary>
    const string Closed = "http://127.0.0.1:9";

    static MainViewModel Vm(string url) =>
        new(AppSettings.Load(), new PersonaLibrary(null, DemoData.Seed()), auth: new AuthClient(url));

    /// <summary>Waits up to 5 s for the visible result of a fire-and-forget command.</summary>
    static async Task Until(Func<bool> done)
    {
        // done is checked before each 20 ms delay, so a result that is already there costs no
        // wait. Once 5 s pass with done still false, the assert fails the test with "timed out".
        for (var sw = Stopwatch.StartNew(); !done(); await Task.Delay(20))
            Assert.True(sw.Elapsed < TimeSpan.FromSeconds(5), "timed out");
    }

    /// <summary>Types into the login fields and presses 登录 (cmd:dologin); returns when the reply is in.</summary>
    static async Task SignIn(MainViewModel vm, string user, string password)
    {
        vm.LoginUser = user;
        vm.LoginPassword = password;
        vm.Execute("cmd:dologin");
        // It waits only for LoginBusy to clear and checks no outcome, so both the refusal cases
        // and the successful sign-ins use it.
        await Until(() => !vm.LoginBusy);
    }

    /// <summary>Signs the seeded agent in and waits for the agent data that login loads in the background.</summary>
    static async Task<MainViewModel> Agent(string url)
    {
        var vm = Vm(url);
        await SignIn(vm, "huaxing_dl2", "agent-pass");
        await Until(() => vm.AgentCommissions.Count > 0);
        return vm;
    }

    [AvaloniaFact]
    public async Task Login_shows_the_account_its_role_and_balance()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        // Points are given before sign-in because the app reads the balance from the login reply.
        // 1234.4 shows as "1,234", and 1234.4 / 30 = 41.1 gives 41 remaining minutes.
        store.GivePoints("zhang_wei", 1234.4);
        var vm = Vm(url);

        // The padded name still ends up as AccountName zhang_wei.
        await SignIn(vm, " zhang_wei ", "customer-pass");

        Assert.False(vm.NeedLogin);
        Assert.Equal(("zhang_wei", "Z", "已登录", false), (vm.AccountName, vm.AvatarChar, vm.AccountStatusLine, vm.ShowAgentNav));
        // The password field is emptied after a successful login.
        Assert.Equal(("1,234", "41", ""), (vm.BalanceText, vm.RemainMinutesText, vm.LoginPassword));
        Assert.StartsWith("lj_", vm.Auth.Token);
    }

    /// <summary>
    /// The first two cases leave a field empty, the third has a wrong password, and the fourth has
    /// the right credentials but only the server (Closed) fails.
    /// </summary>
    [AvaloniaTheory]
    [InlineData("", "customer-pass", "请输入账号。")]
    [InlineData("zhang_wei", "", "请输入密码。")]
    [InlineData("zhang_wei", "wrong-pass", "账号或密码错误。")]
    [InlineData("zhang_wei", "customer-pass", "连不上灵镜服务器（" + Closed + "）。")]
    public async Task Login_refusals_each_show_their_message(string user, string password, string message)
    {
        var (app, _, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = Vm(message.Contains(Closed) ? Closed : url);

        await SignIn(vm, user, password);

        // StartsWith lets LoginError carry more text after the expected message, as the
        // can't-reach case may.
        Assert.StartsWith(message, vm.LoginError);
        Assert.True(vm.NeedLogin);
        Assert.Null(vm.Auth.Token);
    }

    [AvaloniaFact]
    public async Task Logout_from_the_account_menu_ends_the_token_on_the_server_and_clears_the_account()
    {
        var (app, _, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = Vm(url);
        await SignIn(vm, "zhang_wei", "customer-pass");
        var token = vm.Auth.Token;
        // A non-zero page and the open account menu show that logout resets both.
        vm.Page = 4;
        vm.ShowAccount = true;

        vm.Execute("cmd:logout");
        await Until(() => vm.NeedLogin);

        Assert.Equal((false, 0, "我的账号", "未登录", "—"),
            (vm.ShowAccount, vm.Page, vm.AccountName, vm.AccountStatusLine, vm.BalanceText));
        // The old token is put back so that MeAsync shows the server no longer knows it: the code
        // is no_session, not session_expired.
        vm.Auth.Token = token;
        Assert.Equal("no_session", (await Assert.ThrowsAsync<AuthException>(vm.Auth.MeAsync)).Code);
    }

    [AvaloniaFact]
    public void Server_address_edit_cancel_and_save_refuse_a_local_address_and_keep_an_https_one()
    {
        // No server runs here; the test only edits the address.
        var vm = Vm(Closed);
        vm.Execute("cmd:server-edit");
        Assert.Equal((true, Closed), (vm.ServerEditing, vm.ServerDraft));
        vm.Execute("cmd:server-cancel");
        Assert.True(vm.ServerNotEditing);

        vm.Execute("cmd:server-edit");
        // A loopback draft is refused, editing stays open and BaseUrl keeps the old value.
        vm.ServerDraft = "http://127.0.0.1:5080";
        vm.Execute("cmd:server-save");
        Assert.StartsWith("内网/本机地址已不再支持", vm.LoginError);
        Assert.Equal((true, Closed), (vm.ServerEditing, vm.Auth.BaseUrl));

        // A token from the old server is set to show that saving a new address drops it.
        vm.Auth.Token = "lj_issued_by_the_old_server";
        // The trailing slash is trimmed. The saved value is also written to the real server.url
        // file under AppSettings.DefaultDir.
        vm.ServerDraft = "https://api.example.org/";
        vm.Execute("cmd:server-save");
        Assert.Equal((false, "https://api.example.org", "https://api.example.org", ""),
            (vm.ServerEditing, vm.Auth.BaseUrl, vm.ServerUrl, vm.LoginError));
        Assert.Null(vm.Auth.Token);
        Assert.Equal("https://api.example.org", File.ReadAllText(Path.Combine(AppSettings.DefaultDir, "server.url")));
    }

    [AvaloniaFact]
    public async Task Connect_needs_two_minutes_of_points_then_starts_a_server_session_that_stops_without_a_cloud()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = Vm(url);
        vm.ConsentChecked = true;
        await SignIn(vm, "zhang_wei", "customer-pass");

        // This is asserted without waiting, so the refusal comes before any server reply. The
        // account has 0 points, under the 60 that two minutes at 30 a minute need.
        vm.Execute("cmd:connect");
        Assert.Equal(("积分不足 2 分钟，请先充值。", Phase.Preview), (vm.DialogMessage, vm.Phase));

        // The points a test gives reach the app with the next sign-in.
        store.GivePoints("zhang_wei", 600);
        vm.Execute("cmd:logout");
        await Until(() => vm.NeedLogin);
        await SignIn(vm, "zhang_wei", "customer-pass");
        var usage = store.Accounts.Single(a => a.Username == "zhang_wei").Usage;
        vm.Execute("cmd:connect");
        // A stopped session is written to the account's usage; a running one is not.
        await Until(() => usage.Count == 3);

        Assert.Equal(vm.SelectedPersona!.Id, usage[0].Persona);
        // The balance stays 600 because the session stopped almost at once, so the per-minute
        // charge rounds away in the display.
        Assert.Equal(("已取得临时凭证 · 云端引擎待接入，未开始计费", Phase.Preview, "600"), (vm.StatusText, vm.Phase, vm.BalanceText));
    }

    [AvaloniaFact]
    public async Task Agent_refresh_fills_every_panel_and_tabs_and_customer_rows_open_their_records()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = await Agent(url);

        Assert.Equal(("二级代理 · 已登录", true, "K7MP2XQ9"), (vm.AccountStatusLine, vm.ShowAgentNav, vm.AgentPromo));
        Assert.Equal(("分成比例 10%（总后台设定）", "5", "2"), (vm.AgentRateText, vm.AgentCustCount, vm.AgentSubCount));
        // With 0.01 US$ a point, 3,420 gives US$34.20 and 1,800 gives US$18.00. CanWithdraw goes
        // with the non-zero payable.
        Assert.Equal(("3,420", "0", "1,800", "约 US$34.20", "约 US$18.00", true),
            (vm.AgentPayable, vm.AgentRequested, vm.AgentSettled, vm.AgentPayableUsd, vm.AgentSettledUsd, vm.CanWithdraw));
        Assert.Equal(new[] { "zhang_wei 正常", "li_na 正常", "wang_studio 正常", "chen_live 已冻结", "sun_ming 正常" },
            vm.AgentCustomers.Select(c => c.Username + " " + c.Status));
        Assert.Equal("从未使用", vm.AgentCustomers[4].LastUsed);
        Assert.Equal(new[] { "huaxing_dl3a 3 级 正常", "huaxing_dl3b 3 级 已冻结" },
            vm.AgentSubs.Select(s => $"{s.Username} {s.Level} {s.Status}"));
        // Four available and two settled rows; no row is requested, matching AgentRequested "0".
        Assert.Equal(new[] { "可提取", "可提取", "可提取", "可提取", "已结算", "已结算" }, vm.AgentCommissions.Select(c => c.Status));
        Assert.Equal(new[] { "已结算：已线下转账", "已驳回：收款信息对不上" }, vm.AgentPayouts.Select(p => p.Note));

        vm.Execute("cmd:agent-tab:2");
        Assert.Equal((false, false, true), (vm.IsAgentTab0, vm.IsAgentTab1, vm.IsAgentTab2));
        vm.Execute("cmd:agent-tab:0");
        Assert.True(vm.IsAgentTab0);

        // Each customer row's Tag routes through Execute to load that customer's records
        // asynchronously.
        vm.Execute(vm.AgentCustomers[0].Tag);
        await Until(() => vm.HasAgentRecords);
        Assert.Equal("「zhang_wei」的充值与用量记录（最近）", vm.AgentRecordsTitle);
        // Top-ups come before usage, and amounts use the minus sign −. 30 min 24 s is 1824 s, and
        // at 30 points a minute that is 912 points; 13 min 56 s gives 418.
        Assert.Equal(new[] { "充值 +3,000 客服微信充值", "充值 +3,000 客服微信充值", "赠送 +300 首充赠送", "扣减 −5,388 余额清零",
                "用量 −912 连线 30 分 24 秒 · a1b2c3d4e5", "用量 −418 连线 13 分 56 秒 · f6e5d4c3b2" },
            vm.AgentRecords.Select(r => $"{r.Kind} {r.Amount} {r.Note}"));

        // A sub-agent made elsewhere shows after 刷新.
        lock (store) store.CreateSubAgent(store.Accounts.Single(a => a.Username == "huaxing_dl2"), "huaxing_dl3c", "sub-pass-c");
        vm.Execute("cmd:agent-refresh");
        // The count text is the signal that the refresh has come back.
        await Until(() => vm.AgentSubCount == "3");
        Assert.Equal(3, vm.AgentSubs.Count);
    }

    [AvaloniaFact]
    public async Task Agent_copies_the_promo_code_creates_a_sub_agent_and_requests_one_payout_at_a_time()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = await Agent(url);
        var copied = new List<string>();
        // Replacing CopyText captures what would go to the clipboard. copied[0] is the promo code
        // and copied[1] the payout text.
        vm.CopyText = copied.Add;

        vm.Execute("cmd:agent-copy");
        Assert.Equal(("K7MP2XQ9", "推广码已复制：K7MP2XQ9"), (Assert.Single(copied), vm.DialogMessage));

        vm.NewSubUser = "huaxing_dl3c";
        vm.NewSubPass = "sub-pass-c";
        vm.Execute("cmd:agent-createsub");
        // The new sub-agent comes last, at level 3 under the level-2 creator, as a direct child.
        await Until(() => vm.AgentSubs.Count == 3);
        Assert.Equal(("huaxing_dl3c", "3 级", "huaxing_dl2", true), (vm.AgentSubs[2].Username, vm.AgentSubs[2].Level,
            vm.AgentSubs[2].Parent, vm.AgentSubs[2].DirectChild));
        Assert.Equal(("", "", "下级代理已创建。请把账号和初始密码发给对方。"), (vm.NewSubUser, vm.NewSubPass, vm.DialogMessage));

        vm.Execute("cmd:agent-withdraw");
        // Two seeded payouts plus the new one. Its id #4 follows the highest seeded payout id.
        await Until(() => vm.AgentPayouts.Count == 3);
        Assert.Equal("【灵镜 提取佣金】申请编号 #4｜账号 huaxing_dl2｜3,420 积分（约 US$34.20）", copied[1]);
        Assert.StartsWith("提取申请 #4 已提交，等待客服核对。\n申请信息已复制，", vm.DialogMessage);
        // Payouts are listed newest first, and the whole payable moves to requested.
        Assert.Equal(("待核对", "0", "3,420", false), (vm.AgentPayouts[0].Status, vm.AgentPayable, vm.AgentRequested, vm.CanWithdraw));

        // A second request is refused while the first is pending, and the store still holds a
        // single pending payout.
        vm.Execute("cmd:agent-withdraw");
        await Until(() => vm.HasAgentError);
        Assert.Equal("已有一笔提取申请在核对中，请等它处理完。", vm.AgentError);
        Assert.Single(store.Payouts, p => p.Status == "pending");
    }

    [AvaloniaFact]
    public async Task A_session_lost_reply_forces_logout_with_the_servers_message()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = await Agent(url);

        store.Advance(TimeSpan.FromDays(31));   // past the 30-day token of a remembered login
        // The refresh's first call gets session_expired, which signs the app out and clears the
        // agent data.
        vm.Execute("cmd:agent-refresh");
        await Until(() => vm.NeedLogin);

        Assert.Equal("登录已过期，请重新登录。", vm.LoginError);
        Assert.Equal((false, 0), (vm.ShowAgentNav, vm.AgentCustomers.Count));
        Assert.Null(vm.Auth.Token);
    }
}
