using System.Text.Json.Nodes;
using UserValidity.Client.Domain;
using UserValidity.Client.Services;
using UserValidity.Shared.Contracts;
using WeChatAuto;
using static UserValidity.Shared.Contracts.LotteryGameType;

namespace UserValidity.Tests;

/// <summary>
/// Fetching and quoting replies through BettingAnalysisService and WechatManager, with the group's
/// chat as a file of the WeChat stand-in (default folder, inside the tests' own data folder) and
/// the server stand-in.
/// </summary>
public class WechatManagerTests(ServerFixture server) : IClassFixture<ServerFixture>
{
    private static readonly DateTime Day = ServerFixture.DrawDate;
    private static readonly DateTime Start = Day.AddHours(8), FucaiEnd = Day.AddHours(20).AddMinutes(30), End = Day.AddHours(21);

    [Fact]
    public async Task Fetch_ImportsTheWindowsMessagesWithTheGameEachIsRecognisedAs()
    {
        var (api, analysis, group, _) = await SetUpAsync(
            ("甲", "福 999 各5", 7), ("乙", "福体 123 456 各10", 9), ("丙", "排列三 456 共20", 10),
            ("甲", "123 各2", 11), ("乙", "福 123 各1", 20.5), ("丙", "福 888 各1", 22));

        var imported = await analysis.FetchChatRecordsAsync("测试微信", Day.AddHours(15), group, Start, FucaiEnd, End);

        Assert.Equal(4, imported.ImportedCount);
        Assert.Equal(
            [("福体 123 456 各10", "乙", ThreeDAndPl3), ("排列三 456 共20", "丙", Pl3), ("123 各2", "甲", Fucai3D), ("福 123 各1", "乙", Pl3)],
            (await api.GetBettingRecordsAsync(Day, group.Id, 1, 10)).Items.Select(r => (r.ChatText, r.Who, r.GameType)));
    }

    [Fact]
    public async Task Send_QuotesEachWinnerOnceAndMarksIt_ACancelLeavesTheRestUnreplied()
    {
        var (api, analysis, group, chatFile) = await SetUpAsync(
            ("甲", "福 123 各10", 9), ("乙", "福 789 各5", 10), ("丙", "体 456 各2", 11), ("甲", "福体 123 456 各1", 12));
        await server.PayAsync(api);
        await analysis.FetchChatRecordsAsync("测试微信", Day, group, Start, FucaiEnd, End);
        var draw = (await api.GetLotteryHistoryAsync(1, 1)).Items[0];
        await analysis.AnalyzeRecordsAsync(draw, group.Id, false, 4);
        Task<PagedResult<BettingReplyCandidateDto>> Pending() => api.GetPendingBettingRepliesAsync(Day, group.Id);

        using var cancel = new CancellationTokenSource();
        var progress = new List<(int, int)>();
        var winners = (await Pending()).Items;
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => analysis.SendWinningRepliesAsync(
            "测试微信", group.Name, winners, cancel.Token,
            (done, total) => { progress.Add((done, total)); cancel.Cancel(); return Task.CompletedTask; }));
        Assert.Equal([(1, 3)], progress);
        Assert.Equal(["体 456 各2", "福体 123 456 各1"], (await Pending()).Items.Select(r => r.ChatText));

        await analysis.SendWinningRepliesAsync("测试微信", group.Name, (await Pending()).Items);
        Assert.Equal(0, (await Pending()).Total);
        Assert.Equal(
            [("甲：福 123 各10", "恭喜中奖！中奖金额：5000 元。"), ("丙：体 456 各2", "恭喜中奖！中奖金额：1000 元。"), ("甲：福体 123 456 各1", "恭喜中奖！中奖金额：1000 元。")],
            File.ReadAllLines(chatFile).Skip(4).Select(line => JsonNode.Parse(line)!)
                .Select(reply => ((string)reply["quote"]!, (string)reply["text"]!)));
    }

    /// <summary>A new user with a group whose chat file holds (who, text, hour of Day) lines.</summary>
    private async Task<(ClientApiService, BettingAnalysisService, WeChatGroupDto, string)> SetUpAsync(params (string Who, string Text, double Hour)[] chats)
    {
        var api = await server.RegisterAsync();
        var group = await api.CreateWeChatGroupAsync("投注群");
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeChatStub", "Chats", "测试微信");
        Directory.CreateDirectory(folder);
        var chatFile = Path.Combine(folder, "投注群.jsonl");
        File.WriteAllLines(chatFile, chats.Select(c => new JsonObject { ["who"] = c.Who, ["text"] = c.Text, ["time"] = Day.AddHours(c.Hour) }.ToJsonString()));
        return (api, new BettingAnalysisService(new WechatManager(new WeChatClientFactory(), api), api), group, chatFile);
    }
}
