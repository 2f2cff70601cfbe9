/*
 * Flag helpers that test, validate, build and label combinations of the two lottery game types,
 * plus a record describing one game's draw result. IsValidSelection gates GetShortName, so labels
 * come only from non-empty selections that stay within ValidMask.
 */
namespace UserValidity.Shared.Contracts;

public static class LotteryGameTypes
{
    public const LotteryGameType ValidMask = LotteryGameType.Fucai3D | LotteryGameType.Pl3;

    public static bool Includes(LotteryGameType? gameTypes, LotteryGameType gameType)
    {
        // Requires every bit of gameType, so a combined argument needs all of its flags set; a
        // null selection never includes anything.
        return gameTypes is not null && (gameTypes.Value & gameType) == gameType;
    }

    public static bool IsValidSelection(LotteryGameType? gameTypes)
    {
        if (gameTypes is not { } value)
        {
            return false;
        }

        var raw = (int)value;
        // Rejects None, negative values and any bit outside ValidMask.
        return raw > 0 && (raw & ~(int)ValidMask) == 0;
    }

    /// <summary>
    /// 从两个勾选框生成合法范围。两个都没勾时返回 null。
    /// </summary>
    public static LotteryGameType? FromSelection(bool fucai3D, bool pl3)
    {
        var result = LotteryGameType.None;
        if (fucai3D)
        {
            result |= LotteryGameType.Fucai3D;
        }

        if (pl3)
        {
            result |= LotteryGameType.Pl3;
        }

        return result == LotteryGameType.None ? null : result;
    }

    public static string GetShortName(LotteryGameType? gameTypes)
    {
        if (!IsValidSelection(gameTypes))
        {
            return string.Empty;
        }

        var parts = new List<string>(2);
        if (Includes(gameTypes, LotteryGameType.Fucai3D))
        {
            parts.Add("福彩");
        }

        if (Includes(gameTypes, LotteryGameType.Pl3))
        {
            parts.Add("体彩");
        }

        // When both flags are set, the two names are joined by 、 in a fixed order, Fucai3D first.
        return string.Join("、", parts);
    }
}

public sealed record LotteryGameResultDto(
    LotteryGameType GameType,
    string GameName,
    string? Issue,
    bool IsDrawn,
    string? ResultText,
    DateTime? DrawTime,
    string StatusText);
