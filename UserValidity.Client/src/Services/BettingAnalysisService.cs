/*
 * Reads one group's chat messages for a day, tags each with a recognised game type and hands them
 * to the server as that date's records. It then pages through the server's candidates ten at a
 * time, sending each batch for analysis and saving the outcome. Saved records that are placed and
 * winning are collected. Once every candidate batch is saved, those winners go through analysis
 * and save a second time in a separate stage. Progress callbacks report each saved record with its
 * stage, and quoted replies to winners go out through the same chat manager.
 */
using UserValidity.Client.Domain;
using UserValidity.Shared.Contracts;
using WeAutoCommon;
using WeChatAuto.Models;

namespace UserValidity.Client.Services;

/// <summary>
/// 客户端投注聊天分析服务。
///
/// 分析流程：
/// 1. 选中日期和群后，从微信抓取该投注时间窗口内的候选聊天；只有前端
///    “重新分析全部”使用同一接口加 reanalyzeAll=true，按 10 条分页。
/// 2. 把候选聊天以 10 条为一批发送给服务端，由服务端统一分析。
/// 3. 服务端的解析结果不是最终结果；判定为中奖的记录会再提交一次复核。
/// 4. 每批识别和校验结果都通过保存接口批量保存。
/// </summary>
public sealed class BettingAnalysisService
{
    private readonly WechatManager _wechatManager;
    private readonly ClientApiService _api;
    /// <summary>
    /// Batch size for both the candidate page size and the winner re-check chunks; set to 10 in the
    /// constructor and not changed afterwards.
    /// </summary>
    private int _maxAnalysisCounts;

    public BettingAnalysisService(WechatManager wechatManager, ClientApiService api)
    {
        _wechatManager = wechatManager;
        _api = api;
        _maxAnalysisCounts = 10;
    }

    /// <summary>
    /// Messages between startTime and endTime are read; fucaiEndTime only affects the game type
    /// recognised for each message, and drawDate is reduced to its date part before sending.
    /// </summary>
    public async Task<BettingChatImportResult> FetchChatRecordsAsync(
        string myWeChatName,
        DateTime drawDate,
        WeChatGroupDto group,
        DateTime startTime,
        DateTime fucaiEndTime,
        DateTime endTime,
        CancellationToken cancellationToken = default)
    {
        var messages = await _wechatManager.GetChatsByDate(myWeChatName, group.Name, startTime, endTime);

        var request = new BettingChatImportRequest(
            drawDate.Date,
            group.Id,
            group.Name,
            messages.Select(chat => ToImportItem(chat, fucaiEndTime)).ToList());

        // The server's import result is returned unchanged to the caller.
        return await _api.ReplaceBettingChatRecordsAsync(request, cancellationToken);
    }

