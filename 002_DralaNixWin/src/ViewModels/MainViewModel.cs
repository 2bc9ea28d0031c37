/*
 * Holds all state behind the main window of an Avalonia desktop client: sign-in and stored
 * sessions, an agent dashboard read from JSON endpoints, the local persona image library, the live
 * cloud connection with its billing, the virtual camera and one shared modal dialog. Views send
 * command strings to Execute, which handles the connection, camera, persona and dialog commands
 * itself and passes every other string to ExecuteAccount. A connection runs ToggleConnectAsync,
 * then a server billing session, then the StartCloudSession delegate, then BeginLive; a one-second
 * timer drives TickOnce, which updates the BillingMeter and sends a heartbeat on every tenth tick,
 * and EndLiveAsync tears all of this down. _balance, _peak, Phase and _serverSessionId are shared
 * by these paths. AttachCloud has to run before a connection can reach the cloud; until it does,
 * the StartCloudSession delegate is null and a connect attempt stops once it has a credential.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using DralaNix.Win.Cloud;
using DralaNix.Win.Core;
using DralaNix.Win.Perf;
using Points = DralaNix.Win.Core.Points;

namespace DralaNix.Win.ViewModels
{
    /// <summary>
    /// Change notification is done by hand: computed properties have no setters of their own, so
    /// the code that changes a backing field also raises the names of every property derived from
    /// it.
    /// </summary>
    public sealed class MainViewModel : INotifyPropertyChanged
    {
        private string _accountName = "";
        private string _role = "customer";
        /// <summary>
        /// Id of the server-side billing session. StartSessionAsync sets it, and
        /// EndServerSessionAsync, a heartbeat Stop reply and ForceLogout clear it. While it is
        /// non-null, TickOnce sends heartbeats.
        /// </summary>
        private string? _serverSessionId;
        /// <summary>
        /// Counts live ticks for HeartbeatIfDue. It is never reset, so the first heartbeat of a new
        /// connection can come sooner than ten ticks after it starts.
        /// </summary>
        private int _beatTick;
        /// <summary>
        /// Heartbeat failures in a row that were not session-lost errors. Any successful beat sets
        /// it back to zero.
        /// </summary>
        private int _beatFails;
        /// <summary>
        /// True while a heartbeat request is running, so that at most one is in flight.
        /// </summary>
        private bool _beating;
        private bool _loggedIn;
        private string _loginUser = "";
        private string _loginPass = "";
        private bool _loginRemember = true;
        private string _loginError = "";
        private string _serverUrl = "";
        private bool _serverEditing;
        private string _serverDraft = "";
        /// <summary>
        /// Agent tier. 1 to 3 are named in AgentLevelText, and 0 is the value after
        /// ClearAccountState.
        /// </summary>
        private int _level;
        public string AgentPromo { get; private set; } = "";
        private string _agentRate = "—";
        private string _agentCustCount = "0";
        private string _agentSubCount = "0";
        private string _agentPayable = "0";
        private string _agentSettled = "0";
        private string _agentPayableUsd = "";
        private string _agentSettledUsd = "";
        private string _agentRequested = "0";
        private string _agentRequestedUsd = "";
        private bool _loginBusy;
        public List<PayoutRow> AgentPayouts { get; private set; } = new();
        private string _agentErr = "";
        private int _agentTab;
        public List<CustomerRow> AgentCustomers { get; private set; } = new();
        public List<SubAgentRow> AgentSubs { get; private set; } = new();
        public List<CommissionRow> AgentCommissions { get; private set; } = new();
        public List<RecordRow> AgentRecords { get; private set; } = new();
        private string _recTitle = "点一位客户，查看他的充值和用量记录";
        private string _newSubUser = "", _newSubPass = "";
        public AuthClient Auth { get; }
        public System.Action<string>? CopyText { get; set; }
        /// <summary>
        /// In this mode the app needs no login, and a connect gets its key from Settings.BackendUrl
        /// instead of from a server session.
        /// </summary>
        public bool IsTestMachineDev => Core.TestMachine.IsTestMachine && Settings.DeveloperMode;
        public bool ShowDevTools => Core.TestMachine.IsTestMachine;
        public bool LoggedIn
        {
            get => _loggedIn;
            private set
            {
                // The dependent account properties are raised only when the value really changes.
                if (Set(ref _loggedIn, value)) RaiseAccount();
            }
        }
        public bool NeedLogin => !IsTestMachineDev && !_loggedIn;
        /// <summary>
        /// Three cases: a test-machine developer who is not logged in sees the local-test label, an
        /// empty name falls back to a generic label, and otherwise the stored user name is shown.
        /// </summary>
        public string AccountName =>
            ((IsTestMachineDev && !_loggedIn) ? "本机测试" : (_accountName.Length > 0 ? _accountName : "我的账号"));
        public string AvatarChar =>
            (_accountName.Length > 0 ? _accountName.Substring(0, 1) : "董").ToUpperInvariant();
        /// <summary>
        /// Checked from the top down: local mode, then not logged in, then a plain logged-in line
        /// for customers, and the tier text for agents.
        /// </summary>
        public string AccountStatusLine =>
            (IsTestMachineDev && !_loggedIn) ? "本机模式"
            : (!_loggedIn ? "未登录"
               : !IsAgent ? "已登录" : $"{AgentLevelText} · 已登录");
        public string LogoutText =>
            NeedLogin || (IsTestMachineDev && !_loggedIn) ? "退出登录 · 本机模式" : "退出登录";
        /// <summary>
        /// Needs both the login flag and the exact role string "agent". Any other role counts as a
        /// customer.
        /// </summary>
        public bool IsAgent => _loggedIn && _role == "agent";
        public bool ShowAgentNav => IsAgent;
        public string AgentLevelText => _level switch { 1 => "一级代理", 2 => "二级代理", 3 => "三级代理", _ => "代理" };
        private void RaiseAccount()
        {
            // These names are raised together because every one of them reads _loggedIn,
            // _accountName, _role, _level or the developer flag. LoggedIn, DeveloperMode and
            // DemoLoginState all call this.
            Raise("NeedLogin", "AccountName", "AvatarChar", "AccountStatusLine", "LogoutText",
                  "IsAgent", "ShowAgentNav", "AgentLevelText", "ShowDevTools");
        }
        public string LoginUser
        {
            get => _loginUser;
            // Editing the user name clears an old error message, but only when the text really
            // changes.
            set { if (Set(ref _loginUser, value ?? "")) LoginError = ""; }
        }

        public string LoginPassword
        {
            get => _loginPass;
            set { if (Set(ref _loginPass, value ?? "")) LoginError = ""; }
        }

        public bool LoginRemember { get => _loginRemember; set => Set(ref _loginRemember, value); }

        public string LoginError
        {
            get => _loginError;
            // HasLoginError is derived from the same field, so it is raised along with it.
            set { if (Set(ref _loginError, value ?? "")) Raise(nameof(HasLoginError)); }
        }

        public bool HasLoginError => _loginError.Length > 0;
        public string ServerUrl
        {
            // Until SetServer stores an explicit value, the URL shown is whatever Auth currently
            // uses.
            get => _serverUrl.Length > 0 ? _serverUrl : Auth.BaseUrl;
            private set => Set(ref _serverUrl, value);
        }
        public bool ServerEditing
        {
            get => _serverEditing;
            private set { if (Set(ref _serverEditing, value)) Raise(nameof(ServerNotEditing)); }
        }
        public bool ServerNotEditing => !_serverEditing;
        public string ServerDraft { get => _serverDraft; set => Set(ref _serverDraft, value ?? ""); }
        private bool SetServer(string url)
        {
            if (!ServerConfig.Save(url, out var err, SettingsDirOverride))
            {
                LoginError = err;
                return false;
            }
            Auth.BaseUrl = url.Trim().TrimEnd('/');
            ServerUrl = Auth.BaseUrl;
            Auth.Token = null;
            LoginError = "";
            return true;
        }

        public string? SettingsDirOverride { get; set; }
        public bool LoginBusy
        {
            get => _loginBusy;
            private set { if (Set(ref _loginBusy, value)) Raise(nameof(LoginButtonText)); }
        }

        public string LoginButtonText => LoginBusy ? "登录中…" : "登录";
        /// <summary>
        /// Returns true when it handled the command. The prefixed commands are checked before the
        /// fixed ones: "cmd:agent-tab:" is 14 characters long, so "cmd:agent-tab:2" gives 2. A
        /// suffix that is not a number falls through to the switch and ends at default, which
        /// returns false.
        /// </summary>
        private bool ExecuteAccount(string cmd)
        {
            if (cmd.StartsWith("cmd:agent-tab:") && int.TryParse(cmd.Substring(14), out var t))
            {
                AgentTab = t;
                return true;
            }
            // "cmd:agent-cust:" is 15 characters long, so "cmd:agent-cust:37" loads the records of
            // customer 37 in the background.
            if (cmd.StartsWith("cmd:agent-cust:") && int.TryParse(cmd.Substring(15), out var id))
            {
                _ = ShowCustomerRecordsAsync(id);
                return true;
            }
            switch (cmd)
            {
                case "cmd:dologin": _ = LoginAsync(); return true;
                // The editor starts from the URL in effect now, which can be Auth's default.
                case "cmd:server-edit": ServerDraft = ServerUrl; ServerEditing = true; return true;
                case "cmd:server-cancel": ServerEditing = false; return true;
                case "cmd:server-save":
                    // If saving fails the editor stays open, so the draft and the error message
                    // stay on screen together.
                    if (SetServer(ServerDraft)) ServerEditing = false;
                    return true;
                case "cmd:logout": _ = LogoutAsync(); return true;
                case "cmd:agent-refresh": _ = RefreshAgentAsync(); return true;
                case "cmd:agent-copy":
                    // The notice is shown even when no CopyText handler is attached.
                    if (AgentPromo.Length > 0) { CopyText?.Invoke(AgentPromo); Notice("推广码已复制：" + AgentPromo); }
                    return true;
                case "cmd:agent-createsub": _ = CreateSubAgentAsync(); return true;
                case "cmd:agent-withdraw": _ = RequestPayoutAsync(); return true;
                default: return false;
            }
        }
        /// <summary>
        /// The guards run in order: a running attempt, an empty user name, an empty password, then
        /// the integrity check. Integrity.Passed is a nullable bool, and only an explicit false
        /// blocks login, so a check that is still running lets the login go ahead.
        /// </summary>
        public async Task LoginAsync()
        {
            if (LoginBusy) return;
            if (LoginUser.Trim().Length == 0) { LoginError = "请输入账号。"; return; }
            if (LoginPassword.Length == 0) { LoginError = "请输入密码。"; return; }
            if (Integrity.Passed == false)
            {
                LoginError = "程序文件校验未通过，请重新下载安装灵镜。";
                return;
            }
            LoginBusy = true;
            LoginError = "";
            try
            {
                // The user name is trimmed and the password is sent exactly as typed.
                var result = await Auth.LoginAsync(LoginUser.Trim(), LoginPassword, LoginRemember);
                ApplyLogin(result);
                // The session is stored together with the server URL so that TryRestoreAsync can
                // later reject it when the server has changed. If the user chose not to be
                // remembered, any earlier stored session is removed.
                if (LoginRemember)
                    SessionStore.Save(result.Username, result.Token, null, Auth.BaseUrl);
                else
                    SessionStore.Clear(null);
                // Clearing the password goes through its setter, and Page 0 returns the user to
                // the workbench.
                LoginPassword = "";
                Page = 0;
            }
            catch (AuthException e) when (e.Code == "network")
            {
                LoginError = "连不上灵镜服务器（" + ServerUrl + "）。请检查电脑是否能上网，" +
                             "稍后再试；如果一直连不上，请联系客服。";
            }
            catch (AuthException e)
            {
                LoginError = e.Message;
            }
            catch (Exception e)
            {
                LoginError = Brand.Scrub(e.Message);
            }
            finally { LoginBusy = false; }
        }
        /// <summary>
        /// Copies the login fields and sets the balance, which also persists it. Setting LoggedIn
        /// raises the account properties. AgentPromo and CanCreateSub are auto-properties, so they
        /// are raised here by hand. Agents then load their dashboard in the background.
        /// </summary>
        private void ApplyLogin(LoginResult r)
        {
            _accountName = r.Username;
            _role = r.Role;
            _level = r.Level;
            AgentPromo = r.PromoCode;
            CanCreateSub = r.CanCreateSubAgents;
            CanManageCust = r.CanManageCustomers;
            SetBalance(r.Points);
            LoggedIn = true;
            Raise("AgentPromo", "CanCreateSub");
            if (IsAgent) _ = RefreshAgentAsync();
        }
        public async Task TryRestoreAsync()
        {
            if (IsTestMachineDev) return;
            var saved = SessionStore.Load();
            if (saved == null) return;
            if (saved.Server == null ||
                !string.Equals(saved.Server.TrimEnd('/'), Auth.BaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
            {
                SessionStore.Clear();
                return;
            }
            Auth.Token = saved.Token;
            try
            {
                // MeAsync is the call that tests whether the stored token still works; its reply
                // fills the account just like a fresh login.
                ApplyLogin(await Auth.MeAsync());
            }
            catch (AuthException e)
            {
                Auth.Token = null;
                // The stored session is removed only on definite rejections: a lost session or
                // status 400, 401, 403 or 404. On other failures only the in-memory token is
                // dropped, so a later start can try the stored session again.
                if (e.IsSessionLost || e.Status is 400 or 401 or 403 or 404) SessionStore.Clear();
            }
            catch { Auth.Token = null; }
        }
        /// <summary>
        /// Closes the account panel first. When nobody is logged in there is nothing to end, and
        /// test-machine developers get a notice. A connected or connecting session is ended before
        /// Auth.LogoutAsync, because EndLiveAsync still needs the token to stop the server billing
        /// session.
        /// </summary>
        public async Task LogoutAsync()
        {
            ShowAccount = false;
            if (!LoggedIn)
            {
                if (IsTestMachineDev) Notice("本机测试模式不需要登录。");
                return;
            }
            if (Phase != Phase.Preview) await EndLiveAsync();
            await Auth.LogoutAsync();
            ClearAccountState();
            Page = 0;
        }
        /// <summary>
        /// Every catch of a session-lost AuthException leads here, and the exception's message
        /// becomes the login error shown on the login page.
        /// </summary>
        private void ForceLogout(string reason)
        {
            // The timer and meter are stopped synchronously, and the server session is not
            // stopped. The token is already rejected, so a stop call would fail anyway. A live
            // cloud session is stopped in the background so it does not keep streaming.
            _timer?.Dispose();
            _timer = null;
            if (_meter.Running) _meter.Stop();
            if (Phase == Phase.Live) { _cloudGenerating = false; _ = StopCloudSession?.Invoke(); }
            // Setting Phase directly also calls PerfPhaseChanged, which switches the performance
            // controller out of live mode.
            Phase = Phase.Preview;
            _serverSessionId = null;
            Auth.Token = null;
            ClearAccountState();
            Page = 0;
            LoginError = reason;
        }
        /// <summary>
        /// Resets the account to a customer with no balance, empties all agent lists, and raises
        /// every property that reads them. LoggedIn is set last, so its RaiseAccount runs after the
        /// other fields are already cleared.
        /// </summary>
        private void ClearAccountState()
        {
            SessionStore.Clear();
            _accountName = "";
            _role = "customer";
            _level = 0;
            AgentPromo = "";
            CanCreateSub = false;
            CanManageCust = false;
            BalanceKnown = false;
            _balance = 0;
            Settings.LastBalance = null;
            AgentCustomers = new List<CustomerRow>();
            AgentSubs = new List<SubAgentRow>();
            AgentCommissions = new List<CommissionRow>();
            AgentRecords = new List<RecordRow>();
            Raise("Balance", "BalanceText", "ShowBalanceBadge", "BalanceBadgeText",
                  "BalanceHoursText", "RemainMinutes", "RemainMinutesText",
                  "RemainFraction", "RemainPercentText", "BarWidth",
                  "AgentCustomers", "AgentSubs", "AgentCommissions", "AgentRecords", "AgentPromo");
            LoggedIn = false;
        }
        /// <summary>
        /// The id is taken and cleared before the await, so a second caller sees null and does not
        /// stop the same session again. Returns the balance the server reports, or null when there
        /// was no session or the call failed.
        /// </summary>
        private async Task<double?> EndServerSessionAsync()
        {
            string? token = _serverSessionId;
            _serverSessionId = null;
            if (token == null) return null;
            try
            {
                double bal = await Auth.StopSessionAsync(token);
                return bal;
            }
            catch { return null; }
        }
        /// <summary>
        /// Called once per TickOnce, so a heartbeat goes out about every 10 seconds while a server
        /// session exists.
        /// </summary>
        private void HeartbeatIfDue()
        {
            if (_serverSessionId == null) return;
            _beatTick++;
            if (_beatTick % 10 != 0) return;
            _ = HeartbeatNowAsync();
        }

        /// <summary>
        /// Works on a snapshot of the session id and skips if a beat is already in flight, so the
        /// public call and the timer cannot overlap.
        /// </summary>
        public async Task HeartbeatNowAsync()
        {
            string? token = _serverSessionId;
            if (token == null || _beating) return;
            _beating = true;
            try
            {
                var beat = await Auth.HeartbeatAsync(token);
                _beatFails = 0;
                // The server's points win over the local estimate: the meter is re-synced first
                // and then the displayed balance.
                _meter.Resync(beat.Points);
                SetBalance(beat.Points);
                // The server has already ended this session, so the id is cleared before
                // EndLiveAsync, which therefore does not call StopSessionAsync for it.
                if (beat.Stop)
                {
                    Notice("积分已用完，已自动断开。请充值后再连接。");
                    _serverSessionId = null;
                    await EndLiveAsync();
                }
            }
            catch (AuthException e) when (e.IsSessionLost)
            {
                ForceLogout(e.Message);
            }
            catch
            {
                // Three failures in a row at the 10-second spacing is the 30 seconds named in the
                // notice. The counter is reset so the next connection starts at zero.
                if (++_beatFails >= 3)
                {
                    _beatFails = 0;
                    Notice("已连续 30 秒无法联系灵镜服务器，已自动断开。");
                    await EndLiveAsync();
                }
            }
            finally { _beating = false; }
        }

        /// <summary>
        /// These auto-properties raise nothing themselves; the code that assigns them raises their
        /// names afterwards.
        /// </summary>
        public bool CanCreateSub { get; private set; }
        public bool CanManageCust { get; private set; }
        public string AgentRateText { get => _agentRate; private set => Set(ref _agentRate, value); }
        public string AgentCustCount { get => _agentCustCount; private set => Set(ref _agentCustCount, value); }
        public string AgentSubCount { get => _agentSubCount; private set => Set(ref _agentSubCount, value); }
        public string AgentPayable { get => _agentPayable; private set => Set(ref _agentPayable, value); }
        public string AgentSettled { get => _agentSettled; private set => Set(ref _agentSettled, value); }
        public string AgentRequested { get => _agentRequested; private set => Set(ref _agentRequested, value); }
        public string AgentRequestedUsd { get => _agentRequestedUsd; private set => Set(ref _agentRequestedUsd, value); }
        public bool CanWithdraw { get; private set; }
        public bool HasPayouts => AgentPayouts.Count > 0;
        public string AgentPayableUsd { get => _agentPayableUsd; private set => Set(ref _agentPayableUsd, value); }
        public string AgentSettledUsd { get => _agentSettledUsd; private set => Set(ref _agentSettledUsd, value); }
        /// <summary>
        /// Level 1 gives 2 and level 2 gives 3. Level 0 also gives 2 through the fallback branch,
        /// and level 3 or higher gets the text saying no more sub-agents.
        /// </summary>
        public string AgentLevelHint => _level < 3
            ? $"可以开 {(_level >= 1 ? _level + 1 : 2)} 级代理"
            : "三级代理不能再开下级代理";
        public string AgentError
        {
            get => _agentErr;
            private set { if (Set(ref _agentErr, value)) Raise(nameof(HasAgentError)); }
        }
        public bool HasAgentError => _agentErr.Length > 0;
        public int AgentTab
        {
            get => _agentTab;
            // The three tab flags are raised with the index so that exactly one tab panel is
            // shown.
            set { if (Set(ref _agentTab, value)) Raise(nameof(IsAgentTab0), nameof(IsAgentTab1), nameof(IsAgentTab2)); }
        }
        public bool IsAgentTab0 => AgentTab == 0;
        public bool IsAgentTab1 => AgentTab == 1;
        public bool IsAgentTab2 => AgentTab == 2;
        public string AgentRecordsTitle { get => _recTitle; private set => Set(ref _recTitle, value); }
        public bool HasAgentRecords => AgentRecords.Count > 0;
        public string NewSubUser { get => _newSubUser; set => Set(ref _newSubUser, value ?? ""); }
        public string NewSubPass { get => _newSubPass; set => Set(ref _newSubPass, value ?? ""); }
        /// <summary>
        /// Reads a Unix time in seconds as a JSON number, cuts off the fraction, and formats it in
        /// local time as month-day hour:minute. A missing or JSON null value gives a dash.
        /// </summary>
        private static string When(System.Text.Json.Nodes.JsonNode? n)
        {
            if (n == null) return "—";
            var d = DateTimeOffset.FromUnixTimeSeconds(
                (long)n.AsValue().GetValue<double>());
            return d.ToLocalTime().ToString("MM-dd HH:mm");
        }

        /// <summary>
        /// A missing value reads as 0. A node that is an object or array makes AsValue throw.
        /// </summary>
        private static double D(System.Text.Json.Nodes.JsonNode? n)
            => n == null ? 0 : n.AsValue().GetValue<double>();
        /// <summary>
        /// Uses the current culture's separators and at most two decimals; under en-US, 1234.5
        /// gives "1,234.5" and 3000 gives "3,000".
        /// </summary>
        private static string Pts(double v) => v.ToString("#,##0.##");
        /// <summary>
        /// Fraction to percent: 0.1 gives "10%" and 0.125 gives "12.5%".
        /// </summary>
        private static string Pct(double v) => (v * 100).ToString("0.##") + "%";

        /// <summary>
        /// Runs the five GETs one after another, and no dashboard field changes until all five have
        /// answered. A session-lost error logs the user out; other AuthExceptions show their
        /// message in AgentError.
        /// </summary>
        public async Task RefreshAgentAsync()
        {
            if (!IsAgent) return;
            try
            {
                AgentError = "";
                var ov = await Auth.CallAsync(HttpMethod.Get, "/api/agent/overview");
                var cu = await Auth.CallAsync(HttpMethod.Get, "/api/agent/customers");
                var su = await Auth.CallAsync(HttpMethod.Get, "/api/agent/subagents");
                var co = await Auth.CallAsync(HttpMethod.Get, "/api/agent/commissions");
                var po = await Auth.CallAsync(HttpMethod.Get, "/api/agent/payouts");
                // The tier from the overview replaces the one set at login, which is why the level
                // texts are raised again at the end.
                _level = (int)D(ov["level"]);
                AgentPromo = ov["promoCode"]?.GetValue<string>() ?? "";
                CanCreateSub = ov["canCreateSubAgents"]?.GetValue<bool>() ?? false;
                CanManageCust = ov["canManageCustomers"]?.GetValue<bool>() ?? false;
                AgentRateText = "分成比例 " + Pct(D(ov["rate"])) + "（总后台设定）";
                AgentCustCount = ((int)D(ov["customers"])).ToString();
                AgentSubCount = ((int)D(ov["subAgents"])).ToString();
                var cm = ov["commission"];
                AgentPayable = Pts(D(cm["payable"]));
                AgentSettled = Pts(D(cm["settled"]));
                AgentRequested = Pts(D(cm["requested"]));
                // The USD figures are points times usdPerPoint, rounded to two decimals; for
                // example 3420 × 0.01 gives US$34.20.
                AgentPayableUsd = $"约 US${D(cm["payable"]) * D(cm["usdPerPoint"]):0.00}";
                AgentSettledUsd = $"约 US${D(cm["settled"]) * D(cm["usdPerPoint"]):0.00}";
                AgentRequestedUsd = $"约 US${D(cm["requested"]) * D(cm["usdPerPoint"]):0.00}";
                // A withdrawal is offered only when something is payable and no payout in the list
                // has status "pending".
                CanWithdraw = D(cm["payable"]) > 0 &&
                    !((System.Text.Json.Nodes.JsonArray)po["payouts"]).Any(p => p["status"].GetValue<string>() == "pending");
                AgentPayouts = ((System.Text.Json.Nodes.JsonArray)po["payouts"]).Select(p => ToPayoutRow(p)).ToList();
                // The status text and the enabled flag both come from the same comparison with
                // "active", so any other status shows as frozen. A null lastUsed shows as never
                // used.
                AgentCustomers = ((System.Text.Json.Nodes.JsonArray)cu["customers"]).Select(c => new CustomerRow(
                    (int)D(c["id"]), c["username"].GetValue<string>(),
                    Pts(D(c["balance"])),
                    c["status"].GetValue<string>() == "active" ? "正常" : "已冻结",
                    c["owner"].GetValue<string>(),
                    c["lastUsed"] == null ? "从未使用" : When(c["lastUsed"]),
                    Pts(D(c["totalTopup"])),
                    c["status"].GetValue<string>() == "active")).ToList();
                AgentSubs = ((System.Text.Json.Nodes.JsonArray)su["subAgents"]).Select(a => new SubAgentRow(
                    (int)D(a["id"]), a["username"].GetValue<string>(),
                    $"{(int)D(a["level"])} 级", Pct(D(a["rate"])),
                    ((int)D(a["customers"])).ToString(),
                    a["parent"].GetValue<string>(),
                    a["status"].GetValue<string>() == "active" ? "正常" : "已冻结",
                    a["status"].GetValue<string>() == "active",
                    a["directChild"].GetValue<bool>())).ToList();
                // The label and the kind code come from the same status: 2 for settled, 1 for
                // requested, and 0 for any other value, which is shown as available to withdraw.
                AgentCommissions = ((System.Text.Json.Nodes.JsonArray)co["rows"]).Select(r =>
                {
                    string when = When(r["ts"]);
                    string cust = r["customer"].GetValue<string>();
                    string baseP = Pts(D(r["basePoints"]));
                    string rate = Pct(D(r["rate"]));
                    string amt = Pts(D(r["amount"]));
                    string status = r["status"].GetValue<string>() switch
                    {
                        "settled" => "已结算",
                        "requested" => "申请中",
                        _ => "可提取"
                    };
                    int kind = r["status"].GetValue<string>() switch
                    {
                        "settled" => 2,
                        "requested" => 1,
                        _ => 0
                    };
                    return new CommissionRow(when, cust, baseP, rate, amt, status, kind);
                }).ToList();
                // The plain string fields already notified through Set. This raises the lists, the
                // auto-properties and the texts derived from _level and CanCreateSub. AgentRecords
                // is not reloaded here.
                Raise(nameof(AgentCustomers), nameof(AgentSubs), nameof(AgentCommissions),
                      nameof(AgentPromo), nameof(CanCreateSub), nameof(AgentLevelHint),
                      nameof(AgentLevelText), nameof(AccountStatusLine), nameof(AgentTabSubsHint),
                      nameof(AgentPayouts), nameof(HasPayouts), nameof(CanWithdraw));
            }
            catch (AuthException e) when (e.IsSessionLost)
            {
                ForceLogout(e.Message);
            }
            catch (AuthException e)
            {
                AgentError = e.Message;
            }
        }
        /// <summary>
        /// Kind is 1 for settled, 2 for rejected and 0 for everything else, which is shown as
        /// awaiting review. A settled note adds the admin note only when it is not empty; a
        /// rejected note always adds it.
        /// </summary>
        private static PayoutRow ToPayoutRow(System.Text.Json.Nodes.JsonNode p)
        {
            string status = p["status"].GetValue<string>();
            string note = status switch
            {
                "settled" => "已结算" + (p["adminNote"]?.GetValue<string>() is { Length: > 0 } an ? "：" + an : ""),
                "rejected" => "已驳回：" + p["adminNote"]?.GetValue<string>(),
                _ => "核对中，请联系客服"
            };
            return new PayoutRow(
                "#" + ((int)D(p["id"])).ToString() + " · " + When(p["createdAt"]),
                Pts(D(p["amount"])) + " 积分（约 US$" + D(p["usd"]).ToString("0.00") + "）",
                status switch { "settled" => "已结算", "rejected" => "已驳回", _ => "待核对" },
                note,
                status switch { "settled" => 1, "rejected" => 2, _ => 0 });
        }

        /// <summary>
        /// Posts a request with an empty note and turns the returned payout into a one-line summary
        /// that is copied for the user. The customer-service link opens only when it is an absolute
        /// http or https URL and an OpenUrl handler is attached. The refresh at the end makes
        /// CanWithdraw see the new pending payout.
        /// </summary>
        public async Task RequestPayoutAsync()
        {
            try
            {
                AgentError = "";
                var body = new { note = "" };
                var r = await Auth.CallAsync(HttpMethod.Post, "/api/agent/payouts", body);
                var p = r["payout"];
                // AccountName is used here, so an empty user name shows its fallback label.
                var copy = $"【灵镜 提取佣金】申请编号 #{(int)D(p["id"])}｜账号 {AccountName}｜{Pts(D(p["amount"]))} 积分（约 US${D(p["usd"]):0.00}）";
                CopyText?.Invoke(copy);
                bool openClient = Uri.TryCreate(Settings.CustomerServiceUrl?.Trim() ?? "", UriKind.Absolute, out var su)
                    && (su.Scheme == "http" || su.Scheme == "https") && OpenUrl != null;
                Notice(r["message"].GetValue<string>() + "\n" +
                       "申请信息已复制，" +
                       (openClient ? "正在打开客服联系方式，请把它发给客服。" : "请发给客服（客服链接还没设置，可在「设置」里填写）。"));
                if (openClient) OpenUrl!.Invoke(su!.ToString());
                await RefreshAgentAsync();
            }
            catch (AuthException e) when (e.IsSessionLost) { ForceLogout(e.Message); }
            catch (AuthException e) { AgentError = e.Message; }
        }
        public string AgentTabSubsHint => CanCreateSub
            ? "下级代理的分成比例统一由总后台设定（默认 10%），你不能修改。下级的客户充值，只有下级自己拿分成。"
            : "三级代理不能再开下级代理。";

        /// <summary>
        /// Top-ups come first and usage entries follow, in the order each array arrives; the two
        /// lists are not merged by time.
        /// </summary>
        public async Task ShowCustomerRecordsAsync(int id)
        {
            try
            {
                var r = await Auth.CallAsync(HttpMethod.Get, $"/api/agent/customers/{id}/records");
                var list = new List<RecordRow>();
                foreach (var t in (System.Text.Json.Nodes.JsonArray)r["topups"])
                    list.Add(new RecordRow(When(t["ts"]),
                        t["kind"].GetValue<string>() switch { "topup" => "充值", "gift" => "赠送", "deduct" => "扣减", _ => "调整" },
                        (D(t["delta"]) >= 0 ? "+" : "−") + Pts(Math.Abs(D(t["delta"]))),
                        (t["note"]?.GetValue<string>()) ?? ""));
                foreach (var u in (System.Text.Json.Nodes.JsonArray)r["usage"])
                    list.Add(new RecordRow(When(u["started"]), "用量",
                        "−" + Pts(D(u["points"])),
                        $"连线 {(int)(D(u["seconds"]) / 60)} 分 {(int)D(u["seconds"]) % 60} 秒" +
                        ((u["persona"]?.GetValue<string>()) is { Length: > 0 } per ? " · " + per : "")));
                AgentRecords = list;
                AgentRecordsTitle = $"「{r["customer"].GetValue<string>()}」的充值与用量记录（最近）";
                Raise(nameof(AgentRecords), nameof(HasAgentRecords));
            }
            catch (AuthException e) when (e.IsSessionLost) { ForceLogout(e.Message); }
            catch (AuthException e) { AgentError = e.Message; }
        }

        /// <summary>
        /// The tier check is done here before any request is sent. The user name is trimmed and the
        /// password is not. The input fields are cleared only after the server accepts the request.
        /// </summary>
        public async Task CreateSubAgentAsync()
        {
            if (!CanCreateSub) { AgentError = "三级代理不能再开下级代理。"; return; }
            try
            {
                AgentError = "";
                await Auth.CallAsync(HttpMethod.Post, "/api/agent/subagents", new { username = NewSubUser.Trim(), password = NewSubPass });
                NewSubUser = ""; NewSubPass = "";
                Notice("下级代理已创建。请把账号和初始密码发给对方。");
                await RefreshAgentAsync();
            }
            catch (AuthException e) when (e.IsSessionLost) { ForceLogout(e.Message); }
            catch (AuthException e) { AgentError = e.Message; }
        }
        /// <summary>
        /// Signs in locally with no server call and no balance. CanCreateSub is true only for tiers
        /// 1 and 2.
        /// </summary>
        public void DemoSignIn(string name = "", string role = "customer", int level = 0, string promo = "")
        {
            _accountName = name;
            _role = role;
            _level = level;
            AgentPromo = promo;
            CanCreateSub = level > 0 && level < 3;
            LoggedIn = true;
            Raise(nameof(AgentPromo), nameof(CanCreateSub), nameof(AgentLevelHint));
        }

        /// <summary>
        /// Fills every dashboard field and list with fixed sample rows and makes no network calls.
        /// The tab argument chooses which panel opens.
        /// </summary>
        public void LoadAgentDemo(int tab = 0)
        {
            DemoSignIn("huaxing_dl2", "agent", 2, "K7MP2XQ9");
            AgentRateText = "分成比例 10%（总后台设定）";
            AgentCustCount = "6";
            AgentSubCount = "2";
            AgentPayable = "3,420";
            AgentRequested = "0";
            AgentSettled = "1,800";
            AgentPayableUsd = "约 US$34.20";
            AgentRequestedUsd = "约 US$0.00";
            AgentSettledUsd = "约 US$18.00";
            CanWithdraw = true;
            AgentCustomers = new List<CustomerRow>
            {
                new(11, "zhang_wei", "1,280", "正常", "huaxing_dl2", "今天 01:34", "6,000", true),
                new(12, "li_na", "36", "正常", "huaxing_dl2", "11-12 21:08", "3,000", true),
                new(13, "wang_studio", "9,420", "正常", "huaxing_dl3a", "11-13 09:41", "12,000", true),
                new(14, "chen_live", "0", "已冻结", "huaxing_dl3a", "11-10 18:22", "1,500", false),
                new(15, "zhao_tv", "2,150", "正常", "huaxing_dl3b", "11-11 14:03", "3,000", true),
                new(16, "sun_ming", "540", "正常", "huaxing_dl2", "从未使用", "600", true),
            };
            AgentSubs = new List<SubAgentRow>
            {
                new(21, "huaxing_dl3a", "3 级", "10%", "2", "huaxing_dl2", "正常", true, true),
                new(22, "huaxing_dl3b", "3 级", "10%", "1", "huaxing_dl2", "正常", true, true),
            };
            AgentCommissions = new List<CommissionRow>
            {
                new("11-13 09:12", "zhang_wei", "6,000", "10%", "600", "可提取", 0),
                new("11-12 16:40", "li_na", "3,000", "10%", "300", "可提取", 0),
                new("11-11 11:05", "sun_ming", "6,000", "10%", "600", "可提取", 0),
                new("11-10 19:21", "zhang_wei", "19,200", "10%", "1,920", "可提取", 0),
                new("11-08 10:20", "li_na", "3,000", "10%", "300", "已结算", 2),
                new("11-05 19:33", "zhang_wei", "15,000", "10%", "1,500", "已结算", 2),
            };
            AgentPayouts = new List<PayoutRow>
            {
                new("#3 · 11-06 10:02", "1,800 积分（约 US$18.00）", "已结算", "已结算：已线下转账", 1),
                new("#2 · 10-28 15:40", "500 积分（约 US$5.00）", "已驳回", "已驳回：收款信息对不上", 2),
            };
            AgentRecords = new List<RecordRow>
            {
                new("11-13 01:34", "用量", "−912", "连线 30 分 24 秒 · 马克"),
                new("11-12 09:12", "充值", "+3,000", "客服微信充值"),
                new("11-11 22:50", "用量", "−418", "连线 13 分 56 秒 · 艾琳"),
                new("11-05 19:33", "充值", "+3,000", "客服微信充值"),
            };
            AgentRecordsTitle = "「zhang_wei」的充值与用量记录（最近）";
            AgentTab = tab;
            Raise(nameof(AgentCustomers), nameof(AgentSubs), nameof(AgentCommissions),
                  nameof(AgentRecords), nameof(HasAgentRecords), nameof(AgentTabSubsHint),
                  nameof(AgentLevelText), nameof(AccountStatusLine),
                  nameof(AgentPayouts), nameof(HasPayouts), nameof(CanWithdraw));
        }
        /// <summary>
        /// _loggedIn is written directly, so the LoggedIn setter does not fire, and RaiseAccount
        /// notifies the dependents instead. The error is set last because changing LoginUser clears
        /// it.
        /// </summary>
        public void DemoLoginState(string user = "", string error = "")
        {
            _loggedIn = false;
            LoginUser = user;
            LoginPassword = "";
            LoginError = error;
            RaiseAccount();
        }
        public PerfController Perf { get; private set; }
        public VirtualCamera? VCam { get; private set; }
        public bool CloudAttached => _cloud != null;
        public Cloud.ICloudSession? Cloud => _cloud;
        /// <summary>
        /// While live the remote stream is shown. In preview the local camera is shown when the
        /// camera is on. Otherwise this is null and the placeholder appears.
        /// </summary>
        public FrameHub? MainHub => _cloud == null ? null
            : IsLive ? _cloud.Remote : (CameraOn ? _cloud.Local : null);
        /// <summary>
        /// The thumbnail of the local camera appears only while live, and only when the current
        /// performance plan allows it.
        /// </summary>
        public FrameHub? ThumbHub => _cloud == null || !IsLive || !Perf.Plan.ShowThumb
            ? null : _cloud.Local;
        public bool ShowPlaceholder => MainHub == null;
        public bool ShowThumb => ThumbHub != null;
        /// <summary>
        /// Checked in order: no camera object or none bundled, not installed, not running, then
        /// whether a consumer is connected.
        /// </summary>
        public string VCamText => VCam == null || !VirtualCamera.Bundled ? "不可用"
            : (!VirtualCamera.IsInstalled() ? "未安装" : (VCam.Running ? (VCam.Connected ? "输出中" : "待机") : "未启动"));
        public string VCamHint => VCam == null || !VirtualCamera.Bundled ? "这台电脑上不能使用虚拟摄像头。"
            : (VirtualCamera.IsInstalled()
                ? "已安装。在会议/直播软件的摄像头列表里选「灵镜摄像头」。"
                : "还没安装。点「安装」，在弹出的系统窗口里点「是」。");
        public bool VCamCanInstall => VCam != null && VirtualCamera.Bundled && !VirtualCamera.IsInstalled();
        public bool VCamCanRemove => VCam != null && VirtualCamera.Bundled && VirtualCamera.IsInstalled();
        /// <summary>
        /// The start and stop delegates behind StartCloudSession and StopCloudSession. AttachCloud
        /// points them at CloudStartAsync and CloudStopAsync.
        /// </summary>
        private System.Func<string, string, Task<bool>>? _startCloud;
        private System.Func<Task>? _stopCloud;
        private Cloud.ICloudSession? _cloud;
        private string _cloudError = "";
        private System.Threading.Timer? _vcamTimer;
        private System.Threading.Timer? _timer;
        private string _status = "";
        private CloudStats? _stats;
        public string CloudChipText { get; set; } = "云端已就绪";
        /// <summary>
        /// Becomes true once the cloud reports "generating". OnCloudState uses it to tell a real
        /// drop apart from the idle states seen before output begins.
        /// </summary>
        private bool _cloudGenerating;
        private string _clock = "00:00";
        private string _cost = "0.0";
        /// <summary>
        /// Local estimate of points used while live. BeginLive starts it, heartbeats re-sync it,
        /// and it raises BalanceExhausted.
        /// </summary>
        private readonly BillingMeter _meter;
        public AppSettings Settings { get; }
        public PersonaLibrary Library { get; }
        public List<PersonaItem> Personas { get; private set; } = new();
        private bool _micOn = true;
        private string _backendDraft = "";
        private string _keyDraft = "";
        private string _dlgTitle = "";
        private string _dlgMsg = "";
        private string _dlgInput = "";
        private string _dlgOkText = "好";
        public List<PersonaItem> LibraryTiles { get; private set; } = new();
        public List<PersonaItem> OverviewTiles { get; private set; } = new();
        public Func<Task<string?>>? PickImageAsync { get; set; }
        public Action<string>? OpenUrl { get; set; }
        public string MonthUsedText { get; set; } = "";
        public string WeekRangeText { get; set; } = "";
        public string WeekSubtitle { get; set; } = "";
        public List<DayBar> Week { get; set; } = new();
        public string Used30Text { get; set; } = "0";
        public double[] Spark { get; set; } = System.Array.Empty<double>();
        public List<UsageRow> Recent { get; set; } = new();
        public string StatSessions { get; set; } = "0";
        public string StatDuration { get; set; } = "";
        public string StatAvg { get; set; } = "";
        public Func<string, string, Task<bool>>? StartCloudSession { get => _startCloud; set => _startCloud = value; }
        public Func<Task>? StopCloudSession { get => _stopCloud; set => _stopCloud = value; }
        /// <summary>
        /// Returns false with _cloudError set instead of throwing, so ToggleConnectAsync can show
        /// the reason. ConnectAsync returns the URL of the uploaded persona image, and a new URL is
        /// saved so later connections can pass it in again.
        /// </summary>
        private async Task<bool> CloudStartAsync(string key, string personaId)
        {
            _cloudError = "";
            _cloudGenerating = false;
            var p = Library.Items.FirstOrDefault(i => i.Id == personaId);
            if (p == null || _cloud == null) { _cloudError = "找不到这个形象。"; return false; }
            try
            {
                StatusText = "正在连接云端…（首次会上传形象图，需要几秒）";
                string url = await _cloud.ConnectAsync(
                    key, Settings.OverseasUseDomestic, Library.PathOf(p), p.RemoteUrl, null,
                    mirror: Settings.Mirror, plan: Perf.Plan);
                if (url != p.RemoteUrl) Library.RememberUrl(p.Id, url);
                CameraOn = true;
                return true;
            }
            catch (Exception e)
            {
                _cloudError = "连接云端失败：" + FriendlyCloudError(e);
                // The disconnect is best effort; its own failure is ignored so that the first
                // error message stays.
                try { await _cloud.DisconnectAsync(); } catch { }
                CameraOn = false;
                return false;
            }
        }
        private async Task CloudStopAsync()
        {
            if (_cloud == null) return;
            await _cloud.DisconnectAsync();
            CameraOn = false;
        }
        /// <summary>
        /// Changes the persona on a running connection without disconnecting, and saves the
        /// returned image URL just as CloudStartAsync does.
        /// </summary>
        private async Task SwitchCloudPersonaAsync(string id)
        {
            var p = Library.Items.FirstOrDefault(i => i.Id == id);
            if (p == null || _cloud == null) return;
            try
            {
                StatusText = "正在切换形象…";
                string url = await _cloud.SwitchPersonaAsync(
                    Library.PathOf(p), p.RemoteUrl);
                if (url != p.RemoteUrl) Library.RememberUrl(p.Id, url);
                // The status text is cleared only if the connection is still live by the time the
                // switch finishes.
                if (Phase == Phase.Live) StatusText = "";
            }
            catch (Exception e) { Notice("切换形象失败：" + FriendlyCloudError(e)); }
        }
        /// <summary>
        /// A missing native runtime is recognised by the exception type or by text in the message.
        /// Known SDK error codes get fixed user messages, and anything else falls back to the
        /// scrubbed message.
        /// </summary>
        public static string FriendlyCloudError(Exception e)
        {
            string m = e.Message ?? "";
            if (e is DllNotFoundException || e is BadImageFormatException ||
                m.Contains("Unable to load", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("0x8007007E"))
                return "缺少运行库，请先安装「Microsoft Visual C++ 运行库（x64）」后重开灵镜。";
            if (e is Alnovia.SDK.AlnoviaException xe)
                return xe.Code switch
                {
                    Alnovia.SDK.AlnoviaErrorCode.MicrophonePermissionDenied => "没有麦克风权限。",
                    Alnovia.SDK.AlnoviaErrorCode.CameraPermissionDenied => "没有摄像头权限。",
                    Alnovia.SDK.AlnoviaErrorCode.InvalidApiKey => "临时凭证无效或已过期，请再点一次连接。",
                    Alnovia.SDK.AlnoviaErrorCode.UnsafeImage => "这张形象图没通过安全检查，请换一张。",
                    Alnovia.SDK.AlnoviaErrorCode.Timeout or Alnovia.SDK.AlnoviaErrorCode.NetworkError =>
                        "网络不通或太慢，请检查网络后重试。",
                    _ => Brand.Scrub(m),
                };
            return Brand.Scrub(m);
        }
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Raise(params string[] names)
        {
            // A separate event is raised for each name, in the order given.
            foreach (var n in names) PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
        }
        /// <summary>
        /// An empty property name tells bindings that every property may have changed.
        /// Integrity.Finished uses this because IntegrityText and the login guards read the result.
        /// </summary>
        private void RaiseAll() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        /// <summary>
        /// Returns true only when the value really changed. The name comes from the calling
        /// property, so this must be called from inside that property's setter.
        /// </summary>
        private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
        {
            if (EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            Raise(name!);
            return true;
        }
        /// <summary>
        /// The clock argument is passed to the BillingMeter, and auth replaces the AuthClient that
        /// would otherwise be built from ServerConfig. The balance saved last time is restored and
        /// also used as the peak, so the remaining-balance bar starts full.
        /// </summary>
        public MainViewModel(AppSettings settings, PersonaLibrary library,
            Func<DateTime>? clock = null, AuthClient? auth = null)
        {
            Settings = settings;
            Library = library;
            _meter = new BillingMeter(clock);
            Perf = new PerfController(TierPlans.ParseMode(settings.PerfMode));
            Auth = auth ?? new AuthClient(ServerConfig.Resolve());
            // Outside a test machine the developer, test and stored-key options are switched off
            // in memory on every start.
            if (!TestMachine.IsTestMachine)
            {
                settings.DeveloperMode = false;
                settings.TestMode = false;
                settings.PreferStoredKey = false;
            }
            // When the meter runs out the connection is ended without waiting, and the heartbeat
            // or EndLiveAsync then brings the server's own balance.
            _meter.BalanceExhausted += () =>
            {
                Notice("积分已用完，已自动断开。请充值后再连接。");
                _ = EndLiveAsync();
            };
            if (settings.LastBalance is double lb)
            {
                _balance = lb;
                BalanceKnown = true;
                _peak = lb;
            }
            // IntegrityText reads Integrity.Passed, which the background check sets later.
            Integrity.Finished += () => Dispatcher.UIThread.Post(RaiseAll);
            RefreshLibrary();
        }
        private int _page;
        private bool _showAccount;
        /// <summary>
        /// Besides the page flags this raises every title, badge and visibility value that reads
        /// Page.
        /// </summary>
        public int Page
        {
            get => _page;
            set
            {
                if (_page == value) return;
                _page = value;
                Raise(nameof(Page), nameof(IsPage0), nameof(IsPage1), nameof(IsPage2),
                      nameof(IsPage3), nameof(IsPage4), nameof(IsPage5), nameof(IsPage6),
                      nameof(PageTitle), nameof(PageSubtitle), nameof(ShowTopUp),
                      nameof(ShowCloudChip), nameof(NavSettingsOn));
            }
        }
        public bool IsPage0 => Page == 0;
        public bool IsPage1 => Page == 1;
        public bool IsPage2 => Page == 2;
        public bool IsPage3 => Page == 3;
        public bool IsPage4 => Page == 4;
        public bool IsPage5 => Page == 5;
        public bool IsPage6 => Page == 6;
        public bool NavSettingsOn => Page == 4;
        /// <summary>
        /// The top-up entry is shown only on the workbench (0) and the account page (5).
        /// </summary>
        public bool ShowTopUp => Page == 0 || Page == 5;
        public bool ShowCloudChip => Page == 0;
        public bool ShowAccount
        {
            get => _showAccount;
            set => Set(ref _showAccount, value);
        }
        /// <summary>
        /// Page 4 and any unknown number both show the settings title.
        /// </summary>
        public string PageTitle => Page switch
        {
            0 => "工作台",
            1 => "形象库",
            2 => "画面",
            3 => "安全与费用",
            5 => "账户与用量",
            6 => "代理后台",
            _ => "设置",
        };
        public string PageSubtitle => Page switch
        {
            0 => "实时换人 · 摄像头画面已在云端换成所选形象",
            1 => "管理你的换人形象",
            2 => "输出画面与可选的虚拟摄像头",
            3 => "计费规则、会员卡和自动保护",
            5 => "积分余额、使用时长和每次连接的花费",
            6 => "推广码、客户、下级代理与佣金",
            _ => "账号、连接与画面选项",
        };
        public bool BalanceKnown { get; private set; }
        private double _balance;
        /// <summary>
        /// The highest balance seen, which is the denominator of the bar. Peak 3000 and balance 750
        /// give 0.25, shown as "25%".
        /// </summary>
        private double _peak;
        public double Balance => _balance;
        public string BalanceText => BalanceKnown ? Points.FormatInt(_balance) : "—";
        public double RemainMinutes => Points.Minutes(_balance);
        public string RemainMinutesText => BalanceKnown ? Math.Round(RemainMinutes).ToString("0") : "—";
        public double RemainFraction =>
            (BalanceKnown && _peak > 0) ? Math.Clamp(_balance / _peak, 0, 1) : 0;
        public string RemainPercentText =>
            BalanceKnown ? $"{Math.Floor(RemainFraction * 100)}%" : "—";
        public double BalanceBarFraction => RemainFraction;
        /// <summary>
        /// The bar scales a fixed full width by RemainFraction, so it is empty whenever the balance
        /// is unknown or the peak is 0.
        /// </summary>
        public double BarWidth => 270.6 * RemainFraction;

        /// <summary>
        /// Negative points are clamped to 0, and a higher value raises the peak. The value is
        /// written to settings and saved on every call, so the next start can show it before any
        /// server reply.
        /// </summary>
        public void SetBalance(double points)
        {
            _balance = Math.Max(0, points);
            BalanceKnown = true;
            if (_balance > _peak) _peak = _balance;
            Settings.LastBalance = _balance;
            Settings.Save();
            Raise("Balance", "BalanceText", "ShowBalanceBadge", "BalanceBadgeText",
                  "RemainMinutes", "RemainMinutesText", "RemainFraction", "RemainPercentText",
                  "BalanceBarFraction", "BarWidth", "BalanceHoursText");
        }
        public string RateText => $"每分钟 {Points.PerMinute:0} 积分 · 连接后计费";
        public string RateShortText => $"每分钟 {Points.PerMinute:0} 积分";
        private Phase _phase;
        public Phase Phase
        {
            get => _phase;
            private set
            {
                // The performance controller is told first, and then every phase-dependent text
                // and frame source is raised.
                if (Set(ref _phase, value))
                {
                    PerfPhaseChanged(value);
                    Raise(nameof(ConnectText), nameof(IsLive), nameof(IsBusy), nameof(StripText), nameof(BadgeText),
                  nameof(MainHub), nameof(ThumbHub), nameof(ShowPlaceholder), nameof(ShowThumb),
                  nameof(VCamText), nameof(ResolutionText), nameof(FpsText));
                }
            }
        }
        public bool IsLive => Phase == Phase.Live;
        public bool IsBusy => Phase == Phase.Connecting;
        public string ConnectText => Phase switch { Phase.Connecting => "连接中…", Phase.Live => "断开", _ => "连接" };
        public string StatusText
        {
            get => _status;
            // The text is scrubbed before the comparison, so a change that only alters scrubbed
            // parts raises nothing.
            private set { if (Set(ref _status, Brand.Scrub(value))) Raise(nameof(HasStatusMessage)); }
        }
        public bool HasStatusMessage => !string.IsNullOrEmpty(_status);
        public string StripText => Phase switch
        {
            Phase.Connecting => "连接中",
            Phase.Live => "连线中 · 计费中",
            _ => "未连接 · 不计费",
        };
        public string BadgeText => Phase switch
        {
            Phase.Connecting => "连接中",
            Phase.Live => "已连线",
            _ => "未连接",
        };
        public string ClockText { get => _clock; private set => Set(ref _clock, value); }
        public string CostText { get => _cost; private set => Set(ref _cost, value); }
        /// <summary>
        /// Shows the real size while live with non-zero stats, and otherwise a nominal size for the
        /// plan's downlink level.
        /// </summary>
        public string ResolutionText =>
            IsLive && _stats is { Width: > 0 and var w, Height: > 0 and var h } ? $"{w}×{h}" : NominalSize(Perf.Plan.DownlinkLevel);
        /// <summary>
        /// A live reported frame rate above 0 is shown as it is. Otherwise the effective plan rate
        /// is used while live and the capture rate in preview.
        /// </summary>
        public string FpsText =>
            IsLive && _stats is { Fps: > 0 } s ? $"{s.Fps} 帧/秒" : $"{(IsLive ? PerfState.EffectiveFps(Perf.Plan) : Perf.Plan.CaptureFps)} 帧/秒";
        /// <summary>
        /// Scales 1920×1080 by the level: level 1 or lower is full size, level 3 gives 1440×810,
        /// and level 5 or higher gives 960×540.
        /// </summary>
        private static string NominalSize(int level)
        {
            double s = level switch { <= 1 => 1.0, 2 => 0.9, 3 => 0.75, 4 => 0.6, _ => 0.5 };
            return $"{(int)(1920 * s)}×{(int)(1080 * s)}";
        }
        private bool _cameraOn;
        public bool CameraOn
        {
            get => _cameraOn;
            private set
            {
                // The performance controller is told about preview on or off, then the camera
                // texts and frame sources are raised.
                if (Set(ref _cameraOn, value))
                {
                    Perf.SetPreview(value);
                    Raise(nameof(CameraIcon), nameof(CamTitle), nameof(CamHint), nameof(CamButtonText),
                          nameof(CameraText), nameof(MainHub), nameof(ThumbHub), nameof(ShowPlaceholder), nameof(ShowThumb));
                }
            }
        }
        public bool MicOn
        {
            get => _micOn;
            private set { if (Set(ref _micOn, value)) Raise(nameof(MicIcon)); }
        }
        public string CameraIcon => CameraOn ? "video" : "videoslash";
        public string MicIcon => "mic";
        public string CamTitle => CameraOn ? "摄像头已打开" : "摄像头已关闭";
        public string CamHint => CameraOn ? "正在等待摄像头画面…" : "点「打开摄像头」预览；点「连接」会自动打开";
        public string CamButtonText => CameraOn ? "关闭摄像头" : "打开摄像头";
        public string CameraText => CameraOn ? "默认摄像头" : "摄像头已关闭";
        /// <summary>
        /// This property and the other settings-backed ones below write through to AppSettings and
        /// save it on every set.
        /// </summary>
        public bool DisconnectWhenIdle
        {
            get => Settings.DisconnectWhenIdle;
            set { Settings.DisconnectWhenIdle = value; Settings.Save(); Raise(nameof(DisconnectWhenIdle)); }
        }

        public bool LowBalanceAlert
        {
            get => Settings.LowBalanceAlert;
            set { Settings.LowBalanceAlert = value; Settings.Save(); Raise(nameof(LowBalanceAlert), nameof(LowBalanceChip)); }
        }
        public string LowBalanceChip => Settings.LowBalanceAlert ? "常开" : "已关";
        public bool IsPerfAuto => Perf.Mode == PerfMode.Auto;
        public bool IsPerfSmooth => Perf.Mode == PerfMode.Smooth;
        public bool IsPerfQuality => Perf.Mode == PerfMode.Quality;
        public string PerfText => Perf.Text;
        public string PerfLogHint => "诊断日志只记录档位、帧率和各环节耗时，不含密码、密钥和画面。";
        /// <summary>
        /// Does nothing when the mode is unchanged. Otherwise the mode key is persisted before the
        /// controller switches, and every plan-dependent text is raised.
        /// </summary>
        public void SetPerfMode(PerfMode m)
        {
            if (m == Perf.Mode) return;
            Settings.PerfMode = TierPlans.ModeKey(m);
            Settings.Save();
            Perf.SetMode(m);
            Raise(nameof(IsPerfAuto), nameof(IsPerfSmooth), nameof(IsPerfQuality),
                  nameof(PerfText), nameof(ResolutionText), nameof(FpsText), nameof(ThumbHub), nameof(ShowThumb));
        }

        public bool AutoBrighten
        {
            get => Settings.AutoBrighten;
            set { Settings.AutoBrighten = value; Settings.Save(); Raise(nameof(AutoBrighten)); }
        }

        public bool Mirror
        {
            get => Settings.Mirror;
            set { Settings.Mirror = value; Settings.Save(); Raise(nameof(Mirror)); }
        }

        public bool ConsentChecked
        {
            get => Settings.ConsentChecked;
            set { Settings.ConsentChecked = value; Settings.Save(); Raise(nameof(ConsentChecked)); }
        }
        public bool TestMode
        {
            get => Settings.TestMode;
            set { Settings.TestMode = value; Settings.Save(); Raise(nameof(TestMode)); }
        }

        public bool DeveloperMode
        {
            get => Settings.DeveloperMode;
            set { Settings.DeveloperMode = value; Settings.Save(); Raise(nameof(DeveloperMode)); RaiseAccount(); }
        }

        public bool PreferStoredKey
        {
            get => Settings.PreferStoredKey;
            set { Settings.PreferStoredKey = value; Settings.Save(); Raise(nameof(PreferStoredKey)); }
        }
        public bool OverseasUseDomestic
        {
            get => Settings.OverseasUseDomestic;
            set { Settings.OverseasUseDomestic = value; Settings.Save(); Raise(nameof(OverseasUseDomestic)); }
        }

        public string CustomerServiceUrl
        {
            get => Settings.CustomerServiceUrl;
            set { Settings.CustomerServiceUrl = value ?? ""; Settings.Save(); Raise(nameof(CustomerServiceUrl)); }
        }
        public string BackendUrl
        {
            // The draft is shown while it is not empty, so typing does not change the stored URL
            // until CommitBackendUrl runs.
            get => _backendDraft.Length > 0 ? _backendDraft : Settings.BackendUrl;
            set { _backendDraft = value ?? ""; Raise(nameof(BackendUrl)); }
        }

        /// <summary>
        /// An empty draft changes nothing. A draft that BackendRules rejects is thrown away and the
        /// reason is shown. An accepted one is stored without trailing slashes.
        /// </summary>
        public void CommitBackendUrl()
        {
            string t = (_backendDraft ?? "").Trim();
            if (t.Length == 0) return;
            if (!BackendRules.IsAllowed(t, out string why))
            {
                _backendDraft = "";
                Raise(nameof(BackendUrl));
                Notice(why);
                return;
            }
            Settings.BackendUrl = t.TrimEnd('/');
            Settings.Save();
            _backendDraft = "";
            Raise(nameof(BackendUrl));
        }

        public string KeyDraft { get => _keyDraft; set => Set(ref _keyDraft, value ?? ""); }
        /// <summary>
        /// Shows only the first eight and last four characters of the device id.
        /// </summary>
        public string DeviceIdShort
        {
            get
            {
                string d = DeviceBinding.DeviceId;
                return d.Substring(0, 8) + "…" + d.Substring(d.Length - 4);
            }
        }
        public string DeviceLimitText => $"每个账号最多同时绑定 {DeviceBinding.MaxDevicesPerAccount} 台设备";
        /// <summary>
        /// Integrity.Passed is a nullable bool, and null means the check is still running.
        /// </summary>
        public string IntegrityText => Integrity.Passed switch
        {
            true => "程序校验：通过",
            false => "程序校验：未通过，请重新安装",
            _ => "程序校验：检查中…",
        };
        public string VirtualCamState => "未开启";
        /// <summary>
        /// One dialog is shared by notices, confirmations and prompts. _dlgOk holds the callback
        /// for the OK button, which the input text is passed to.
        /// </summary>
        private bool _dlgVisible, _dlgInputOn, _dlgCancel;
        private Action<string>? _dlgOk;
        public bool DialogVisible { get => _dlgVisible; private set => Set(ref _dlgVisible, value); }
        public string DialogTitle { get => _dlgTitle; private set => Set(ref _dlgTitle, value); }
        public string DialogMessage { get => _dlgMsg; private set => Set(ref _dlgMsg, Brand.Scrub(value)); }
        public bool DialogHasInput { get => _dlgInputOn; private set => Set(ref _dlgInputOn, value); }
        public string DialogInput { get => _dlgInput; set => Set(ref _dlgInput, value ?? ""); }
        public bool DialogShowCancel { get => _dlgCancel; private set => Set(ref _dlgCancel, value); }
        public string DialogOkText { get => _dlgOkText; private set => Set(ref _dlgOkText, value); }
        /// <summary>
        /// A new notice replaces whatever dialog is open, including a pending confirmation, whose
        /// callback is dropped.
        /// </summary>
        public void Notice(string message)
        {
            DialogTitle = "提示"; DialogMessage = message;
            DialogHasInput = false; DialogShowCancel = false; DialogOkText = "好";
            _dlgOk = null; DialogVisible = true;
        }

        public void Confirm(string title, string message, string okText, Action onOk)
        {
            DialogTitle = title; DialogMessage = message;
            DialogHasInput = false; DialogShowCancel = true; DialogOkText = okText;
            // The confirmation callback takes no input, so it is wrapped to ignore the dialog
            // text.
            _dlgOk = _ => onOk(); DialogVisible = true;
        }

        public void Ask(string title, string message, string initial, Action<string> onOk)
        {
            DialogTitle = title; DialogMessage = message;
            DialogInput = initial; DialogHasInput = true; DialogShowCancel = true; DialogOkText = "确定";
            _dlgOk = onOk; DialogVisible = true;
        }
        public PersonaItem? SelectedPersona => Personas.FirstOrDefault(p => p.IsSelected);
        public string PersonaName => SelectedPersona?.Name ?? "—";
        public int PersonaCount => Personas.Count;
        public string PersonaCountText => $"共 {Personas.Count} 个，连线中点一下即可切换，不断线";
        public string LibraryTotalText => $"共 {Personas.Count} 个";
        public string LibraryCountText => $"已有 {Personas.Count} 个形象";
        /// <summary>
        /// Each image is decoded at a width of 360. If reading or decoding fails, the tile simply
        /// has no image. Each command captures its own copy of the id so that it acts on the right
        /// persona.
        /// </summary>
        public void RefreshLibrary()
        {
            var result = new List<PersonaItem>();
            foreach (var e in Library.Items)
            {
                Avalonia.Media.Imaging.Bitmap? bmp = null;
                try
                {
                    using var stream = System.IO.File.OpenRead(Library.PathOf(e));
                    bmp = Bitmap.DecodeToWidth(stream, 360, BitmapInterpolationMode.HighQuality);
                }
                catch { }
                string id = e.Id;
                result.Add(new PersonaItem
                {
                    Id = id,
                    Name = e.Name,
                    Image = bmp,
                    SelectCommand = new RelayCommand(_ => SelectPersona(id)),
                    RenameCommand = new RelayCommand(_ => RenamePersona(id)),
                    DeleteCommand = new RelayCommand(_ => DeletePersona(id)),
                });
            }
            var old = Personas;
            Personas = result;
            // The saved selection is used when it still exists, and otherwise the first persona;
            // the choice is written back to settings when it differs.
            var sel = result.FirstOrDefault(p => p.Id == Settings.SelectedPersonaId)
                      ?? result.FirstOrDefault();
            if (sel != null)
            {
                sel.IsSelected = true;
                if (Settings.SelectedPersonaId != sel.Id)
                {
                    Settings.SelectedPersonaId = sel.Id;
                    Settings.Save();
                }
            }
            var upload = new PersonaItem { IsUpload = true, Name = "新建" };
            // The library grid puts the upload tile first. The overview shows at most five
            // personas followed by its own separate upload tile.
            LibraryTiles = new[] { upload }.Concat(result).ToList();
            OverviewTiles = result.Take(5)
                .Concat(new[] { new PersonaItem { IsUpload = true, Name = "新建" } }).ToList();
            Raise(nameof(Personas), nameof(LibraryTiles), nameof(OverviewTiles), nameof(PersonaName), nameof(PersonaCount),
                  nameof(PersonaCountText), nameof(LibraryTotalText), nameof(LibraryCountText));
            // The previous tiles' bitmaps are released once nothing is bound to them.
            foreach (var p in old) p.Image?.Dispose();
        }
        /// <summary>
        /// An unknown id is ignored. While live, the new persona is sent to the running cloud
        /// session without disconnecting.
        /// </summary>
        public void SelectPersona(string id)
        {
            if (Personas.FirstOrDefault(x => x.Id == id) == null) return;
            foreach (var p in Personas) p.IsSelected = p.Id == id;
            Settings.SelectedPersonaId = id;
            Settings.Save();
            Raise(nameof(PersonaName));
            if (Phase == Phase.Live) _ = SwitchCloudPersonaAsync(id);
        }
        /// <summary>
        /// Consent and a file picker are both needed; a cancelled pick returns null or empty and
        /// does nothing.
        /// </summary>
        public async Task UploadPersonaAsync()
        {
            if (!ConsentChecked)
            {
                Notice("请先勾选「已获本人同意」：只有取得本人同意，才能上传他的形象。");
                return;
            }
            if (PickImageAsync == null) { Notice("这里暂时不能选文件。"); return; }
            string? path = await PickImageAsync();
            if (string.IsNullOrEmpty(path)) return;
            AddPersonaFromFile(path);
        }
        /// <summary>
        /// Checks consent again because it can be called without going through UploadPersonaAsync.
        /// Library.Add reports failures through the error out-parameter, which is shown as a
        /// notice.
        /// </summary>
        public bool AddPersonaFromFile(string path)
        {
            if (!ConsentChecked) { Notice("请先勾选「已获本人同意」。"); return false; }
            var entry = Library.Add(path, out string? error);
            if (entry == null) { Notice(error!); return false; }
            RefreshLibrary();
            SelectPersona(entry.Id);
            return true;
        }
        public void RenamePersona(string id)
        {
            var p = Personas.FirstOrDefault(x => x.Id == id);
            if (p == null) return;
            // Library.Rename decides whether a name is valid, and its error message is shown if it
            // refuses.
            Ask("重命名形象", "给这个形象起个好记的名字（最多 20 个字）。", p.Name, name =>
            {
                if (!Library.Rename(id, name, out string? e)) { Notice(e!); return; }
                RefreshLibrary();
            });
        }
        /// <summary>
        /// The persona in use cannot be deleted while connecting or live. Deleting the selected one
        /// clears the saved selection, so RefreshLibrary then picks the first persona left.
        /// </summary>
        public void DeletePersona(string id)
        {
            var p = Personas.FirstOrDefault(x => x.Id == id);
            if (p == null) return;
            if (Phase != Phase.Preview && p.IsSelected)
            {
                Notice("正在使用的形象不能在连线中删除。");
                return;
            }
            Confirm("删除形象", "确定删除「" + p.Name + "」吗？这张图会从本机删除，不能恢复。", "删除", () =>
            {
                Library.Delete(id);
                if (Settings.SelectedPersonaId == id) Settings.SelectedPersonaId = "";
                RefreshLibrary();
            });
        }
        public void Execute(string cmd)
        {
            // "persona:" is 8 characters long, so the rest of the string is the persona id.
            if (cmd.StartsWith("persona:")) { SelectPersona(cmd.Substring(8)); return; }
            switch (cmd)
            {
                case "cmd:connect": _ = ToggleConnectAsync(); break;
                case "cmd:camera": ToggleCamera(); break;
                case "cmd:mic":
                    Notice("声音不经灵镜：灵镜只处理画面，声音由会议软件直接用你的麦克风采集。请在会议软件里选择和调节麦克风。");
                    break;
                case "cmd:mirror": Mirror = !Mirror; break;
                case "cmd:upload": _ = UploadPersonaAsync(); break;
                case "cmd:perf-auto": SetPerfMode(PerfMode.Auto); break;
                case "cmd:perf-smooth": SetPerfMode(PerfMode.Smooth); break;
                case "cmd:perf-quality": SetPerfMode(PerfMode.Quality); break;
                case "cmd:openlogs": OpenLogFolder(); break;
                case "cmd:topup": Page = 3; ShowAccount = false; break;
                case "cmd:support": OpenSupport(); break;
                case "cmd:settings": Page = 4; ShowAccount = false; break;
                case "cmd:savekey": SaveKey(); break;
                case "cmd:vcam-install": _ = InstallVCamAsync(true); break;
                case "cmd:vcam-remove": _ = InstallVCamAsync(false); break;
                case "cmd:dialog-ok":
                    // The callback and the input are taken, and the dialog is cleared, before the
                    // callback runs, so a callback that opens another dialog, such as Rename's
                    // failure notice, is not hidden or cleared afterwards.
                    var ok = _dlgOk; string input = DialogInput;
                    DialogVisible = false; _dlgOk = null;
                    ok?.Invoke(input);
                    break;
                case "cmd:dialog-cancel":
                    DialogVisible = false; _dlgOk = null;
                    break;
                // Anything not handled here goes to ExecuteAccount; its return value is ignored,
                // so an unknown command does nothing.
                default: ExecuteAccount(cmd); break;
            }
        }
        private void OpenSupport()
        {
            if (Uri.TryCreate(Settings.CustomerServiceUrl?.Trim() ?? "", UriKind.Absolute, out var u)
                && (u.Scheme == "http" || u.Scheme == "https") && OpenUrl != null)
            {
                OpenUrl(u.ToString());
                return;
            }
            Notice("请联系客服充值（暂不支持在线付款）。客服链接还没设置，可在「设置」里填写。");
        }
        /// <summary>
        /// The draft is cleared only when CredentialStore accepts the key; its message is shown
        /// either way.
        /// </summary>
        private void SaveKey()
        {
            if (CredentialStore.TrySave(KeyDraft, out string msg)) KeyDraft = "";
            Notice(msg);
        }
        /// <summary>
        /// Pressing while live disconnects. Otherwise the checks run in order: integrity, consent,
        /// a selected persona, test mode, and a known balance of at least two minutes' worth of
        /// points. An unknown balance does not block a connection.
        /// </summary>
        public async Task ToggleConnectAsync()
        {
            if (Phase == Phase.Connecting) return;
            if (Phase == Phase.Live) { await EndLiveAsync(); return; }
            if (Integrity.Passed == false)
            {
                Notice("程序文件校验未通过，已禁止连接。请重新下载安装灵镜。");
                return;
            }
            if (!ConsentChecked)
            {
                Notice("请先勾选「已获本人同意」。换成真人必须先取得本人同意。");
                return;
            }
            if (SelectedPersona == null)
            {
                Notice("请先在形象库里选一个形象。");
                return;
            }
            if (Settings.TestMode)
            {
                StatusText = "测试模式 · 只在本机做滤镜，不创建云端会话";
                return;
            }
            if (BalanceKnown && _balance < Points.PerMinute * 2)
            {
                Notice("积分不足 2 分钟，请先充值。");
                return;
            }
            Phase = Phase.Connecting;
            StatusText = "";
            try
            {
                // The key comes from the stored credential when that option is on. Otherwise
                // normal users open a server billing session, and test-machine developers get a
                // token from the configured backend.
                string? key = Settings.PreferStoredKey ? CredentialStore.Load() : null;
                if (key == null)
                {
                    if (!IsTestMachineDev)
                    {
                        // Without a login the phase goes back to Preview and NeedLogin is raised
                        // so the login view appears.
                        if (!LoggedIn)
                        {
                            Phase = Phase.Preview;
                            StatusText = "";
                            Raise(nameof(NeedLogin));
                            return;
                        }
                        var start = await Auth.StartSessionAsync(SelectedPersona.Id);
                        key = start.Key;
                        _serverSessionId = start.SessionId;
                        SetBalance(start.Points);
                    }
                    else
                    {
                        if (!BackendRules.IsAllowed(Settings.BackendUrl, out string why))
                        {
                            Phase = Phase.Preview;
                            StatusText = "";
                            Notice(why);
                            return;
                        }
                        var issued = await Core.TokenClient.IssueAsync(Settings.BackendUrl);
                        key = issued.Key;
                        if (issued.Remaining is int rem) SetBalance(rem);
                    }
                }
                // With no cloud engine attached, the server session that was just opened is closed
                // again, so no billing keeps running.
                if (StartCloudSession == null)
                {
                    Phase = Phase.Preview;
                    StatusText = "已取得临时凭证 · 云端引擎待接入，未开始计费";
                    await EndServerSessionAsync();
                    return;
                }
                if (!await StartCloudSession(key, SelectedPersona.Id))
                {
                    Phase = Phase.Preview;
                    StatusText = _cloudError;
                    // The server session is closed in the background, and the cloud error text
                    // stays in the status line.
                    _ = EndServerSessionAsync();
                    return;
                }
                BeginLive();
            }
            catch (AuthException e) when (e.IsSessionLost)
            {
                Phase = Phase.Preview;
                ForceLogout(e.Message);
            }
            catch (Exception e)
            {
                Phase = Phase.Preview;
                _ = EndServerSessionAsync();
                StatusText = Brand.Scrub(e.Message);
            }
        }
        /// <summary>
        /// The meter starts from the current balance before the phase changes. The one-second timer
        /// posts to the UI thread because TickOnce updates bound properties, and any earlier timer
        /// is disposed so that ticks do not double.
        /// </summary>
        public void BeginLive()
        {
            _meter.Start(_balance);
            Phase = Phase.Live;
            StatusText = "";
            _timer?.Dispose();
            _timer = new System.Threading.Timer(_ => Dispatcher.UIThread.Post(TickOnce), null, 1000, 1000);
        }
        public void TickOnce()
        {
            // A tick already posted can arrive after the connection ended, so it does nothing
            // outside Live.
            if (Phase != Phase.Live) return;
            int elapsed = (int)_meter.ElapsedSeconds;
            ClockText = Points.Clock(elapsed);
            CostText = $"{_meter.Used:0.0}";
            // Between heartbeats the balance follows the meter's estimate; it is not persisted
            // here.
            _balance = _meter.Remaining;
            Raise(nameof(Balance), nameof(BalanceText), nameof(ShowBalanceBadge), nameof(BalanceBadgeText),
                  nameof(RemainMinutes), nameof(RemainMinutesText), nameof(RemainFraction), nameof(RemainPercentText), nameof(BarWidth));
            // The warning shows once per connection, only when the alert is on and the balance is
            // above zero but below two minutes' worth of points.
            if (Settings.LowBalanceAlert && _balance > 0 && _balance < Points.PerMinute * 2 && !_warned)
            {
                _warned = true;
                StatusText = "积分快用完了 · 不足 2 分钟";
            }
            // The meter is ticked after the values are shown and before the heartbeat check, which
            // is where BalanceExhausted can fire.
            _meter.Tick();
            HeartbeatIfDue();
        }
        /// <summary>
        /// Runs in order: stop the timer, stop the cloud, stop the server session so its balance is
        /// known, then stop the meter. The server's balance is preferred over the meter's. If it
        /// runs a second time, the timer, session id and meter are already cleared, so it only sets
        /// the phase again.
        /// </summary>
        public async Task EndLiveAsync()
        {
            _timer?.Dispose(); _timer = null;
            // Our own teardown makes the cloud report idle; it must not read as the cloud dropping.
            _cloudGenerating = false;
            if (StopCloudSession != null)
            {
                try { await StopCloudSession(); } catch { }
            }
            var serverBal = await EndServerSessionAsync();
            if (_meter.Running)
            {
                var (points, seconds, balance) = _meter.Stop();
                SetBalance(serverBal ?? balance);
                StatusText = $"已断开 · 本次 {Points.Clock((int)seconds)}，用了 {points:0.0} 积分";
            }
            _warned = false;
            Phase = Phase.Preview;
        }
        private bool _warned;
        private string? _balanceHoursOverride;
        /// <summary>
        /// A value that was set takes priority. Otherwise the text is empty below 60 minutes; 125.4
        /// minutes rounds to 125, which gives 2 hours 5 minutes.
        /// </summary>
        public string BalanceHoursText
        {
            get
            {
                if (_balanceHoursOverride != null) return _balanceHoursOverride;
                if (!BalanceKnown || RemainMinutes < 60) return "";
                int whole = (int)Math.Round(RemainMinutes);
                return $"（{whole / 60} 小时 {whole % 60} 分）";
            }
            set { _balanceHoursOverride = value; }
        }

        private bool _hasUsageData;
        public bool HasUsageData
        {
            get => _hasUsageData;
            set { if (Set(ref _hasUsageData, value)) Raise(nameof(NoUsageData)); }
        }
        public bool NoUsageData => !_hasUsageData;
        public bool ShowBalanceBadge => BalanceKnown;
        /// <summary>
        /// The same two-minute threshold used by the connect check and the low-balance warning.
        /// </summary>
        public string BalanceBadgeText => RemainMinutes >= 2 ? "额度充足" : "额度不足";
        public bool ShowIdleDisconnect => Features.IdleDisconnect;
        public bool ShowAutoBrighten => Features.AutoBrighten;
        /// <summary>
        /// With idle disconnect hidden, the low-balance option moves to column 0 and spans three
        /// columns.
        /// </summary>
        public int LowAlertColumn => Features.IdleDisconnect ? 2 : 0;
        public int LowAlertSpan => Features.IdleDisconnect ? 1 : 3;
        /// <summary>
        /// Lets the caller set the bar's denominator directly; the balance itself is left
        /// unchanged.
        /// </summary>
        public void SetPeak(double p)
        {
            _peak = p;
            Raise(nameof(RemainFraction), nameof(RemainPercentText), nameof(BarWidth));
        }
        /// <summary>
        /// Only Live starts live mode in the performance controller; Connecting and Preview both
        /// end it.
        /// </summary>
        private void PerfPhaseChanged(Phase p)
        {
            if (Perf == null) return;
            if (p == Phase.Live) Perf.BeginLive();
            else Perf.EndLive();
        }
        /// <summary>
        /// The log folder is created on every platform but opened only on Windows; any failure is
        /// ignored.
        /// </summary>
        private void OpenLogFolder()
        {
            try
            {
                System.IO.Directory.CreateDirectory(PerfLog.Dir);
                if (!System.OperatingSystem.IsWindows()) return;
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(
                    "explorer.exe", "\"" + PerfLog.Dir + "\"")
                { UseShellExecute = true });
            }
            catch { }
        }
        /// <summary>
        /// Wires a cloud session into the view model. Each call subscribes to the Perf and cloud
        /// events again and creates another camera polling timer.
        /// </summary>
        public void AttachCloud(Cloud.ICloudSession session, VirtualCamera? vcam = null, bool benchmark = true)
        {
            _cloud = session;
            VCam = vcam;
            if (!PerfLog.Ready) PerfLog.Init();
            Perf.Attach(session);
            Perf.PlanChanged += (_, _) => Dispatcher.UIThread.Post(() =>
                Raise(nameof(PerfText), nameof(ResolutionText), nameof(FpsText), nameof(ThumbHub), nameof(ShowThumb)));
            if (benchmark)
            {
                // The benchmark runs on a worker thread, and only the property notifications are
                // posted back to the UI thread. A failure is written to the performance log.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        Perf.SetBench(PerfBench.Run(14));
                        Dispatcher.UIThread.Post(() =>
                            Raise(nameof(PerfText), nameof(ResolutionText), nameof(FpsText)));
                    }
                    catch (Exception e)
                    {
                        PerfLog.Write("bench-fail", e.Message);
                    }
                });
            }
            StartCloudSession = CloudStartAsync;
            StopCloudSession = CloudStopAsync;
            // Cloud state and stats are handled on the UI thread because both change bound
            // properties.
            _cloud.StateChanged += n => Dispatcher.UIThread.Post(() => OnCloudState(n));
            _cloud.StatsChanged += s => Dispatcher.UIThread.Post(() =>
            {
                _stats = s;
                Raise(nameof(ResolutionText), nameof(FpsText));
            });
            if (VCam != null && VirtualCamera.IsInstalled()) StartVCam();
            // Every 1.5 seconds this starts the virtual camera once it is installed and refreshes
            // its status texts.
            _vcamTimer = new System.Threading.Timer(
                _ => Dispatcher.UIThread.Post(RefreshVCam), null, 1500, 1500);
            Raise(nameof(MainHub), nameof(ThumbHub), nameof(ShowPlaceholder), nameof(ShowThumb), nameof(VCamText));
        }
        /// <summary>
        /// "generating" marks real output. Once it has been seen, an "idle" or "disconnecting"
        /// while live is treated as the cloud dropping, and the connection is ended so billing
        /// stops.
        /// </summary>
        public void OnCloudState(string state)
        {
            if (state == "generating") { _cloudGenerating = true; if (Phase == Phase.Live) StatusText = ""; return; }
            if (state is "idle" or "disconnecting" && _cloudGenerating && Phase == Phase.Live)
            {
                _cloudGenerating = false;
                Notice("云端连接断开了，已自动结束并停止计费。可以再点一次「连接」。");
                _ = EndLiveAsync();
            }
        }
        /// <summary>
        /// The virtual camera calls the frame selector for each frame: the remote stream while live
        /// if it has a frame, otherwise the local camera if it is on and has one, otherwise null.
        /// The captured session stays fixed even if _cloud is replaced later.
        /// </summary>
        private void StartVCam()
        {
            if (VCam == null || _cloud == null || VCam.Running) return;
            var cloud = _cloud;
            VCam.Start(() =>
                IsLive && cloud.Remote.HasFrame ? cloud.Remote
                : (CameraOn && cloud.Local.HasFrame ? cloud.Local : null));
        }
        private void RefreshVCam()
        {
            if (VCam != null && !VCam.Running && VirtualCamera.IsInstalled()) StartVCam();
            Raise(nameof(VCamText), nameof(VCamHint), nameof(VCamCanInstall), nameof(VCamCanRemove));
        }

        /// <summary>
        /// The camera is stopped before an uninstall. The prompt notice is then replaced by the
        /// installer's result message, and a successful install starts output straight away.
        /// </summary>
        public async Task InstallVCamAsync(bool install)
        {
            if (VCam == null) return;
            if (!install) VCam.Stop();
            Notice("请在弹出的系统窗口里选择「是」…");
            var (ok, msg) = install
                ? await VirtualCamera.InstallAsync()
                : await VirtualCamera.UninstallAsync();
            Notice(msg);
            if (ok && install) StartVCam();
            RefreshVCam();
        }
        /// <summary>
        /// Without a cloud session only the flag is flipped, and no camera is opened.
        /// </summary>
        private void ToggleCamera()
        {
            if (_cloud == null) { CameraOn = !CameraOn; return; }
            _ = ToggleCameraAsync();
        }
        /// <summary>
        /// The camera cannot be switched while live or connecting. When starting, CameraOn is set
        /// first so the waiting hint shows during startup; any failure switches it back off and
        /// explains how to allow camera access.
        /// </summary>
        private async Task ToggleCameraAsync()
        {
            if (Phase == Phase.Live) { Notice("连线中不能关闭摄像头，请先断开。"); return; }
            if (Phase == Phase.Connecting) return;
            try
            {
                if (CameraOn)
                {
                    await _cloud!.StopPreviewAsync();
                    CameraOn = false;
                }
                else
                {
                    CameraOn = true;
                    await _cloud!.StartPreviewAsync(null, Settings.Mirror, CancellationToken.None);
                }
            }
            catch (Exception e)
            {
                CameraOn = false;
                Notice("摄像头没有打开：" + FriendlyCloudError(e) + " 请确认摄像头没被其他软件占用，并在 Windows「设置 → 隐私 → 摄像头」里允许桌面应用使用。");
            }
        }
    }
}
