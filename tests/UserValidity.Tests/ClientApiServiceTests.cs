using UserValidity.Client.Domain;
using UserValidity.Client.Services;
using UserValidity.Shared.Contracts;
using WeChatAuto;
using static UserValidity.Shared.Contracts.LotteryGameType;

namespace UserValidity.Tests;

/// <summary>Each job of ClientApiService against the running server stand-in.</summary>
public class ClientApiServiceTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private static readonly DateTime DrawDate = ServerFixture.DrawDate;

    [Fact]
    public async Task Account_RegistersSignsInAndRenamesTheWeChatName()
    {
        var registered = await server.RegisterAsync();
        var api = server.NewClient();
        await api.LoginAsync(registered.Profile!.UserName, ServerFixture.Password);

        Assert.True(api.IsAuthenticated);
        Assert.Equal(registered.Profile, api.Profile);
        Assert.Equal("测试微信", api.Profile!.WeChatName);
        await api.UpdateProfileAsync("新微信名");
        Assert.Equal("新微信名", (await registered.GetProfileAsync()).WeChatName);
    }

    [Fact]
    public async Task Account_RefusesAWrongPasswordAndATakenName()
    {
        var name = (await server.RegisterAsync()).Profile!.UserName;

        var wrong = await Assert.ThrowsAsync<InvalidOperationException>(() => server.NewClient().LoginAsync(name, "wrong"));
        Assert.Equal("用户名或密码错误。", wrong.Message);
        var taken = await Assert.ThrowsAsync<InvalidOperationException>(() => server.NewClient().RegisterAsync(name.ToUpperInvariant(), "x", "y"));
        Assert.Equal("用户名已被注册。", taken.Message);
    }

    [Fact]
    public async Task Billing_NewAccountIsUnpaidAndEveryRedeemFails()
    {
        var api = await server.RegisterAsync();

        Assert.Null(api.Profile!.ExpireAt);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.RedeemAsync("ANY-CODE"));
        Assert.Equal("兑换码无效或已被使用。", error.Message);
        Assert.Empty(await api.GetRechargeRecordsAsync());
    }

    [Fact]
    public async Task ATokenTheServerNoLongerKnows_GivesTheServersMessage()
    {
        var first = await server.StartAsync("http://127.0.0.1:0");
        var url = first.Urls.First();
        var api = new ClientApiService(new ClientApiOptions(url, "Test"));
        await api.RegisterAsync("restarted", "pw", "微信");
        await first.StopAsync();
        await first.DisposeAsync();
        await using var restarted = await server.StartAsync(url);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => api.QueryTodayLotteryAsync());
        Assert.Equal("登录已失效，请重新登录。", error.Message);
    }

    [Fact]
    public async Task Groups_AreCreatedRenamedAndDeletedPerAccount()
    {
        var api = await server.RegisterAsync();
        var kept = await api.CreateWeChatGroupAsync("一群");
        var dropped = await api.CreateWeChatGroupAsync("二群");
        await api.UpdateWeChatGroupAsync(kept.Id, "改名群");
        await api.DeleteWeChatGroupAsync(dropped.Id);

        Assert.Equal([kept with { Name = "改名群" }], await api.GetWeChatGroupsAsync());
        Assert.Empty(await (await server.RegisterAsync()).GetWeChatGroupsAsync());
    }

    [Fact]
    public async Task Draws_TodayIsUndrawnAndHistoryListsTheFile()
    {
        var api = await server.RegisterAsync();

        var today = await api.QueryTodayLotteryAsync();
        Assert.Equal(DateTime.Today, today.DrawDate);
        Assert.False(today.Fucai3D.IsDrawn || today.Pl3.IsDrawn);
        var draw = Assert.Single((await api.GetLotteryHistoryAsync(1, 10)).Items);
        Assert.Equal((DrawDate, "1 2 3", "4 5 6"), (draw.DrawDate, draw.Fucai3D.ResultText, draw.Pl3.ResultText));
    }

    [Fact]
    public async Task Import_ReplacesTheScopeAndTheListFiltersAndPages()
    {
        var api = await server.RegisterAsync();
        var group = await ImportAsync(api, Chat("123 各10", "甲", Fucai3D));

        var result = await api.ReplaceBettingChatRecordsAsync(new(DrawDate, group.Id, group.Name,
            [Chat("789 各1", "丙", ThreeDAndPl3), Chat("456 各5", "乙", Pl3), Chat("456 各2", "乙", Fucai3D)]));

        Assert.Equal((3, 3, 3), (result.ImportedCount, result.Summary.TotalCount, result.Summary.PendingAnalysisCount));
        Assert.Equal(["丙", "乙"], result.Summary.SenderSummaries.Select(s => s.Who));
        Assert.Equal(2, (await api.GetBettingRecordsAsync(DrawDate, group.Id, keyword: "456")).Total);
        Assert.Equal("456 各5", Assert.Single((await api.GetBettingRecordsAsync(DrawDate, group.Id, gameType: Pl3)).Items).ChatText);
        Assert.Equal(0, (await api.GetBettingRecordsAsync(DrawDate, group.Id, betPlacedStatus: BetPlacedStatus.Placed)).Total);
        var page = await api.GetBettingRecordsAsync(DrawDate, group.Id, page: 2, pageSize: 2);
        Assert.Equal((3, "456 各2"), (page.Total, Assert.Single(page.Items).ChatText));
    }

    [Fact]
    public async Task Analysis_ReadsEveryPendingChatOnceAndReanalysisKeepsTheSummary()
    {
        var api = await server.RegisterAsync();
        // Twelve chats take two candidate pages; three bets win (10 × 500, 5 × 500, 2 × 500).
        var group = await ImportAsync(api, [
            Chat("123 各10", "甲", Fucai3D), Chat("456 789 各5 共10", "乙", Pl3), Chat("福体 123 各2", "甲", ThreeDAndPl3),
            .. Enumerable.Range(0, 9).Select(i => Chat($"第{i}条", "丙", Fucai3D))]);
        var draw = (await api.GetLotteryHistoryAsync(1, 1)).Items[0];
        var analysis = new BettingAnalysisService(new WechatManager(new WeChatClientFactory(), api), api);

        Assert.Equal(12, await analysis.AnalyzeRecordsAsync(draw, group.Id, false, 12));
        var summary = await api.GetBettingRecordSummaryAsync(DrawDate, group.Id);
        Assert.Equal(12, await analysis.AnalyzeRecordsAsync(draw, group.Id, true, 12));

        Assert.Equal((0, 3, 22m, 3, 8500m, 3), (summary.PendingAnalysisCount, summary.BetCount, summary.TotalBetAmount,
            summary.WinningCount, summary.TotalWinningAmount, summary.PendingReplyCount));
        Assert.Equal(summary with { SenderSummaries = [] }, await api.GetBettingRecordSummaryAsync(DrawDate, group.Id) with { SenderSummaries = [] });
    }

    [Fact]
    public async Task Records_EditedByHandAndRepliesMarkedSent()
    {
        var api = await server.RegisterAsync();
        var group = await api.CreateWeChatGroupAsync("群");
        BettingRecordSaveRequest Winner(decimal win) => new(DrawDate, group.Id, group.Name, "123 各10", BetPlacedStatus.Placed, Fucai3D, "123 各10", 10, true, win);
        var first = await api.CreateBettingRecordAsync(Winner(5000));
        var second = await api.CreateBettingRecordAsync(Winner(1));
        var third = await api.CreateBettingRecordAsync(Winner(1));
        await api.UpdateBettingRecordAsync(second.Id, Winner(7000));
        await api.DeleteBettingRecordAsync(third.Id);

        Assert.Equal([5000m, 7000m], (await api.GetPendingBettingRepliesAsync(DrawDate, group.Id)).Items.Select(r => r.WinningAmount));
        await api.MarkBettingReplySentAsync(first.Id);
        await api.MarkBettingRepliesSentAsync(DrawDate, group.Id, [second.Id]);
        var summary = await api.GetBettingRecordSummaryAsync(DrawDate, group.Id);
        Assert.Equal((2, 2, 0), (summary.TotalCount, summary.RepliedCount, summary.PendingReplyCount));
        var gone = await Assert.ThrowsAsync<InvalidOperationException>(() => api.DeleteBettingRecordAsync(third.Id));
        Assert.Equal("投注记录不存在。", gone.Message);
    }

    private static BettingChatImportItem Chat(string text, string who, LotteryGameType game) => new(text, DrawDate.AddHours(20), who, game);

    private static async Task<WeChatGroupDto> ImportAsync(ClientApiService api, params BettingChatImportItem[] chats)
    {
        var group = await api.CreateWeChatGroupAsync("投注群");
        await api.ReplaceBettingChatRecordsAsync(new(DrawDate, group.Id, group.Name, chats));
        return group;
    }
}
