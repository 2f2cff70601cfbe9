/*
 * Enumerates the stages of a betting analysis and how far an operation has progressed.
 */
using UserValidity.Shared.Contracts;

namespace UserValidity.Client.Services;

public enum BettingAnalysisProgressStage
{
    Analyzing,
    ValidatingWinners
}

public enum BettingOperationStatus
{
    NotStarted,
    ChatRecordsFetched,
    Analyzed,
    Replied
}
