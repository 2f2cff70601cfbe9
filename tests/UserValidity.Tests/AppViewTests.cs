/*
 * Tests of the App view (App.razor) as the program joins it: bUnit renders, the server stand-in answers.
 */
using System.Text.Json.Nodes;
using AngleSharp.Dom;
using Bunit;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using UserValidity.Client.Components;
using UserValidity.Client.Domain;
using UserValidity.Client.Services;
using UserValidity.Server.Stub;
using WeChatAuto.Services;

namespace UserValidity.Tests;

/// <summary>
/// The App view rendered with bUnit on the services Form1 registers, against the server stand-in.
/// Each render is a start of the program; a session saved by an earlier sign-in is restored.
/// </summary>
public class AppViewTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private static readonly string DrawDay = ServerFixture.DrawDate.ToString("yyyy-MM-dd");

    [Fact]
    public async Task SignIn_RegisteringSignsIn_MismatchedPasswordsAreRefused_ARestartRestoresAndPrefills()
    {
        server.NewClient().Logout();
        await using var ctx = NewContext();
        var cut = ctx.Render<App>();
        cut.WaitForElement("#login-form");
        var name = "v" + Guid.NewGuid().ToString("N")[..10];
        Fill(cut, "#register-form input", name, "pw1", "pw2", "微信甲");
        Click(cut, "注册");
        cut.WaitForAssertion(() => Assert.Contains("两次输入的密码不一致。", cut.Markup));
        Assert.Empty(cut.FindAll(".mud-tabs"));

        Fill(cut, "#register-form input", name, "pw1", "pw1", "微信甲");
        Click(cut, "注册");
        cut.WaitForAssertion(() => Assert.Contains("注册成功。", cut.Markup));
        cut.WaitForElement(".lottery-draw");

        await using var restarted = NewContext();
        var again = restarted.Render<App>();
        OpenTab(again, "账号");
        Assert.Contains(name, again.Find("#account").TextContent);
        Click(again, "退出登录");
        Assert.Equal([name, "pw1"], again.FindAll("#login-form input").Select(i => i.GetAttribute("value")));
    }

    [Fact]
    public async Task Draws_ShowTodayAndHistory_TheEntryIsDisabledWithoutValidity()
    {
        await server.RegisterAsync();
        await using var ctx = NewContext();
        var cut = ctx.Render<App>();

        cut.WaitForAssertion(() => Assert.Contains("1 2 3", cut.Find("#lottery-history").TextContent));
        Assert.Contains(DateTime.Today.ToString("yyyy-MM-dd"), cut.Find("#lottery-today").TextContent);
        Assert.All(cut.FindAll(".lottery-draw button"), b => Assert.True(b.HasAttribute("disabled")));
    }

    [Fact]
    public async Task Account_RenamesWithEnter_ShowsTheRedeemRefusal_RefusesAnEndBeforeTheStart()
    {
        var api = await server.RegisterAsync();
        await using var ctx = NewContext();
        var cut = ctx.Render<App>();
        OpenTab(cut, "账号");
        Assert.Contains("有效期至：未开通", cut.Find("#account").TextContent);

        Click(cut, "修改");
        Input(cut, () => cut.Find("#account input"), "新微信");
        cut.WaitForAssertion(() => cut.Find("#account input").KeyDown(new KeyboardEventArgs { Key = "Enter" }));
        cut.WaitForAssertion(() => Assert.Contains("微信名：新微信", cut.Find("#account").TextContent));
        Assert.Equal("新微信", (await api.GetProfileAsync()).WeChatName);

        Input(cut, () => cut.FindAll("#account input").Last(), "ANY-CODE");
        Click(cut, "兑换");
        cut.WaitForAssertion(() => Assert.Contains("兑换码无效或已被使用。", cut.Markup));

        Input(cut, () => cut.FindAll("#chat-time-range input")[4], "19");
        Click(cut, "保存时段");
        cut.WaitForAssertion(() => Assert.Contains("投注记录结束时间必须晚于开始时间。", cut.Markup));
        Assert.Null(ctx.Services.GetRequiredService<ClientBusinessStateService>().GetBettingChatTimeRange(api.Profile!.Id));
        Input(cut, () => cut.FindAll("#chat-time-range input")[4], "21");
        Input(cut, () => cut.FindAll("#chat-time-range input")[2], "22");
        Click(cut, "保存时段");
        cut.WaitForAssertion(() => Assert.Contains("福彩结束时间必须晚于开始时间且早于结束时间。", cut.Markup));
        Input(cut, () => cut.FindAll("#chat-time-range input")[2], "21");
        Input(cut, () => cut.FindAll("#chat-time-range input")[3], "10");
        Click(cut, "保存时段");
        cut.WaitForAssertion(() => Assert.Contains("投注记录时段已保存。", cut.Markup));
        await using (var restarted = NewContext())
        {
            var again = restarted.Render<App>();
            OpenTab(again, "账号");
            again.WaitForAssertion(() => Assert.Equal(["20", "0", "21", "10", "21", "35"],
                again.FindAll("#chat-time-range input").Select(i => i.GetAttribute("value"))));
        }

        OpenTab(cut, "充值记录");
        cut.WaitForAssertion(() => Assert.Contains("暂无充值记录。", cut.Find("#recharge-records").TextContent));
    }

    [Fact]
    public async Task Groups_AddedRenamedAndDeleted_StaySoAfterARestart()
    {
        await server.RegisterAsync();
        await using (var ctx = NewContext())
        {
            var cut = ctx.Render<App>();
            OpenTab(cut, "微信群");
            foreach (var name in new[] { "一群", "二群" })
            {
                Input(cut, () => cut.Find("#wechat-groups input"), name);
                Click(cut, "添加");
                cut.WaitForAssertion(() => Assert.Contains(name, cut.Find("#wechat-groups").TextContent));
            }
            Click(cut, () => cut.FindAll(".wechat-group button")[0]);
            Input(cut, () => cut.Find(".wechat-group input"), "一群改");
            Click(cut, "保存");
            cut.WaitForAssertion(() => Assert.Empty(cut.FindAll(".wechat-group input")));
            Click(cut, () => cut.FindAll(".wechat-group").Last().QuerySelectorAll("button").Last());
            cut.WaitForAssertion(() => Assert.Single(cut.FindAll(".wechat-group")));
        }

        await using var restarted = NewContext();
        var again = restarted.Render<App>();
        OpenTab(again, "微信群");
        again.WaitForAssertion(() => Assert.Equal(["一群改"], again.FindAll(".wechat-group p").Select(p => p.TextContent)));

        // A failed group request on opening the tab is shown, and the view stays usable.
        var store = server.App.Services.GetRequiredService<StubStore>();
        lock (store)
            store.Tokens.Clear();
        OpenTab(again, "账号");
        OpenTab(again, "微信群");
        again.WaitForAssertion(() => Assert.Contains("401", again.Find(".mud-snackbar").TextContent));
        OpenTab(again, "账号");
        again.WaitForAssertion(() => Assert.Contains("退出登录", again.Find("#account").TextContent));
    }

    [Fact]
    public async Task Betting_FetchedRecordsAreListed_AFilterNarrows_TheDialogRefusesANonNumericAmount_WinnersAreAnalysedAndReplied()
    {
        var api = await server.RegisterAsync();
        await server.PayAsync(api);
        var group = await api.CreateWeChatGroupAsync("看板群");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeChatStub", "Chats", "测试微信");
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "看板群.jsonl"), new[] { ("甲", "福 123 各10", 20.1), ("乙", "体 456 共20", 20.2), ("丙", "大家好", 20.3) }
            .Select(c => new JsonObject { ["who"] = c.Item1, ["text"] = c.Item2, ["time"] = ServerFixture.DrawDate.AddHours(c.Item3) }.ToJsonString()));
        await using var ctx = NewContext();
        var cut = ctx.Render<App>();
        cut.WaitForElement(".lottery-draw");
        Click(cut, () => cut.FindAll("#lottery-history .lottery-draw").First(d => d.TextContent.Contains(DrawDay)).QuerySelector("button")!);
        cut.WaitForElement("#betting-summary");

        Click(cut, "获取聊天记录");
        cut.WaitForAssertion(() => Assert.Equal(3, cut.FindAll("tr.betting-record").Count));
        Assert.Contains("共 3 条", cut.Find("#betting-pager").TextContent);

        var gameFilter = cut.FindComponents<MudSelect<string>>().First(s => s.Instance.Label == "彩种");
        await cut.InvokeAsync(() => gameFilter.Instance.ValueChanged.InvokeAsync("2"));
        cut.WaitForAssertion(() => Assert.Equal("乙", cut.Find("tr.betting-record td").TextContent));
        Assert.Single(cut.FindAll("tr.betting-record"));

        Click(cut, "新增记录");
        cut.WaitForElement("#betting-record-dialog");
        Input(cut, () => Field(cut, "聊天内容"), "手工 777 各3");
        Input(cut, () => Field(cut, "投注金额"), "十元");
        Click(cut, "保存");
        cut.WaitForAssertion(() => Assert.Contains("投注金额必须是数字。", cut.Markup));
        Assert.NotEmpty(cut.FindAll("#betting-record-dialog"));
        Assert.Equal(3, (await api.GetBettingRecordSummaryAsync(ServerFixture.DrawDate, group.Id)).TotalCount);
        Click(cut, "取消");

        Click(cut, "分析");
        cut.WaitForAssertion(() => Assert.Contains("分析完成", cut.Markup));
        Click(cut, "关闭");
        cut.WaitForAssertion(() => Assert.Contains("状态：已分析", cut.Find("#betting-summary").TextContent));
        Click(cut, "发送中奖回复");
        cut.WaitForAssertion(() => Assert.Contains("将向“看板群”发送 2 条中奖回复", cut.Markup));
        // Leaving the page before confirming still sends to the draw and group confirmed.
        Click(cut, "返回首页");
        Click(cut, "确认发送");
        cut.WaitForAssertion(() => Assert.Contains("发送完毕", cut.Markup));
        var summary = await api.GetBettingRecordSummaryAsync(ServerFixture.DrawDate, group.Id);
        Assert.Equal((2, 2, 0), (summary.WinningCount, summary.RepliedCount, summary.PendingReplyCount));
        Assert.Equal(5, File.ReadAllLines(Path.Combine(folder, "看板群.jsonl")).Length);
    }

    /// <summary>The services Form1 registers, with the client pointed at the server stand-in.</summary>
    private BunitContext NewContext()
    {
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(10);
        var ctx = new BunitContext();
        ctx.JSInterop.Mode = JSRuntimeMode.Loose;
        var services = ctx.Services;
        services.AddMudServices();
        services.AddSingleton(new ClientApiOptions(server.Url, "Test"));
        services.AddSingleton<ClientApiService>();
        services.AddSingleton<ClientBusinessStateService>();
        services.AddSingleton<WeChatUpdateFirewallService>();
        services.AddSingleton<WechatManager>();
        services.AddSingleton<BettingAnalysisService>();
        WeAutomation.Initialize(services, options =>
        {
            options.DebugMode = false;
            options.EnableOCR = true;
        });
        return ctx;
    }

    private static void Fill(IRenderedComponent<App> cut, string selector, params string[] values)
    {
        for (var i = 0; i < values.Length; i++)
            Input(cut, () => cut.FindAll(selector)[i], values[i]);
    }

    /// <summary>
    /// Finds and acts again when a render in between (the loads end on other threads) left the
    /// element's handler stale.
    /// </summary>
    private static void Click(IRenderedComponent<App> cut, Func<IElement> find) => cut.WaitForAssertion(() => find().Click());

    private static void Click(IRenderedComponent<App> cut, string button) =>
        Click(cut, () => Assert.Single(cut.FindAll("button"), b => b.TextContent.Trim() == button));

    private static void Input(IRenderedComponent<App> cut, Func<IElement> find, string value) => cut.WaitForAssertion(() => find().Input(value));

    private static IElement Field(IRenderedComponent<App> cut, string label) =>
        cut.FindComponents<MudTextField<string>>().First(f => f.Instance.Label == label).Find("input, textarea");

    private static void OpenTab(IRenderedComponent<App> cut, string text)
    {
        cut.WaitForElement(".mud-tab");
        Click(cut, () => cut.FindAll(".mud-tab").First(t => t.TextContent.Trim() == text));
    }
}
