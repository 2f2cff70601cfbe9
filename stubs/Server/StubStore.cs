/*
 * The server stand-in's data, kept in memory and lost when the process ends: accounts, their
 * bearer tokens, WeChat groups and betting records, each group and record tagged with the account
 * that owns it. Handlers lock the store around every use. The stand-in itself never sets an
 * account's ExpireAt; only test code does, through FindAccount.
 */
using UserValidity.Shared.Contracts;

namespace UserValidity.Server.Stub;

public sealed class StubStore
{
    public List<StubAccount> Accounts { get; } = [];
    /// <summary>
    /// Token to its account and expiry; a token past its expiry no longer signs anyone in.
    /// </summary>
    public Dictionary<string, (StubAccount Account, DateTime ExpiresAt)> Tokens { get; } = [];
    public List<Owned<WeChatGroupDto>> Groups { get; } = [];
    /// <summary>
    /// Kept in the order they were imported or created, which is the order every list answers in.
    /// </summary>
    public List<Owned<BettingRecordDto>> Records { get; } = [];

    /// <summary>
    /// User names are compared trimmed and ignoring case, so "Tom" and " tom" are the same account.
    /// </summary>
    public StubAccount? FindAccount(string userName) =>
        Accounts.FirstOrDefault(a => string.Equals(a.UserName, userName.Trim(), StringComparison.OrdinalIgnoreCase));

    public StubAccount? FindByToken(string token) =>
        Tokens.TryGetValue(token, out var entry) && entry.ExpiresAt > DateTime.Now ? entry.Account : null;

    /// <summary>
    /// One account's records for one draw date (time of day ignored) and group.
    /// </summary>
    public IEnumerable<BettingRecordDto> Scope(string accountId, DateTime drawDate, string weChatGroupId) =>
        Records.Where(r => InScope(r, accountId, drawDate, weChatGroupId)).Select(r => r.Dto);

    public static bool InScope(Owned<BettingRecordDto> record, string accountId, DateTime drawDate, string weChatGroupId) =>
        record.AccountId == accountId && record.Dto.DrawDate == drawDate.Date && record.Dto.WeChatGroupId == weChatGroupId;

    public Owned<BettingRecordDto>? FindRecord(string accountId, string id) =>
        Records.FirstOrDefault(r => r.AccountId == accountId && r.Dto.Id == id);

    /// <summary>
    /// A record waits for a reply when it is placed, winning and not yet replied to.
    /// </summary>
    public static bool AwaitsReply(BettingRecordDto record) =>
        record.BetPlacedStatus == BetPlacedStatus.Placed && record.IsWinning == true && record.ReplyStatus != BettingReplyStatus.Replied;

    /// <summary>
    /// Counts and sums over the given records: amounts and game counts over placed records only,
    /// winnings over placed winners, with one entry per sender (Who) in SenderSummaries.
    /// Because it is computed from the stored records, saving a record twice never counts it twice.
    /// </summary>
    public static BettingRecordSummaryDto Summarize(IReadOnlyList<BettingRecordDto> records) =>
        Totals(records) with
        {
            SenderSummaries = records.GroupBy(r => r.Who).Select(g =>
            {
                var s = Totals(g.ToList());
                return new BettingSenderSummaryDto(g.Key, s.TotalCount, s.TotalBetAmount, s.BetCount, s.FucaiCount, s.Pl3Count,
                    s.BothCount, s.TotalWinningAmount, s.WinningCount, s.RepliedCount, s.PendingAnalysisCount, s.PendingReplyCount);
            }).ToList()
        };

    private static BettingRecordSummaryDto Totals(IReadOnlyList<BettingRecordDto> records)
    {
        var placed = records.Where(r => r.BetPlacedStatus == BetPlacedStatus.Placed).ToList();
        var winning = placed.Where(r => r.IsWinning == true).ToList();
        return new BettingRecordSummaryDto(
            records.Count,
            placed.Sum(r => r.TotalAmount ?? 0),
            placed.Count,
            placed.Count(r => r.GameType == LotteryGameType.Fucai3D),
            placed.Count(r => r.GameType == LotteryGameType.Pl3),
            placed.Count(r => r.GameType == LotteryGameType.ThreeDAndPl3),
            winning.Sum(r => r.WinningAmount ?? 0),
            winning.Count,
            records.Count(r => r.ReplyStatus == BettingReplyStatus.Replied),
            records.Count(r => r.BetPlacedStatus == BetPlacedStatus.PendingAnalysis),
            winning.Count(AwaitsReply));
    }
}

/// <summary>
/// The password is kept only as its SHA-256 hash. ExpireAt stays null (no validity) unless test
/// code sets it.
/// </summary>
public sealed class StubAccount(string id, string userName, string passwordHash, string weChatName)
{
    public string Id { get; } = id;
    public string UserName { get; } = userName;
    public string PasswordHash { get; } = passwordHash;
    public string WeChatName { get; set; } = weChatName;
    public DateTime? ExpireAt { get; set; }

    public UserProfileDto ToProfile() => new(Id, UserName, WeChatName, ExpireAt);
}

/// <summary>
/// A group or record as the client sees it, plus the id of the account it belongs to; changes
/// replace Dto with an updated copy.
/// </summary>
public sealed class Owned<T>(string accountId, T dto)
{
    public string AccountId { get; } = accountId;
    public T Dto { get; set; } = dto;
}
