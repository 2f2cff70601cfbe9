/*
 * Wraps the server's HTTP API for the desktop client and holds the signed-in state: the bearer
 * token, its expiry and the cached user profile. Login and registration both pass through
 * ApplyLoginAsync, which fetches the profile before anything is saved. Only then does it write two
 * per-user files: a session file holding the DPAPI-encrypted token, and a preferences file holding
 * the last user name and encrypted password. RestoreSessionAsync reads the session file back at
 * startup. Every authenticated call gets its HttpClient from CreateClient, which checks the token
 * first. Failed responses become InvalidOperationException carrying the server's message or a
 * fixed fallback.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using UserValidity.Shared.Contracts;

namespace UserValidity.Client.Services;

/// <summary>
/// Each call creates and disposes its own HttpClient, so the only state kept between calls is the
/// options, the token, its expiry and the cached profile.
/// </summary>
public sealed class ClientApiService
{
    private readonly ClientApiOptions _options;
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive matching; the same options serialize
    /// HTTP bodies and both local JSON files.
    /// </summary>
    private readonly JsonSerializerOptions _jsonOptions = new(JsonSerializerDefaults.Web);

    public ClientApiService(ClientApiOptions options)
    {
        _options = options;
    }

    /// <summary>
    /// The stored session and preferences carry this value and are ignored or cleared when it
    /// differs, so changing the server URL behaves like a fresh install.
    /// </summary>
    private string ServerUrl => _options.ServerUrl;

    public string? Token { get; private set; }
    public DateTime? TokenExpiresAt { get; private set; }
    public UserProfileDto? Profile { get; private set; }
    /// <summary>
    /// Reads the preferences file on every access and yields an empty string when the file is
    /// missing, unreadable or was saved for another server URL.
    /// </summary>
    public string LastUserName => ReadStoredPreferences()?.LastUserName ?? string.Empty;
    /// <summary>
    /// Decrypted for the current Windows user on each access; a missing or undecryptable value
    /// gives an empty string.
    /// </summary>
    public string LastPassword => UnprotectPassword(ReadStoredPreferences()?.LastPassword);
    /// <summary>
    /// Needs both a token and a known expiry later than the local clock; a null expiry counts as
    /// not authenticated, although CreateClient only rejects an expiry that is set and already
    /// passed.
    /// </summary>
    public bool IsAuthenticated => !string.IsNullOrWhiteSpace(Token) &&
                                  TokenExpiresAt is { } expiresAt && expiresAt > DateTime.Now;

    /// <summary>
    /// Uses HttpClient's default timeout when none is given. For authenticated clients it throws
    /// when there is no token. When the expiry has passed, it first clears the session and deletes
    /// the session file, so the next RestoreSessionAsync will not reload the dead token.
    /// </summary>
    private HttpClient CreateClient(bool authenticated, TimeSpan? timeout = null)
    {
        var client = new HttpClient { BaseAddress = new Uri(ServerUrl) };
        if (timeout.HasValue)
            client.Timeout = timeout.Value;
        if (authenticated)
        {
            if (string.IsNullOrWhiteSpace(Token))
            {
                client.Dispose();
                throw new InvalidOperationException("请先登录。");
            }
            if (TokenExpiresAt is { } expiresAt && expiresAt <= DateTime.Now)
            {
                client.Dispose();
                ClearSession(deleteStoredSession: true);
                throw new InvalidOperationException("登录状态已过期，请重新登录。");
            }
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        }
        return client;
    }

    /// <summary>
    /// Any failure to read the body as ApiError, such as an empty or non-JSON body, returns the
    /// fallback, as does a null Message.
    /// </summary>
    private async Task<string> ReadErrorAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            return (await response.Content.ReadFromJsonAsync<ApiError>(_jsonOptions))?.Message ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Posts without authentication. A failure status throws with the server's message. On success
    /// the response goes to ApplyLoginAsync, which confirms it by fetching the profile and then
    /// saves the session and credentials.
    /// </summary>
    public async Task LoginAsync(string userName, string password, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(false);
        var response = await client.PostAsJsonAsync("/api/auth/user/login", new LoginRequest(userName, password), _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadErrorAsync(response, "登录失败。"));
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, cancellationToken)
                    ?? throw new InvalidOperationException("登录响应为空。");
        await ApplyLoginAsync(login, userName, password, cancellationToken);
    }

    /// <summary>
    /// Registration returns a LoginResponse, so a successful sign-up leaves the user signed in
    /// through the same ApplyLoginAsync path as a login.
    /// </summary>
    public async Task RegisterAsync(string userName, string password, string weChatName, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(false);
        var response = await client.PostAsJsonAsync("/api/auth/user/register", new UserRegisterRequest(userName, password, weChatName), _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadErrorAsync(response, "注册失败。"));
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(_jsonOptions, cancellationToken)
                    ?? throw new InvalidOperationException("注册响应为空。");
        await ApplyLoginAsync(login, userName, password, cancellationToken);
    }

    /// <summary>
    /// Returns false and deletes the session file when there is no readable session, when it has
    /// expired by the local clock, or when it was saved for another server URL. For example, a
    /// session saved while pointed at one server is discarded after the options point elsewhere.
    /// </summary>
    public async Task<bool> RestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        var session = ReadStoredSession();
        if (session is null || session.ExpiresAt <= DateTime.Now || session.ServerUrl != ServerUrl)
        {
            ClearSession(deleteStoredSession: true);
            return false;
        }

        // Null here means the base64 or the DPAPI decryption failed, for example when the file
        // came from another Windows user.
        var token = UnprotectToken(session.ProtectedToken);
        if (string.IsNullOrWhiteSpace(token))
        {
            ClearSession(deleteStoredSession: true);
            return false;
        }

        // The token must be set before GetProfileAsync, because that call builds an authenticated
        // client from it.
        Token = token;
        TokenExpiresAt = session.ExpiresAt;
        // The profile request is what proves the token is still accepted. Any exception, including
        // a network error or cancellation, clears the session and deletes the file.
        try
        {
            Profile = await GetProfileAsync(cancellationToken);
            // Refreshes only the remembered user name and keeps whatever encrypted password is
            // already stored.
            RememberUserName(Profile.UserName);
            return true;
        }
        catch
        {
            ClearSession(deleteStoredSession: true);
            return false;
        }
    }

    /// <summary>
    /// Remembering must happen before ClearSession, because clearing sets Profile to null. The
    /// preferences file is left in place, so the login form can still prefill.
    /// </summary>
    public void Logout()
    {
        if (!string.IsNullOrWhiteSpace(Profile?.UserName))
            RememberUserName(Profile.UserName);
        ClearSession(deleteStoredSession: true);
    }

    /// <summary>
    /// Token and expiry are set first so GetProfileAsync can authenticate. The session file and
    /// credentials are written only after the profile succeeds. On any failure the in-memory state
    /// is cleared, the session file is deleted, and the original exception is rethrown to the
    /// caller.
    /// </summary>
    private async Task ApplyLoginAsync(LoginResponse login, string userName, string password, CancellationToken cancellationToken)
    {
        Token = login.Token;
        TokenExpiresAt = login.ExpiresAt;
        try
        {
            Profile = await GetProfileAsync(cancellationToken);
            // Stores the encrypted token together with the expiry and server URL that
            // RestoreSessionAsync checks later.
            WriteStoredSession(new StoredSession(ProtectToken(login.Token), login.ExpiresAt, ServerUrl));
            RememberCredentials(userName, password);
        }
        catch
        {
            ClearSession(deleteStoredSession: true);
            throw;
        }
    }

    public async Task<LotteryDrawDto> QueryTodayLotteryAsync(CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // Sends a POST with no body; the server works out the draw from the authenticated request
        // alone.
        var response = await client.PostAsync("/api/client/lottery-draws/today", null, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "今日开奖查询失败。"));
        }
        return await response.Content.ReadFromJsonAsync<LotteryDrawDto>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("开奖响应为空。");
    }

    /// <summary>
    /// GetFromJsonAsync throws HttpRequestException on a failure status, so the GET methods here
    /// never surface the server's ApiError message. Page and pageSize are passed through unchecked.
    /// </summary>
    public async Task<PagedResult<LotteryDrawDto>> GetLotteryHistoryAsync(int page, int pageSize, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        return await client.GetFromJsonAsync<PagedResult<LotteryDrawDto>>(
                   $"/api/client/lottery-draws?page={page}&pageSize={pageSize}",
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("历史开奖响应为空。");
    }

    /// <summary>
    /// Also replaces the cached Profile, so callers that assign its result to Profile set the same
    /// value twice.
    /// </summary>
    public async Task<UserProfileDto> GetProfileAsync(CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var profile = await client.GetFromJsonAsync<UserProfileDto>("/api/client/profile", _jsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("用户信息响应为空。");
        Profile = profile;
        return profile;
    }

    /// <summary>
    /// The server's response, not the request, becomes the cached Profile.
    /// </summary>
    public async Task<UserProfileDto> UpdateProfileAsync(string weChatName, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var response = await client.PutAsJsonAsync("/api/client/profile", new UserProfileUpdateRequest(weChatName), _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadErrorAsync(response, "资料保存失败。"));
        var profile = await response.Content.ReadFromJsonAsync<UserProfileDto>(_jsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("用户信息响应为空。");
        Profile = profile;
        return profile;
    }

    /// <summary>
    /// After a successful redeem, the profile is fetched again so the cached Profile reflects the
    /// server-side change. If that follow-up fetch throws, the caller gets the exception instead of
    /// the record, although the redeem has already gone through.
    /// </summary>
    public async Task<RechargeRecordDto> RedeemAsync(string code, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var response = await client.PostAsJsonAsync("/api/client/redeem-codes/use", new UseRedeemCodeRequest(code), _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(await ReadErrorAsync(response, "兑换失败。"));
        var record = await response.Content.ReadFromJsonAsync<RechargeRecordDto>(_jsonOptions, cancellationToken)
                      ?? throw new InvalidOperationException("兑换响应为空。");
        Profile = await GetProfileAsync(cancellationToken);
        return record;
    }

    /// <summary>
    /// Only the first 50 records are requested; anything beyond the first page is never returned.
    /// </summary>
    public async Task<IReadOnlyList<RechargeRecordDto>> GetRechargeRecordsAsync(CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var page = await client.GetFromJsonAsync<PagedResult<RechargeRecordDto>>(
            "/api/client/recharge-records?page=1&pageSize=50",
            _jsonOptions,
            cancellationToken)
            ?? throw new InvalidOperationException("记录响应为空。");
        return page.Items;
    }

    /// <summary>
    /// The query starts with the draw date and group scope, then page and pageSize, then each
    /// optional filter only when it has a value. For example, isWinning true with every other
    /// filter null adds just "isWinning=true", and a whitespace-only keyword is dropped by
    /// AddQuery.
    /// </summary>
    public async Task<PagedResult<BettingRecordDto>> GetBettingRecordsAsync(
        DateTime drawDate,
        string weChatGroupId,
        int page = 1,
        int pageSize = 200,
        string? keyword = null,
        BetPlacedStatus? betPlacedStatus = null,
        LotteryGameType? gameType = null,
        bool? isWinning = null,
        BettingReplyStatus? replyStatus = null,
        CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var query = BettingRecordScopeQuery(drawDate, weChatGroupId);
        query.Add($"page={page}");
        query.Add($"pageSize={pageSize}");
        AddQuery(query, "keyword", keyword);
        // Enums are sent as their integer values, so these must match the server's numbering of
        // the shared enums.
        AddQuery(query, "betPlacedStatus", betPlacedStatus.HasValue ? ((int)betPlacedStatus.Value).ToString() : null);
        AddQuery(query, "gameType", gameType.HasValue ? ((int)gameType.Value).ToString() : null);
        AddQuery(query, "isWinning", isWinning.HasValue ? isWinning.Value.ToString().ToLowerInvariant() : null);
        AddQuery(query, "replyStatus", replyStatus.HasValue ? ((int)replyStatus.Value).ToString() : null);
        return await client.GetFromJsonAsync<PagedResult<BettingRecordDto>>(
                   "/api/client/betting-records?" + string.Join("&", query),
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("投注记录响应为空。");
    }

    /// <summary>
    /// The summary takes only the date and group scope, with no paging or filters.
    /// </summary>
    public async Task<BettingRecordSummaryDto> GetBettingRecordSummaryAsync(DateTime drawDate, string weChatGroupId, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        return await client.GetFromJsonAsync<BettingRecordSummaryDto>(
                   "/api/client/betting-records/summary?" + string.Join("&", BettingRecordScopeQuery(drawDate, weChatGroupId)),
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("投注记录摘要响应为空。");
    }

    public async Task<PagedResult<BettingAnalysisCandidateDto>> GetBettingAnalysisCandidatesAsync(
        DateTime drawDate,
        string weChatGroupId,
        bool reanalyzeAll,
        int page = 1,
        int pageSize = 10,
        CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        var query = BettingRecordScopeQuery(drawDate, weChatGroupId);
        // Always sent, as lowercase "true" or "false", unlike the optional filters in
        // GetBettingRecordsAsync.
        query.Add("reanalyzeAll=" + reanalyzeAll.ToString().ToLowerInvariant());
        query.Add($"page={page}");
        query.Add($"pageSize={pageSize}");
        return await client.GetFromJsonAsync<PagedResult<BettingAnalysisCandidateDto>>(
                   "/api/client/betting-records/analysis-candidates?" + string.Join("&", query),
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("投注分析候选记录响应为空。");
    }

    public async Task<PagedResult<BettingReplyCandidateDto>> GetPendingBettingRepliesAsync(
        DateTime drawDate,
        string weChatGroupId,
        int page = 1,
        int pageSize = 100,
        CancellationToken cancellationToken = default)
    {
        // Returns records for the date and group that the server reports as still waiting for a
        // reply, paged like the other record queries.
        using var client = CreateClient(true);
        var query = BettingRecordScopeQuery(drawDate, weChatGroupId);
        query.Add($"page={page}");
        query.Add($"pageSize={pageSize}");
        return await client.GetFromJsonAsync<PagedResult<BettingReplyCandidateDto>>(
                   "/api/client/betting-records/pending-replies?" + string.Join("&", query),
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("待回复中奖记录响应为空。");
    }

    public async Task<BettingRecordDto> CreateBettingRecordAsync(BettingRecordSaveRequest request, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // The posted request body uses the same web JSON options as the response it reads back.
        var response = await client.PostAsJsonAsync("/api/client/betting-records", request, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "投注记录新增失败。"));
        }
        return await response.Content.ReadFromJsonAsync<BettingRecordDto>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("投注记录响应为空。");
    }

    public async Task<BettingChatImportResult> ReplaceBettingChatRecordsAsync(BettingChatImportRequest request, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // The request is sent as given; the server's result describes what was saved from the
        // imported chats.
        var response = await client.PostAsJsonAsync("/api/client/betting-records/import-chats", request, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "聊天记录保存失败。"));
        }
        return await response.Content.ReadFromJsonAsync<BettingChatImportResult>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("聊天记录响应为空。");
    }

    public async Task<IReadOnlyList<BettingChatAnalysisResult>> AnalyzeBettingChatsAsync(BettingChatAnalysisRequest request, CancellationToken cancellationToken = default)
    {
        // Uses an infinite timeout, so the request ends only when the server answers, the
        // connection fails or the token is cancelled.
        using var client = CreateClient(true, Timeout.InfiniteTimeSpan);
        var response = await client.PostAsJsonAsync("/api/client/betting-records/analyze-batch", request, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "聊天记录分析失败。"));
        }
        // A JSON null body throws, while an empty array is returned unchanged.
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<BettingChatAnalysisResult>>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("聊天记录分析响应为空。");
    }

    public async Task<IReadOnlyList<BettingRecordDto>> SaveBettingAnalysisResultsAsync(BettingAnalysisSaveBatchRequest request, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // Returns the saved records as the server reports them after storing the analysis results.
        var response = await client.PostAsJsonAsync("/api/client/betting-records/analysis-results", request, _jsonOptions, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "投注分析结果保存失败。"));
        }
        return await response.Content.ReadFromJsonAsync<IReadOnlyList<BettingRecordDto>>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("投注分析结果保存响应为空。");
    }

    public async Task<BettingRecordDto> UpdateBettingRecordAsync(string id, BettingRecordSaveRequest request, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // The id is escaped into a single path segment; for example, an id containing "/" is sent
        // as "%2F" and cannot reach another route.
        var response = await client.PutAsJsonAsync(
            $"/api/client/betting-records/{Uri.EscapeDataString(id)}",
            request,
            _jsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "投注记录保存失败。"));
        }
        return await response.Content.ReadFromJsonAsync<BettingRecordDto>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("投注记录响应为空。");
    }

    public async Task DeleteBettingRecordAsync(string id, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // Success returns without reading a body; only failure responses are parsed.
        var response = await client.DeleteAsync(
            $"/api/client/betting-records/{Uri.EscapeDataString(id)}",
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "投注记录删除失败。"));
        }
    }

    public async Task MarkBettingRepliesSentAsync(DateTime drawDate, string weChatGroupId, IReadOnlyList<string> recordIds, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // drawDate.Date drops the time of day, matching the date-only scope used by the query
        // methods.
        var response = await client.PostAsJsonAsync(
            "/api/client/betting-records/replies/sent",
            new BettingReplyMarkRequest(drawDate.Date, weChatGroupId, recordIds),
            _jsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "中奖回复状态保存失败。"));
        }
    }

    public async Task MarkBettingReplySentAsync(string recordId, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // Marks one record by id with an empty POST, unlike the batch call above, which needs the
        // date and group scope.
        var response = await client.PostAsync(
            $"/api/client/betting-records/{Uri.EscapeDataString(recordId)}/reply/sent",
            null,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "中奖回复状态保存失败。"));
        }
    }

    /// <summary>
    /// Returns a new list on each call so callers can append paging and filters. The date is sent
    /// as year-month-day with no time, and both values are URL-escaped.
    /// </summary>
    private static List<string> BettingRecordScopeQuery(DateTime drawDate, string weChatGroupId) =>
    [
        "drawDate=" + Uri.EscapeDataString(drawDate.Date.ToString("yyyy-MM-dd")),
        "weChatGroupId=" + Uri.EscapeDataString(weChatGroupId)
    ];

    /// <summary>
    /// Null, empty and whitespace-only values are skipped entirely, so an unset filter never
    /// appears as an empty parameter.
    /// </summary>
    private static void AddQuery(List<string> query, string name, string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
            query.Add(name + "=" + Uri.EscapeDataString(value));
    }

    /// <summary>
    /// Clears only the in-memory state plus, optionally, the session file. The preferences file is
    /// never touched here, so the remembered user name and password survive logout and expiry.
    /// </summary>
    private void ClearSession(bool deleteStoredSession)
    {
        Token = null;
        TokenExpiresAt = null;
        Profile = null;
        if (!deleteStoredSession)
            return;

        var path = SessionFilePath();
        if (File.Exists(path))
            File.Delete(path);
    }

    /// <summary>
    /// DPAPI with CurrentUser scope ties the blob to this Windows user. UnprotectToken must use the
    /// same SessionEntropy to decrypt it.
    /// </summary>
    private string ProtectToken(string token)
    {
        var protectedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(token), SessionEntropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// Bad base64 or a failed decryption both return null rather than throwing, which
    /// RestoreSessionAsync treats as no session.
    /// </summary>
    private static string? UnprotectToken(string protectedToken)
    {
        try
        {
            var tokenBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedToken), SessionEntropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(tokenBytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// A missing file and any read or JSON error both give null.
    /// </summary>
    private StoredSession? ReadStoredSession()
    {
        try
        {
            var path = SessionFilePath();
            if (!File.Exists(path))
                return null;
            var json = File.ReadAllText(path);
            return JsonSerializer.Deserialize<StoredSession>(json, _jsonOptions);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder first because it may not exist on first sign-in, then overwrites any
    /// earlier session.
    /// </summary>
    private void WriteStoredSession(StoredSession session)
    {
        var path = SessionFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var json = JsonSerializer.Serialize(session, _jsonOptions);
        File.WriteAllText(path, json);
    }

    /// <summary>
    /// Trims the name and skips blank input. It copies the stored encrypted password string
    /// unchanged, and because ReadStoredPreferences ignores preferences from another server URL,
    /// the password becomes empty after a server change.
    /// </summary>
    private void RememberUserName(string userName)
    {
        var normalized = userName.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        var lastPassword = ReadStoredPreferences()?.LastPassword ?? string.Empty;
        WriteStoredPreferences(new StoredPreferences(normalized, lastPassword, ServerUrl));
    }

    /// <summary>
    /// Overwrites both name and password; this is reached only after a successful login or
    /// registration.
    /// </summary>
    private void RememberCredentials(string userName, string password)
    {
        var normalized = userName.Trim();
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        WriteStoredPreferences(new StoredPreferences(normalized, ProtectPassword(password), ServerUrl));
    }

    /// <summary>
    /// An empty password is stored as an empty string rather than as an encrypted blob, which
    /// UnprotectPassword maps back to empty.
    /// </summary>
    private static string ProtectPassword(string password)
    {
        if (string.IsNullOrEmpty(password))
            return string.Empty;
        var protectedBytes = ProtectedData.Protect(System.Text.Encoding.UTF8.GetBytes(password), PreferencesEntropy, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(protectedBytes);
    }

    private static string UnprotectPassword(string? protectedPassword)
    {
        if (string.IsNullOrEmpty(protectedPassword))
            return string.Empty;
        try
        {
            var passwordBytes = ProtectedData.Unprotect(Convert.FromBase64String(protectedPassword), PreferencesEntropy, DataProtectionScope.CurrentUser);
            return System.Text.Encoding.UTF8.GetString(passwordBytes);
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Preferences saved for a different server URL are treated as absent, as are a missing file
    /// and any parse error.
    /// </summary>
    private StoredPreferences? ReadStoredPreferences()
    {
        try
        {
            var path = PreferencesFilePath();
            if (!File.Exists(path))
                return null;

            var preferences = JsonSerializer.Deserialize<StoredPreferences>(File.ReadAllText(path), _jsonOptions);
            return preferences?.ServerUrl == ServerUrl ? preferences : null;
        }
        catch
        {
            return null;
        }
    }

    private void WriteStoredPreferences(StoredPreferences preferences)
    {
        var path = PreferencesFilePath();
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Creates the shared folder if needed and overwrites the whole file each time.
        File.WriteAllText(path, JsonSerializer.Serialize(preferences, _jsonOptions));
    }

    /// <summary>
    /// Both files live in the same per-user LocalApplicationData folder, so they are separate for
    /// each Windows account.
    /// </summary>
    private static string SessionFilePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UserValidity.Client",
            "session.json");

    private static string PreferencesFilePath() =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "UserValidity.Client",
            "preferences.json");

    /// <summary>
    /// The session and preferences blobs use different entropy, so neither can be decrypted with
    /// the other's value.
    /// </summary>
    private static readonly byte[] SessionEntropy = System.Text.Encoding.UTF8.GetBytes("UserValidity.Client.Session.v1");
    private static readonly byte[] PreferencesEntropy = System.Text.Encoding.UTF8.GetBytes("UserValidity.Client.Preferences.v1");

    // 查询当前用户归属的微信群列表
    public async Task<IReadOnlyList<WeChatGroupDto>> GetWeChatGroupsAsync(CancellationToken cancellationToken = default)
    {
        // The list is deserialized as List and returned as IReadOnlyList; a JSON null body throws.
        using var client = CreateClient(true);
        return await client.GetFromJsonAsync<List<WeChatGroupDto>>(
                   "/api/client/wechat-groups",
                   _jsonOptions,
                   cancellationToken)
               ?? throw new InvalidOperationException("微信群响应为空。");
    }

    // 新增微信群
    public async Task<WeChatGroupDto> CreateWeChatGroupAsync(string name, CancellationToken cancellationToken = default)
    {
        // The new group's name goes in the request body, and the server's saved group is returned.
        using var client = CreateClient(true);
        var response = await client.PostAsJsonAsync(
            "/api/client/wechat-groups",
            new WeChatGroupSaveRequest(name),
            _jsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "微信群新增失败。"));
        }
        return await response.Content.ReadFromJsonAsync<WeChatGroupDto>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("微信群响应为空。");
    }

    // 修改微信群名称
    public async Task<WeChatGroupDto> UpdateWeChatGroupAsync(string id, string name, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // The id is escaped into the path, and only the name is sent in the body.
        var response = await client.PutAsJsonAsync(
            $"/api/client/wechat-groups/{Uri.EscapeDataString(id)}",
            new WeChatGroupSaveRequest(name),
            _jsonOptions,
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "微信群保存失败。"));
        }
        return await response.Content.ReadFromJsonAsync<WeChatGroupDto>(_jsonOptions, cancellationToken)
               ?? throw new InvalidOperationException("微信群响应为空。");
    }

    // 删除微信群
    public async Task DeleteWeChatGroupAsync(string id, CancellationToken cancellationToken = default)
    {
        using var client = CreateClient(true);
        // As with record deletion, success reads no body.
        var response = await client.DeleteAsync(
            $"/api/client/wechat-groups/{Uri.EscapeDataString(id)}",
            cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(await ReadErrorAsync(response, "微信群删除失败。"));
        }
    }

    /// <summary>
    /// Serialized with the web options, so keys are camelCase on disk. ExpiresAt is compared with
    /// the local clock, and ServerUrl must equal the current options for the data to be used.
    /// </summary>
    private sealed record StoredSession(string ProtectedToken, DateTime ExpiresAt, string ServerUrl);
    private sealed record StoredPreferences(string LastUserName, string LastPassword, string ServerUrl);
}
