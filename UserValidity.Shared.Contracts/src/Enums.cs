namespace UserValidity.Shared.Contracts;

/// <summary>
/// 彩种位标记：福彩3D、体彩排列3，两者可同时选中。XingYun28 不在 LotteryGameTypes.ValidMask 内。
/// </summary>
[Flags]
public enum LotteryGameType
{
    None = 0,
    Fucai3D = 1,
    FucaiThreeD = Fucai3D,
    Pl3 = 2,
    ThreeDAndPl3 = Fucai3D | Pl3,
    XingYun28 = 4
}

/// <summary>
/// NotAnalyzed 与 PendingAnalysis 是同一个状态的两个名字。
/// </summary>
public enum BetPlacedStatus
{
    NotAnalyzed = 0,
    PendingAnalysis = NotAnalyzed,
    Placed = 1,
    NotPlaced = 2
}

public enum BettingReplyStatus
{
    NotReplied = 0,
    Replied = 1
}

public enum RechargeSourceType
{
    Manual = 0,
    RedeemCode = 1,
    NewUserGift = 2
}

public enum RedeemCodeStatus
{
    Unused = 0,
    Used = 1
}

public enum AccountType
{
    User = 0,
    Admin = 1
}
