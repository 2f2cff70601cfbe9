/*
 * Stand-in for the product's server, which is not in this repository. It serves every path that
 * ClientApiService calls, with the shared contracts as bodies and ASP.NET Core's web JSON defaults
 * (camelCase names, enums as numbers), keeping its data in memory (StubStore). Every /api/client
 * path needs a live bearer token from sign-in or registration; errors answer a 4xx with ApiError.
 * Validity is the product's billing and the stand-in answers unpaid: a new account has no
 * validity, no redeem code exists (redeeming always fails) and so no account has top-up records.
 * Draw results are read on each request from the JSON file named by the Draws setting (a relative
 * path is taken from the working directory, which dotnet run sets to stubs/Server); a date that
 * file does not list, or a game it leaves out, is not drawn. Bets are read by BetReader.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using UserValidity.Shared.Contracts;

namespace UserValidity.Server.Stub;

public static class StubServer
{
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromDays(7);

    /// <summary>
    /// Builds the app from command-line settings such as "--urls http://127.0.0.1:0 --Draws
    /// draws.json", starts it and returns it; with port 0 the bound address is in app.Urls. The
    /// store is the app's StubStore singleton.
    /// </summary>
    public static async Task<WebApplication> StartAsync(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Services.AddSingleton<StubStore>();
        var app = builder.Build();
        var drawsFile = app.Configuration["Draws"]
                        ?? throw new InvalidOperationException("请用 --Draws 指定开奖结果文件。");
        if (!File.Exists(drawsFile))
            throw new InvalidOperationException($"找不到开奖结果文件：{Path.GetFullPath(drawsFile)}");
        var store = app.Services.GetRequiredService<StubStore>();

        MapAccounts(app, store);
        var client = app.MapGroup("/api/client").AddEndpointFilter(async (context, next) =>
        {
            var header = context.HttpContext.Request.Headers.Authorization.ToString();
            StubAccount? account;
            lock (store)
                account = header.StartsWith("Bearer ") ? store.FindByToken(header["Bearer ".Length..]) : null;
            if (account is null)
                return Error(401, "登录已失效，请重新登录。");
            context.HttpContext.Items[nameof(StubAccount)] = account;
            return await next(context);
        });
        MapProfileAndBilling(client, store);
        MapGroups(client, store);
        MapDraws(client, drawsFile);
        MapRecords(client, store);
        MapAnalysis(client, store);

        await app.StartAsync();
        return app;
    }

    private static void MapAccounts(WebApplication app, StubStore store)
    {
        app.MapPost("/api/auth/user/register", (UserRegisterRequest request) =>
        {
            lock (store)
            {
                if (string.IsNullOrWhiteSpace(request.UserName) || string.IsNullOrEmpty(request.Password))
                    return Error(400, "用户名和密码不能为空。");
                if (store.FindAccount(request.UserName) is not null)
                    return Error(409, "用户名已被注册。");
                var account = new StubAccount(NewId(), request.UserName.Trim(), Hash(request.Password), request.WeChatName);
                store.Accounts.Add(account);
                return Results.Ok(SignIn(store, account));
            }
        });
        // An unknown user name and a wrong password give the same answer.
        app.MapPost("/api/auth/user/login", (LoginRequest request) =>
        {
            lock (store)
            {
                var account = store.FindAccount(request.UserName);
                if (account is null || account.PasswordHash != Hash(request.Password))
                    return Error(400, "用户名或密码错误。");
                return Results.Ok(SignIn(store, account));
            }
        });
    }

    private static void MapProfileAndBilling(RouteGroupBuilder client, StubStore store)
    {
        client.MapGet("/profile", (HttpContext http) =>
        {
            lock (store) return Results.Ok(Me(http).ToProfile());
        });
        client.MapPut("/profile", (HttpContext http, UserProfileUpdateRequest request) =>
        {
            lock (store)
            {
                Me(http).WeChatName = request.WeChatName.Trim();
                return Results.Ok(Me(http).ToProfile());
            }
        });
        // The stand-in issues no codes, so every code is unknown.
        client.MapPost("/redeem-codes/use", (UseRedeemCodeRequest request) => Error(400, "兑换码无效或已被使用。"));
        // Records come only from redeeming or top-ups, neither of which the stand-in performs.
        client.MapGet("/recharge-records", ([AsParameters] PagedRequest paging) =>
            Results.Ok(Page(Array.Empty<RechargeRecordDto>(), paging.Page, paging.PageSize)));
    }

    private static void MapGroups(RouteGroupBuilder client, StubStore store)
    {
        client.MapGet("/wechat-groups", (HttpContext http) =>
        {
            lock (store) return Results.Ok(store.Groups.Where(g => g.AccountId == Me(http).Id).Select(g => g.Dto).ToList());
        });
        client.MapPost("/wechat-groups", (HttpContext http, WeChatGroupSaveRequest request) =>
        {
            lock (store)
            {
                if (string.IsNullOrWhiteSpace(request.Name))
                    return Error(400, "微信群名称不能为空。");
                var group = new Owned<WeChatGroupDto>(Me(http).Id, new WeChatGroupDto(NewId(), request.Name.Trim()));
                store.Groups.Add(group);
                return Results.Ok(group.Dto);
            }
        });
        client.MapPut("/wechat-groups/{id}", (HttpContext http, string id, WeChatGroupSaveRequest request) =>
        {
            lock (store)
            {
                var group = store.Groups.FirstOrDefault(g => g.AccountId == Me(http).Id && g.Dto.Id == id);
                if (group is null)
                    return Error(404, "微信群不存在。");
                if (string.IsNullOrWhiteSpace(request.Name))
                    return Error(400, "微信群名称不能为空。");
                group.Dto = group.Dto with { Name = request.Name.Trim() };
                return Results.Ok(group.Dto);
            }
        });
        client.MapDelete("/wechat-groups/{id}", (HttpContext http, string id) =>
        {
            lock (store)
            {
                return store.Groups.RemoveAll(g => g.AccountId == Me(http).Id && g.Dto.Id == id) == 0
                    ? Error(404, "微信群不存在。")
                    : Results.NoContent();
            }
        });
    }

    private static void MapDraws(RouteGroupBuilder client, string drawsFile)
    {
        client.MapPost("/lottery-draws/today", () =>
        {
            var today = DateTime.Today;
            return Results.Ok(ToDraw(today, ReadDraws(drawsFile).FirstOrDefault(d => d.DrawDate.Date == today)));
        });
        // Newest date first.
        client.MapGet("/lottery-draws", ([AsParameters] PagedRequest paging) =>
            Results.Ok(Page(
                ReadDraws(drawsFile).OrderByDescending(d => d.DrawDate).Select(d => ToDraw(d.DrawDate.Date, d)),
                paging.Page,
                paging.PageSize)));
    }

    private static void MapRecords(RouteGroupBuilder client, StubStore store)
    {
        // Replaces the scope's records with one pending record per imported chat.
        client.MapPost("/betting-records/import-chats", (HttpContext http, BettingChatImportRequest request) =>
        {
            lock (store)
            {
                var me = Me(http).Id;
                store.Records.RemoveAll(r => StubStore.InScope(r, me, request.DrawDate, request.WeChatGroupId));
                var items = request.Items ?? [];
                foreach (var item in items)
                {
                    store.Records.Add(new Owned<BettingRecordDto>(me, new BettingRecordDto(
                        NewId(), request.DrawDate.Date, request.WeChatGroupId, request.WeChatGroupName, item.ChatText,
                        item.Who ?? "", BetPlacedStatus.PendingAnalysis, item.GameType, LotteryGameTypes.GetShortName(item.GameType),
                        null, null, null, null, null, DateTime.Now, null)));
                }
                var summary = StubStore.Summarize(store.Scope(me, request.DrawDate, request.WeChatGroupId).ToList());
                return Results.Ok(new BettingChatImportResult(request.DrawDate.Date, request.WeChatGroupId, items.Count, summary));
            }
        });
        // Keyword looks in the chat text, sender and bet summary; an unset winning or reply state
        // counts as not winning or not replied.
        client.MapGet("/betting-records", (HttpContext http, [AsParameters] BettingRecordQueryRequest q) =>
        {
            lock (store)
            {
                var records = store.Scope(Me(http).Id, q.DrawDate, q.WeChatGroupId)
                    .Where(r => string.IsNullOrWhiteSpace(q.Keyword) || r.ChatText.Contains(q.Keyword) ||
                                r.Who.Contains(q.Keyword) || (r.BetSummary?.Contains(q.Keyword) ?? false))
                    .Where(r => q.BetPlacedStatus is null || r.BetPlacedStatus == q.BetPlacedStatus)
                    .Where(r => q.GameType is null || r.GameType == q.GameType)
                    .Where(r => q.IsWinning is null || (r.IsWinning ?? false) == q.IsWinning)
                    .Where(r => q.ReplyStatus is null || (r.ReplyStatus ?? BettingReplyStatus.NotReplied) == q.ReplyStatus);
                return Results.Ok(Page(records, q.Page, q.PageSize));
            }
        });
        client.MapGet("/betting-records/summary", (HttpContext http, [AsParameters] BettingRecordScopeRequest q) =>
        {
            lock (store) return Results.Ok(StubStore.Summarize(store.Scope(Me(http).Id, q.DrawDate, q.WeChatGroupId).ToList()));
        });
        client.MapGet("/betting-records/pending-replies", (HttpContext http, [AsParameters] BettingReplyCandidateQueryRequest q) =>
        {
            lock (store)
            {
                return Results.Ok(Page(
                    store.Scope(Me(http).Id, q.DrawDate, q.WeChatGroupId).Where(StubStore.AwaitsReply)
                        .Select(r => new BettingReplyCandidateDto(r.Id, r.ChatText, r.WinningAmount)),
                    q.Page,
                    q.PageSize));
            }
        });
        // A record created by hand has no sender.
        client.MapPost("/betting-records", (HttpContext http, BettingRecordSaveRequest request) =>
        {
            lock (store)
            {
                var record = new Owned<BettingRecordDto>(Me(http).Id, FromSave(NewId(), request, "", DateTime.Now, null));
                store.Records.Add(record);
                return Results.Ok(record.Dto);
            }
        });
        client.MapPut("/betting-records/{id}", (HttpContext http, string id, BettingRecordSaveRequest request) =>
        {
            lock (store)
            {
                var record = store.FindRecord(Me(http).Id, id);
                if (record is null)
                    return Error(404, "投注记录不存在。");
                record.Dto = FromSave(id, request, record.Dto.Who, record.Dto.CreatedAt, DateTime.Now);
                return Results.Ok(record.Dto);
            }
        });
        client.MapDelete("/betting-records/{id}", (HttpContext http, string id) =>
        {
            lock (store)
            {
                return store.Records.RemoveAll(r => r.AccountId == Me(http).Id && r.Dto.Id == id) == 0
                    ? Error(404, "投注记录不存在。")
                    : Results.NoContent();
            }
        });
        // Ids outside the given date and group are left as they are.
        client.MapPost("/betting-records/replies/sent", (HttpContext http, BettingReplyMarkRequest request) =>
        {
            lock (store)
            {
                foreach (var record in store.Records.Where(r => StubStore.InScope(r, Me(http).Id, request.DrawDate, request.WeChatGroupId) &&
                                                               request.RecordIds.Contains(r.Dto.Id)))
                    record.Dto = record.Dto with { ReplyStatus = BettingReplyStatus.Replied, UpdatedAt = DateTime.Now };
                return Results.NoContent();
            }
        });
        client.MapPost("/betting-records/{id}/reply/sent", (HttpContext http, string id) =>
        {
            lock (store)
            {
                var record = store.FindRecord(Me(http).Id, id);
                if (record is null)
                    return Error(404, "投注记录不存在。");
                record.Dto = record.Dto with { ReplyStatus = BettingReplyStatus.Replied, UpdatedAt = DateTime.Now };
                return Results.NoContent();
            }
        });
    }

    private static void MapAnalysis(RouteGroupBuilder client, StubStore store)
    {
        // Pending records, or every record of the scope with reanalyzeAll, in stored order.
        client.MapGet("/betting-records/analysis-candidates", (HttpContext http, [AsParameters] BettingAnalysisCandidateQueryRequest q) =>
        {
            lock (store)
            {
                return Results.Ok(Page(
                    store.Scope(Me(http).Id, q.DrawDate, q.WeChatGroupId)
                        .Where(r => q.ReanalyzeAll || r.BetPlacedStatus == BetPlacedStatus.PendingAnalysis)
                        .Select(r => new BettingAnalysisCandidateDto(r.Id, r.WeChatGroupId, r.ChatText, r.GameType)),
                    q.Page,
                    q.PageSize));
            }
        });
        client.MapPost("/betting-records/analyze-batch", (BettingChatAnalysisRequest request) =>
            Results.Ok(request.Items.Select(BetReader.Read).ToList()));
        // Overwrites each known record of the account with its result (a bet becomes Placed, anything
        // else NotPlaced), so saving the same record again replaces, never adds; unknown ids are
        // skipped. Answers the stored records.
        client.MapPost("/betting-records/analysis-results", (HttpContext http, BettingAnalysisSaveBatchRequest request) =>
        {
            lock (store)
            {
                var saved = new List<BettingRecordDto>();
                foreach (var result in request.Results)
                {
                    var record = store.FindRecord(Me(http).Id, result.RecordId);
                    if (record is null)
                        continue;
                    record.Dto = record.Dto with
                    {
                        BetPlacedStatus = result.IsBet ? BetPlacedStatus.Placed : BetPlacedStatus.NotPlaced,
                        BetSummary = result.BetSummary,
                        TotalAmount = result.TotalAmount,
                        IsWinning = result.IsWinning,
                        WinningAmount = result.WinningAmount,
                        UpdatedAt = DateTime.Now
                    };
                    saved.Add(record.Dto);
                }
                return Results.Ok(saved);
            }
        });
    }

    /// <summary>
    /// The account the auth filter found for this request's token.
    /// </summary>
    private static StubAccount Me(HttpContext http) => (StubAccount)http.Items[nameof(StubAccount)]!;

    private static LoginResponse SignIn(StubStore store, StubAccount account)
    {
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var expiresAt = DateTime.Now + TokenLifetime;
        store.Tokens[token] = (account, expiresAt);
        return new LoginResponse(token, expiresAt, account.Id, account.UserName, AccountType.User);
    }

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string NewId() => Guid.NewGuid().ToString("N");

    private static IResult Error(int status, string message) =>
        Results.Json(new ApiError(status.ToString(), message), statusCode: status);

    /// <summary>
    /// Page is 1-based; Total counts every item before paging.
    /// </summary>
    private static PagedResult<T> Page<T>(IEnumerable<T> items, int page, int pageSize)
    {
        var all = items.ToList();
        return new PagedResult<T>(all.Skip((page - 1) * pageSize).Take(pageSize).ToList(), all.Count);
    }

    private static BettingRecordDto FromSave(string id, BettingRecordSaveRequest s, string who, DateTime createdAt, DateTime? updatedAt) =>
        new(id, s.DrawDate.Date, s.WeChatGroupId, s.WeChatGroupName, s.ChatText, who, s.BetPlacedStatus, s.GameType,
            LotteryGameTypes.GetShortName(s.GameType), s.BetSummary, s.TotalAmount, s.IsWinning, s.WinningAmount, s.ReplyStatus,
            createdAt, updatedAt);

    private static readonly JsonSerializerOptions DrawsJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The draws file: a JSON array of { "drawDate": "2026-12-17", "fucai3D": { "issue": "2026342",
    /// "result": "0 4 8" }, "pl3": { "issue": "26342", "result": "6 1 3" } }; a game left out or null
    /// is not drawn that day.
    /// </summary>
    private static List<DrawsFileEntry> ReadDraws(string path) =>
        JsonSerializer.Deserialize<List<DrawsFileEntry>>(File.ReadAllText(path), DrawsJson) ?? [];

    /// <summary>
    /// Fucai 3D draws at 21:15 and Pl3 at 21:25; UpdatedAt is the later draw time, or null when
    /// neither game is drawn.
    /// </summary>
    private static LotteryDrawDto ToDraw(DateTime date, DrawsFileEntry? entry)
    {
        var fucai3D = ToGame(LotteryGameType.Fucai3D, "福彩3D", date.AddHours(21).AddMinutes(15), entry?.Fucai3D);
        var pl3 = ToGame(LotteryGameType.Pl3, "体彩排列3", date.AddHours(21).AddMinutes(25), entry?.Pl3);
        return new LotteryDrawDto(date, fucai3D, pl3, new[] { fucai3D.DrawTime, pl3.DrawTime }.Max());
    }

    private static LotteryGameResultDto ToGame(LotteryGameType type, string name, DateTime drawTime, DrawsFileGame? game) =>
        game is null
            ? new LotteryGameResultDto(type, name, null, false, null, null, "未开奖")
            : new LotteryGameResultDto(type, name, game.Issue, true, game.Result, drawTime, "已开奖");

    private sealed record DrawsFileEntry(DateTime DrawDate, DrawsFileGame? Fucai3D, DrawsFileGame? Pl3);

    private sealed record DrawsFileGame(string Issue, string Result);
}