    /// <summary>
    /// 为 FetchChatRecords 写入的候选投注打开奖和中奖金额。
    /// totalCount 是需要分析的候选数量；调用方可先用接口的 reanalyzeAll 参数统计。
    /// totalCount 为 0 时直接返回 0，不发起服务端请求。
    /// </summary>
    /// <param name="cancellationToken">
    /// 用于中断服务端数据获取和聊天分析。
    /// 中断是协作式的：当前已经开始保存的那一批会尽量保存完成，再停止后续批次。
    /// </param>
    /// <param name="progressChanged">
    /// 每保存一条记录后回调，参数包含已保存数量、总数和最后更新的记录。
    /// 调用方只负责界面刷新，服务端识别或保存失败时回调前的进度仍然有效。
    /// </param>
    public async Task<int> AnalyzeRecordsAsync(
        LotteryDrawDto draw,
        string weChatGroupId,
        bool reanalyzeAll,
        int totalCount,
        CancellationToken cancellationToken = default,
        Func<BettingAnalysisProgress, Task>? progressChanged = null)
    {
        var updatedCount = 0;
        
        // Zero returns before the draw check, so a day without draw results still succeeds when
        // nothing needs analysis.
        if (totalCount == 0)
        {
            return 0;
        }
        // Both draws must be drawn because each item carries the result text for its game type,
        // and one message may be tagged with both games.
        if (!draw.Fucai3D.IsDrawn || !draw.Pl3.IsDrawn)
        {
            throw new InvalidOperationException("福彩3D和体彩排列3当天都需要有可用开奖结果。");
        }

        // “重新分析全部”必须自己翻页拉取候选聊天；10 条内是一次
        // 分析请求，超过 10 条时按同一接口的下一页继续读取。
        var page = 1;
        var winningRecords = new List<BettingRecordDto>();
        // The loop ends when the saved count reaches totalCount or the server returns an empty
        // page, so a totalCount larger than the real candidate count still terminates on the empty
        // page.
        while (updatedCount < totalCount)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Without reanalyzeAll, page 1 is always requested, so each pass reads whatever the
            // server lists first; with it, pages advance, e.g. totalCount 23 reads pages 1, 2 and
            // 3 holding 10, 10 and 3 items.
            var candidates = await _api.GetBettingAnalysisCandidatesAsync(
                draw.DrawDate,
                weChatGroupId,
                reanalyzeAll,
                reanalyzeAll ? page : 1,
                _maxAnalysisCounts,
                cancellationToken);
            var batch = candidates.Items;
            if (batch.Count == 0)
            {
                break;
            }

            // Saving uses the group id of the batch's first item and CancellationToken.None, so a
            // batch whose analysis already finished is stored even if cancellation arrives
            // meanwhile; cancellation then takes effect at the next loop check.
            var analyzed = await _api.AnalyzeBettingChatsAsync(
                CreateAnalysisRequest(
                    draw,
                    batch.Select(x => ToAnalysisItem(draw, x.RecordId, x.ChatText,x.GameType)).ToList()),
                cancellationToken);
            // 客户端这里只提交候选项 ID、聊天文本和开奖结果。是否解析成功，
            // 是否中奖，是否需要合并同一玩法，全部由服务端分析和保存。
            
            var savedRecords = await _api.SaveBettingAnalysisResultsAsync(
                new BettingAnalysisSaveBatchRequest(draw.DrawDate, batch[0].WeChatGroupId, analyzed),
                CancellationToken.None);
            // 保存接口返回的是已经过服务端编号/合并处理后的最终记录。
            // 进度条和 UI 计数按最终记录推进，避免合并场景下数量偏大。
            
            foreach (var saved in savedRecords)
            {
                // This count, not the number of candidates sent, is what the loop condition
                // compares against totalCount.
                updatedCount++;
                // Only records both placed and winning go to the re-check; a null IsWinning counts
                // as not winning.
                if (saved.BetPlacedStatus == BetPlacedStatus.Placed && saved.IsWinning.GetValueOrDefault())
                {
                    winningRecords.Add(saved);
                }
                if (progressChanged != null)
                {
                    await progressChanged(new BettingAnalysisProgress(updatedCount, totalCount, saved, BettingAnalysisProgressStage.Analyzing));
                }
            }
            if (reanalyzeAll)
            {
                page++;
            }
        }
        // 所有候选保存完成后再进入独立的中奖复核阶段。
        // 这样进度只统计真正确认中奖并需要上屏的记录。
        await ValidateWinningRecordsAsync(draw, weChatGroupId, winningRecords, cancellationToken, progressChanged);

