/*
 * Stand-in for the language model the real server asks to read bets (analyze-batch). It reads each
 * chat by one plain rule, from the chat text and the draw result it is sent, and nothing else:
 * - every run of exactly three digits (0-9) is one bet; the figure right after 各 is the stake of
 *   each bet and the figure right after 共 the total. Without 各 the stake is the total shared
 *   evenly among the bets; without 共 the total is the stake times the number of bets.
 * - a chat with no three-digit bet, or with neither 各 nor 共, is not a bet.
 * - the draw result lists one result per game the chat was placed on, as in
 *   "福彩3D：1 2 3；体彩排列3：456" (spaces ignored). A bet wins once for each listed result it equals,
 *   and each win pays the stake times Odds.
 * For example, "123 456 各10 共20" against "福彩3D：123" is a bet of 20 that wins 10 × 500 = 5000.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using UserValidity.Shared.Contracts;

namespace UserValidity.Server.Stub;

public static class BetReader
{
    /// <summary>
    /// Payout per unit of stake for a bet equal to a game's result.
    /// </summary>
    public const decimal Odds = 500;

    private static readonly Regex Figure = new("(各|共)?([0-9]+)");

    public static BettingChatAnalysisResult Read(BettingChatAnalysisItem item)
    {
        var bets = new List<string>();
        decimal? stake = null, total = null;
        foreach (Match match in Figure.Matches(item.ChatText))
        {
            var figure = match.Groups[2].Value;
            switch (match.Groups[1].Value)
            {
                case "各": stake = decimal.Parse(figure, CultureInfo.InvariantCulture); break;
                case "共": total = decimal.Parse(figure, CultureInfo.InvariantCulture); break;
                default: if (figure.Length == 3) bets.Add(figure); break;
            }
        }
        if (bets.Count == 0 || (stake is null && total is null))
            return new BettingChatAnalysisResult(item.RecordId, false, null, null, null, null);

        stake ??= total / bets.Count;
        total ??= stake * bets.Count;
        var results = item.DrawResult.Split('；')
            .Select(part => part[(part.IndexOf('：') + 1)..].Replace(" ", ""))
            .ToList();
        var wins = bets.Sum(bet => results.Count(result => result == bet));
        return new BettingChatAnalysisResult(
            item.RecordId,
            true,
            $"{string.Join("、", bets)} 各{stake}",
            total,
            wins > 0,
            wins * stake * Odds);
    }
}
