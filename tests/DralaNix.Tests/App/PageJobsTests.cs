/*
 * Exercises the page jobs on MainViewModel instances built over a fresh persona folder and the
 * shared settings file, and for click routing on a headless MainWindow. Tests that need an account
 * start the test server through TestEnv and sign in with points given first. Waiting goes through
 * a local Until that runs the UI dispatcher's queued jobs, because commands such as login finish
 * in posted work. Static switches that tests turn on, such as TestMachine.IsTestMachine or the
 * perf log's flush, are restored in finally blocks so later tests are unaffected.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using DralaNix.Server;
using DralaNix.Win;
using DralaNix.Win.Cloud;
using DralaNix.Win.Core;
using DralaNix.Win.Pages;
using DralaNix.Win.Perf;
using DralaNix.Win.ViewModels;
using Xunit;

namespace DralaNix.Tests;

/// <summary>
/// The page jobs (personas, settings, virtual camera, top-up and support, overview, dialogs, exit)
/// through MainViewModel and, where a click matters, through MainWindow's Tag routing. Each test
/// starts from default settings and leaves them so; personas go to a fresh folder.
/// </summary>
public class PageJobsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so both saves run
    /// around every test.
    /// </summary>
    public PageJobsTests() => new AppSettings().Save();
    public void Dispose() => new AppSettings().Save();

    /// <summary>
    /// Unlike LiveJobsTests.Until, this runs the dispatcher's pending jobs each round and fails the
    /// test after 10 s instead of returning false.
    /// </summary>
    static async Task Until(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(10); !done(); await Task.Delay(20))
        {
            Dispatcher.UIThread.RunJobs();
            Assert.True(DateTime.UtcNow < end, "timed out");
        }
    }

    static string NewDir() => Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Settings come from disk, so they are the defaults the constructor saved; without a url no
    /// AuthClient is passed.
    /// </summary>
    static MainViewModel Vm(string? url = null, string? dir = null) => new(AppSettings.Load(),
        new PersonaLibrary(dir ?? NewDir(), DemoData.Seed()), auth: url == null ? null : new AuthClient(url));

    /// <summary>Signed in as the seeded customer with the given points and consent given.</summary>
    static async Task<MainViewModel> SignedInAsync(string url, Store store, double points)
    {
        // Points are given before signing in so the balance the login reads already includes them,
        // as the overview test's 1,200 shows.
        store.GivePoints("zhang_wei", points);
        var vm = Vm(url);
        vm.ConsentChecked = true;
        (vm.LoginUser, vm.LoginPassword) = ("zhang_wei", "customer-pass");
        // Goes through the command string as a button would, so completion is awaited by polling
        // LoggedIn.
        vm.Execute("cmd:dologin");
        await Until(() => vm.LoggedIn);
        return vm;
    }

    /// <summary>A left click at the middle of the visible control carrying this Tag (or Name).</summary>
    static void Click(Window w, string tag)
    {
        // Rendering first lays the window out, so Bounds and visibility are current before the
        // search.
        w.CaptureRenderedFrame();
        // The first visible match wins, so a Tag that appears on several pages hits the copy on
        // the page being shown.
        var c = w.GetVisualDescendants().OfType<Control>()
            .First(c => c.IsEffectivelyVisible && (Equals(c.Tag, tag) || c.Name == tag));
        var p = c.TranslatePoint(new Point(c.Bounds.Width / 2, c.Bounds.Height / 2), w)!.Value;
        w.MouseDown(p, MouseButton.Left);
        w.MouseUp(p, MouseButton.Left);
    }

    [AvaloniaFact]
    public void Personas_are_seeded_once_and_the_choice_is_restored()
    {
        var dir = NewDir();
        var vm = Vm(dir: dir);
        // Seeding writes the index into personas/ under the given folder.
        Assert.True(File.Exists(Path.Combine(dir, "personas", "index.json")));
        Assert.Equal(new[] { "马克", "艾琳" }, vm.Personas.Select(p => p.Name));
        Assert.All(vm.Personas, p => Assert.NotNull(p.Image));

        vm.Execute("persona:" + vm.Personas[1].Id);
        Assert.Equal(vm.Personas[1].Id, AppSettings.Load().SelectedPersonaId);
        var next = Vm(dir: dir);
        // A second model on the same folder still sees two personas, so the seed is not added
        // again.
        Assert.Equal((2, "艾琳", true), (next.Personas.Count, next.PersonaName, next.Personas[1].IsSelected));
    }

    [AvaloniaFact]
    public void Upload_needs_consent_then_checks_the_file_and_selects_the_new_persona()
    {
        var vm = Vm();
        string? file = null;
        int picks = 0;
        // Replaces the file dialog; picks counts how often it was asked and file is whatever the
        // loop last created.
        vm.PickImageAsync = () => { picks++; return Task.FromResult(file); };
        vm.Execute("cmd:upload");
        // Zero picks shows the consent check happens before the picker opens.
        Assert.Equal((0, "请先勾选「已获本人同意」：只有取得本人同意，才能上传他的形象。"), (picks, vm.DialogMessage));

        vm.ConsentChecked = true;
        var tmp = NewDir();
        // Each file is empty bytes of a set length: a wrong extension, one byte over MaxBytes with
        // an upper-case extension that passes the type check, and a file too small to be an image.
        foreach (var (name, size, message) in new[] { ("a.gif", 4096L, "只支持 png、jpg、webp、bmp 图片。"),
                     ("big.PNG", PersonaLibrary.MaxBytes + 1, "图片太大（超过 20MB）。"), ("tiny.jpg", 100L, "图片太小或已损坏。") })
        {
            using (var f = File.Create(file = Path.Combine(tmp, name))) f.SetLength(size);
            vm.Execute("cmd:upload");
            Assert.Equal(message, vm.DialogMessage);
        }
        // A real PNG from the app's assets, so decoding succeeds; the name without its extension
        // becomes the persona's name.
        using (var logo = AssetLoader.Open(new Uri("avares://DralaNix/Assets/Logo/sidebar_logo.png")))
        using (var f = File.Create(file = Path.Combine(tmp, "新人.png"))) logo.CopyTo(f);
        vm.Execute("cmd:upload");
        // Four picks: three rejected files and this one; the two seeded personas plus the new one
        // make three.
        Assert.Equal((4, 3, "新人"), (picks, vm.Personas.Count, vm.PersonaName));
        Assert.NotNull(vm.SelectedPersona!.Image);
    }

    [AvaloniaFact]
    public void Rename_takes_one_to_twenty_characters()
    {
        var vm = Vm();
        // A single space counts as empty; 21 characters is one over the limit.
        foreach (var (name, message) in new[] { (" ", "名字不能为空。"), (new string('长', 21), "名字最多 20 个字。") })
        {
            vm.Personas[0].RenameCommand!.Execute(null);
            // Each round reopens the dialog, prefilled with the current name, because an error
            // replaces it with a message that has no input box.
            Assert.Equal(("马克", true), (vm.DialogInput, vm.DialogHasInput));
            vm.DialogInput = name;
            vm.Execute("cmd:dialog-ok");
            Assert.Equal((message, false), (vm.DialogMessage, vm.DialogHasInput));
        }
        vm.Personas[0].RenameCommand!.Execute(null);
        vm.DialogInput = new string('短', 20);
        vm.Execute("cmd:dialog-ok");
        // Exactly 20 characters is accepted and the dialog closes.
        Assert.Equal((new string('短', 20), false), (vm.Personas[0].Name, vm.DialogVisible));
    }

    [AvaloniaFact]
    public async Task Selected_persona_cannot_be_deleted_while_connecting_or_live()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = await SignedInAsync(url, store, 600);
        var cloud = new TaskCompletionSource<bool>();
        // The cloud start waits on this task, so connect stays in the connecting phase until
        // SetResult moves it to live.
        vm.StartCloudSession = (_, _) => cloud.Task;
        var (selected, other) = (vm.SelectedPersona!, vm.Personas.First(p => !p.IsSelected));

        vm.Execute("cmd:connect");
        foreach (var phase in new[] { "connecting", "live" })
        {
            if (phase == "live") { cloud.SetResult(true); await Until(() => vm.IsLive); }
            else Assert.True(vm.IsBusy);
            selected.DeleteCommand!.Execute(null);
            // The refusal is a plain notice with no cancel button, in both phases.
            Assert.Equal(("正在使用的形象不能在连线中删除。", false), (vm.DialogMessage, vm.DialogShowCancel));
        }
        other.DeleteCommand!.Execute(null);
        // Deleting another persona asks first; OK confirms it.
        vm.Execute("cmd:dialog-ok");
        Assert.Equal(new[] { selected.Id }, vm.Personas.Select(p => p.Id));
        // The second connect disconnects, ending the server session before the server is disposed.
        vm.Execute("cmd:connect");
        await Until(() => !vm.IsLive);
    }

    [AvaloniaFact]
    public void Settings_persist_across_a_new_load()
    {
        var vm = Vm();
        (vm.CustomerServiceUrl, vm.OverseasUseDomestic, vm.LowBalanceAlert, vm.ConsentChecked) =
            ("https://support.example/wx", true, false, true);
        // Mirror starts off in the default settings, so this toggle saves it as on.
        vm.Execute("cmd:mirror");

        var s = AppSettings.Load();
        Assert.Equal(("https://support.example/wx", true, true, false, true),
            (s.CustomerServiceUrl, s.OverseasUseDomestic, s.Mirror, s.LowBalanceAlert, s.ConsentChecked));
        var next = Vm();
        // A fresh load shows the low-balance alert as off and mirroring as on.
        Assert.Equal(("已关", true), (next.LowBalanceChip, next.Mirror));
    }

    [AvaloniaFact]
    public async Task Developer_tools_work_only_on_a_test_machine()
    {
        var (app, _, url) = await TestEnv.StartServerAsync();
        await using var __ = app;
        // Developer flags saved to settings are ignored when the machine is not a test machine,
        // and login is still needed.
        new AppSettings { DeveloperMode = true, TestMode = true, PreferStoredKey = true }.Save();
        var plain = Vm();
        Assert.Equal((false, false, false, false, true),
            (plain.ShowDevTools, plain.DeveloperMode, plain.TestMode, plain.PreferStoredKey, plain.NeedLogin));
        new AppSettings().Save();
        try
        {
            // A static switch, reset in finally so later tests run as on a normal machine.
            TestMachine.IsTestMachine = true;
            var vm = Vm();
            (vm.ConsentChecked, vm.TestMode) = (true, true);
            Assert.True(vm.ShowDevTools);
            vm.Execute("cmd:connect");
            Assert.Equal("测试模式 · 只在本机做滤镜，不创建云端会话", vm.StatusText);
            vm.TestMode = false;

            // The rule's own message is the expected dialog text; a rejected address also clears
            // the field.
            BackendRules.IsAllowed("ftp://keys.example", out var why);
            vm.BackendUrl = "ftp://keys.example";
            vm.CommitBackendUrl();
            Assert.Equal((why, ""), (vm.DialogMessage, vm.BackendUrl));
            // A trailing slash is dropped when the address is committed.
            vm.BackendUrl = url + "/";
            vm.CommitBackendUrl();
            Assert.Equal(url, AppSettings.Load().BackendUrl);

            var raised = new List<string?>();
            vm.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
            vm.DeveloperMode = true;
            // Switching developer mode raises NeedLogin's change so bindings drop the login gate.
            Assert.Contains(nameof(vm.NeedLogin), raised);
            Assert.Equal((false, "本机测试", "本机模式"), (vm.NeedLogin, vm.AccountName, vm.AccountStatusLine));
            vm.Execute("cmd:connect");   // the key comes from TokenClient at the committed address
            await Until(() => vm.StatusText == "已取得临时凭证 · 云端引擎待接入，未开始计费");

            foreach (var (key, message) in new[] { ("uk-permanent", "这是永久密钥，不能存进客户端。请只粘贴 tk- 开头的临时密钥。"),
                         ("tk-12345678", "加密存储只在 Windows 上可用，这台机器不保存。") })
            {
                vm.KeyDraft = key;
                vm.Execute("cmd:savekey");
                Assert.Equal((message, key), (vm.DialogMessage, vm.KeyDraft));
            }
        }
        finally { TestMachine.IsTestMachine = false; }
    }

    [AvaloniaFact]
    public async Task Device_lines_and_the_integrity_line_once_the_check_has_run()
    {
        var vm = Vm();
        var changed = new List<string?>();
        vm.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        // Resets the check to its not-yet-run state so the first text is the pending one.
        Integrity.OverrideForTests(null);
        Assert.Equal("程序校验：检查中…", vm.IntegrityText);
        Integrity.RunInBackground();
        // A change with an empty name is the signal that the check has finished.
        await Until(() => changed.Contains(""));   // bindings re-read every property
        Assert.Equal("程序校验：通过", vm.IntegrityText);

        Assert.Matches("^.{8}….{4}$", vm.DeviceIdShort);
        Assert.Equal("每个账号最多同时绑定 3 台设备", vm.DeviceLimitText);
        // Deleted first so the command is shown to create the log folder.
        if (Directory.Exists(PerfLog.Dir)) Directory.Delete(PerfLog.Dir, true);
        vm.Execute("cmd:openlogs");
        Assert.True(Directory.Exists(PerfLog.Dir));
    }

    [AvaloniaTheory]
    [InlineData("https://support.example/wx", "https://support.example/wx")]
    [InlineData("", null)]
    [InlineData("weixin://support", null)]
    public void Support_opens_the_http_link_or_says_how_to_reach_support(string link, string? opened)
    {
        var vm = Vm();
        string? got = null;
        // Captures the opened link instead of starting a browser.
        vm.OpenUrl = u => got = u;
        vm.CustomerServiceUrl = link;
        vm.Execute("cmd:support");
        Assert.Equal(opened, got);
        // Only the http link opens with no dialog; an empty link or another scheme shows the
        // notice.
        Assert.Equal(opened == null ? "请联系客服充值（暂不支持在线付款）。客服链接还没设置，可在「设置」里填写。" : "",
            vm.DialogVisible ? vm.DialogMessage : "");
    }

    [AvaloniaFact]
    public async Task Overview_follows_the_balance_and_shows_tiles_and_empty_usage()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = await SignedInAsync(url, store, 1200);
        // 1,200 points at 30 per minute is 40 minutes.
        Assert.Equal(("1,200", "40", "100%", 270.6), (vm.BalanceText, vm.RemainMinutesText, vm.RemainPercentText, vm.BarWidth));
        vm.SetBalance(300);
        // The bar scales with the percentage: 25% of 270.6 is 67.65.
        Assert.Equal(("300", "10", "25%", 67.65), (vm.BalanceText, vm.RemainMinutesText, vm.RemainPercentText, Math.Round(vm.BarWidth, 2)));
        Assert.Equal(new[] { "马克", "艾琳", "新建" }, vm.OverviewTiles.Select(t => t.Name));
        // The last tile is the upload tile; a new account has no usage yet.
        Assert.True(vm.OverviewTiles[^1].IsUpload && vm.NoUsageData);
    }

    [AvaloniaFact]
    public async Task Window_clicks_select_personas_top_up_and_answer_dialogs()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        var vm = Vm(url);
        var w = new MainWindow { DataContext = vm };
        w.Show();
        (vm.LoginUser, vm.LoginPassword) = ("zhang_wei", "customer-pass");
        Click(w, "cmd:dologin");
        await Until(() => vm.LoggedIn);
        var (mark, irene) = (vm.Personas[0].Id, vm.Personas[1].Id);

        // Studio strip, library grid (nav 1), overview tiles (nav 5).
        foreach (var (nav, id) in new[] { ("0", irene), ("1", mark), ("5", irene) })
        {
            Click(w, nav);
            Click(w, "persona:" + id);
            Assert.Equal(id, vm.SelectedPersona!.Id);
        }
        Click(w, "AvatarBtn");
        Click(w, "cmd:topup");
        // Top-up moves to page 3 and closes the account panel the avatar opened.
        Assert.Equal((3, false), (vm.Page, vm.ShowAccount));

        Click(w, "cmd:support");                       // notice: OK closes it
        Assert.True(vm.DialogVisible);
        Click(w, "cmd:dialog-ok");
        Assert.False(vm.DialogVisible);
        // Cancel keeps the first persona, then OK deletes it, leaving only the second.
        foreach (var answer in new[] { "cmd:dialog-cancel", "cmd:dialog-ok" })   // confirm
        {
            vm.Personas[0].DeleteCommand!.Execute(null);
            Click(w, answer);
        }
        Assert.Equal(new[] { irene }, vm.Personas.Select(p => p.Id));
        foreach (var answer in new[] { "cmd:dialog-cancel", "cmd:dialog-ok" })   // ask, typed into its box
        {
            vm.Personas[0].RenameCommand!.Execute(null);
            w.CaptureRenderedFrame();
            // answer[11..] strips the 11-character cmd:dialog- prefix, so cancel types cancel and
            // OK types ok; only the OK round renames.
            w.GetVisualDescendants().OfType<DialogOverlay>().Single().GetVisualDescendants().OfType<TextBox>().Single().Text = answer[11..];
            Click(w, answer);
        }
        Assert.Equal(("ok", false), (vm.Personas[0].Name, vm.DialogVisible));
    }

    [AvaloniaFact]
    public async Task Closing_while_live_ends_the_session_and_flushes_perf_log()
    {
        var (app, store, url) = await TestEnv.StartServerAsync();
        await using var _ = app;
        try
        {
            var vm = await SignedInAsync(url, store, 600);
            // The benchmark is left out, so only the live session writes to the perf log here.
            vm.AttachCloud(new AlnoviaCloudSession(), new VirtualCamera(), benchmark: false);
            vm.Execute("cmd:connect");
            await Until(() => vm.IsLive);

            App.OnExit(vm);   // what closing the window runs, here too on the UI thread

            Assert.False(vm.IsLive);
            Assert.Equal(vm.SelectedPersona!.Id, store.Accounts.Single(a => a.Username == "zhang_wei").Usage[0].Persona);
            // The last line is read straight from the file, so the exit path must have flushed the
            // log itself.
            Assert.EndsWith(" live-end", File.ReadAllLines(PerfLog.FilePath)[^1]);
        }
        finally { PerfLog.Init(); }   // the flush timer, for later tests
    }
}