        // The returned count covers the first stage only; re-checked winners are not added to it.
        return updatedCount;
    }

    /// <summary>
    /// Each winner is re-sent by its saved record id, chat text and game type. A zero-progress
    /// event is reported first, so the UI can switch stage before any batch finishes.
    /// </summary>
    private async Task ValidateWinningRecordsAsync(
        LotteryDrawDto draw,
        string weChatGroupId,
        IReadOnlyList<BettingRecordDto> winningRecords,
        CancellationToken cancellationToken,
        Func<BettingAnalysisProgress, Task>? progressChanged)
    {
        if (winningRecords.Count == 0)
        {
            return;
        }

        if (progressChanged != null)
        {
            await progressChanged(new BettingAnalysisProgress(
                0,
                winningRecords.Count,
                null,
                BettingAnalysisProgressStage.ValidatingWinners));
        }

        var validatedCount = 0;
        // Chunk keeps list order; 23 winners give chunks of 10, 10 and 3, and validatedCount
        // advances per saved record against a total of 23.
        foreach (var batch in winningRecords.Chunk(_maxAnalysisCounts))
        {
            cancellationToken.ThrowIfCancellationRequested();
            var request = CreateAnalysisRequest(
                draw,
                batch.Select(x => ToAnalysisItem(draw, x.Id, x.ChatText, x.GameType)).ToList());
            var analyzed = await _api.AnalyzeBettingChatsAsync(request, cancellationToken);
            // Here the group id comes from the argument, and the save again ignores cancellation
            // so a started batch is stored.
            var savedRecords = await _api.SaveBettingAnalysisResultsAsync(
                new BettingAnalysisSaveBatchRequest(draw.DrawDate, weChatGroupId, analyzed),
                CancellationToken.None);

            foreach (var saved in savedRecords)
            {
                validatedCount++;
                if (progressChanged != null)
                {
                    await progressChanged(new BettingAnalysisProgress(
                        validatedCount,
                        winningRecords.Count,
                        saved,
                        BettingAnalysisProgressStage.ValidatingWinners));
                }
            }
        }
    }

    private static BettingChatAnalysisRequest CreateAnalysisRequest(
        LotteryDrawDto draw,
        IReadOnlyList<BettingChatAnalysisItem> items)
    {
        return new BettingChatAnalysisRequest(items);
    }

    /// <summary>
    /// The game type is validated first, and that same value decides which draw results are
    /// attached, so an item for both games carries both result texts.
    /// </summary>
    private static BettingChatAnalysisItem ToAnalysisItem(
        LotteryDrawDto draw,
        string recordId,
        string chatText,
        LotteryGameType? gameType)
    {
        var normalizedGameType = NormalizeRecognizedGameType(gameType);
        return new BettingChatAnalysisItem(
            recordId,
            NormalizeChatText(chatText),
            normalizedGameType,
            DrawResultText(draw, normalizedGameType));
    }

    /// <summary>
    /// One labelled entry per included game, with spaces stripped from the result text, joined by a
    /// full-width semicolon; a single game yields one entry and no separator.
    /// </summary>
    private static string DrawResultText(LotteryDrawDto draw, LotteryGameType gameType)
    {
        var results = new List<string>(2);
        if (LotteryGameTypes.Includes(gameType, LotteryGameType.FucaiThreeD))
        {
            results.Add("福彩3D：" + draw.Fucai3D.ResultText.Replace(" ", ""));
        }
        if (LotteryGameTypes.Includes(gameType, LotteryGameType.Pl3))
        {
            results.Add("体彩排列3：" + draw.Pl3.ResultText.Replace(" ", ""));
        }
        return string.Join("；", results);
    }

    private static LotteryGameType NormalizeRecognizedGameType(LotteryGameType? gameType)
    {
        // A missing or invalid game type throws and aborts the whole run rather than skipping the
        // one record.
        if (gameType == null || !LotteryGameTypes.IsValidSelection(gameType.Value))
        {
            throw new InvalidOperationException("聊天记录缺少彩种识别结果，请重新获取聊天记录。");
        }
        return gameType.Value;
    }

    private static string NormalizeChatText(string chatText)
    {
        // Every occurrence of 一共 becomes 一，共, separating that pair with a full-width comma before
        // the text is analysed.
        return chatText.Replace("一共", "一，共");
    }

    public async Task SendWinningRepliesAsync(
     string myWeChatName,
     string groupName,
     IReadOnlyList<BettingReplyCandidateDto> records,
     CancellationToken cancellationToken = default,
     Func<int, int, Task>? progressChanged = null)
    {
        // Cancellation is checked once here; afterwards the token and progress callback are handed
        // to the chat manager as given.
        cancellationToken.ThrowIfCancellationRequested();
        await _wechatManager.QuoteSendMessageBatch(myWeChatName, groupName, records, cancellationToken, progressChanged);
    }

    private static BettingChatImportItem ToImportItem(ChatSimpleMessage chat, DateTime fucaiEndTime)
    {
        return new BettingChatImportItem(
            chat.Message,
            chat.DateTime,
            chat.Who,
            RecognizeGameType(chat.Message, chat.DateTime, fucaiEndTime));
    }

    // 截止时间前，聊天里若同时出现福彩关键词和体彩/排列3关键词则识别为两种期次，
    // 只出现体彩/排列3关键词则识别为排列3；截止时间后一律按排列3识别；
    // 无法判断时默认福彩3D。
    private static LotteryGameType RecognizeGameType(
        string chatText,
        DateTime sentAt,
        DateTime fucaiEndTime)
    {
        // The comparison is inclusive: a message sent exactly at fucaiEndTime is Pl3 regardless of
        // its text.
        if (sentAt >= fucaiEndTime)
        {
            return LotteryGameType.Pl3;
        }
        // The single-character check for 排 already matches 排列3 and 排列三. For example, before the
        // cutoff "福体 123" becomes ThreeDAndPl3 and "福 123" stays FucaiThreeD.
        var hasFucaiSelection = chatText.Contains('福');
        var hasPl3Selection = chatText.Contains('体') ||
            chatText.Contains('排') ||
            chatText.Contains("排列3", StringComparison.Ordinal) ||
            chatText.Contains("排列三", StringComparison.Ordinal);
        return hasFucaiSelection && hasPl3Selection
            ? LotteryGameType.ThreeDAndPl3
            : hasPl3Selection
                ? LotteryGameType.Pl3
                : LotteryGameType.FucaiThreeD;
    }
}

/// <summary>
/// 本地分析进度。UpdatedRecord 是服务端校验并写库后的最终记录。
/// 值对象主要用于界面展示中的记录列表进度更新。
/// </summary>
public sealed record BettingAnalysisProgress(
    int CompletedCount,
    int TotalCount,
    BettingRecordDto? UpdatedRecord,
    BettingAnalysisProgressStage Stage = BettingAnalysisProgressStage.Analyzing);
