using UserValidity.Client.Services;

namespace UserValidity.Tests;

public class ClientBusinessStateServiceTests
{
    [Fact]
    public void StateLastsBetweenRuns_PerUserDrawDateAndGroup()
    {
        var drawDate = new DateTime(2026, 12, 1, 21, 30, 0);
        var userId = Guid.NewGuid().ToString("N");
        var before = new ClientBusinessStateService();
        before.SetOperationStatus(userId, drawDate, "g1", BettingOperationStatus.Analyzed);
        before.SetBettingChatTimeRange(userId, new BettingChatTimeRange(19, 30, 21, 40, 21, 10));

        var after = new ClientBusinessStateService();
        Assert.Equal(BettingOperationStatus.Analyzed, after.GetOperationStatus(userId, drawDate.Date, "g1"));
        Assert.Equal(BettingOperationStatus.NotStarted, after.GetOperationStatus(userId, drawDate, "g2"));
        Assert.Equal(BettingOperationStatus.NotStarted, after.GetOperationStatus(userId, drawDate.AddDays(1), "g1"));
        Assert.Equal(BettingOperationStatus.NotStarted, after.GetOperationStatus("other", drawDate, "g1"));
        Assert.Equal(new BettingChatTimeRange(19, 30, 21, 40, 21, 10), after.GetBettingChatTimeRange(userId));
        Assert.Null(after.GetBettingChatTimeRange("other"));
    }
}
