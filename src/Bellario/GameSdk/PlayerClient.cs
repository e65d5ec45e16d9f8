/*
 * Three client classes call the store's HTTP API for one game through a shared GameService.
 * PlayerClient sends a player's access token in the Authorization header, PublisherClient sends a
 * publisher key in X-Api-Key, and ServerReporter posts server occupancy with a reporter key. Each
 * constructor passes the game ID and credential through GameService helpers once and keeps the
 * results in readonly fields, so every later call reuses them. Every request goes through
 * _service.Api with the method, path, header name, credential, an optional anonymous body and the
 * cancellation token. Several methods compare the GameId of the response with the client's game
 * and throw GameSdkException.Protocol when they differ.
 */
namespace Bellario.GameSdk;

public sealed class PlayerClient
{
    private readonly GameService _service;
    /// <summary>
    /// Holds the value GameService.Id returned for gameId, and every path and every GameId check on
    /// a response uses this stored value rather than the constructor argument.
    /// </summary>
    private readonly int _game;
    private readonly string _token;

    public PlayerClient(GameService service, int gameId, string accessToken)
    {
        _service = service;
        _game = GameService.Id(gameId);
        // The token goes through GameService.Value with a limit of 65536, the same limit the other
        // clients use for their keys, and the returned value is what every request sends in the
        // Authorization header.
        _token = GameService.Value(accessToken, 65536);
    }

    /// <summary>
    /// Base for all reads and playtime events of this client; a stored game ID of 42 gives
    /// /api/store/game-runtime/v1/42, and Read and Event append their suffix to it.
    /// </summary>
    private string Path => $"/api/store/game-runtime/v1/{_game}";

    public Task<GamePlayer> MeAsync(CancellationToken ct = default) => Read<GamePlayer>("/me", ct);

    public Task<Membership> MembershipAsync(CancellationToken ct = default) =>
        Read<Membership>("/me/membership", ct);

    public Task<BetaAccess> BetaAsync(CancellationToken ct = default) =>
        Read<BetaAccess>("/me/beta", ct);

    /// <summary>
    /// The query suffix comes from GameFriendsPage.Query, so cursor handling is shared with
    /// PublisherClient.GetFriendsAsync.
    /// </summary>
    public Task<GameFriendsPage> FriendsAsync(string? cursor = null, CancellationToken ct = default) =>
        Read<GameFriendsPage>("/me/friends" + GameFriendsPage.Query(cursor), ct);

    public Task<RankingCategory[]> RankingsAsync(CancellationToken ct = default) =>
        Read<RankingCategory[]>("/rankings", ct);

    public async Task<RankingStandings> StandingsAsync(string category, string? cursor = null,
        int? pageSize = null, CancellationToken ct = default)
    {
        // The category goes through Wire.Code before it becomes a path segment, and Wire.Page
        // builds the cursor and page-size suffix.
        var page = await Read<RankingStandings>(
            "/rankings/" + Wire.Code(category) + "/standings" + Wire.Page(cursor, pageSize), ct);
        // Because && binds tighter than ||, the page is rejected if it names another game, or if
        // the viewer is "ranked" but lacks a rank or a score; a viewer in any other state, or no
        // viewer at all, passes even with a null rank and score.
        if (page.GameId != _game ||
            page.Viewer is { State: "ranked" } viewer &&
            (viewer.Rank is null || viewer.Score is null))
            throw GameSdkException.Protocol();
        return page;
    }

    /// <summary>
    /// Reports another player's conduct with the player's own token. The body
    /// names the subject, the reason and the explanation.
    /// </summary>
    public Task<ConductReportReceipt> ReportPlayerAsync(Guid requestId, string subject,
        ReportReason reason, string? explanation = null, CancellationToken ct = default) =>
        _service.Api<ConductReportReceipt>(HttpMethod.Post,
            $"/api/moderation/game-reports/v1/{_game}", "Authorization", _token,
            new { requestId = Wire.Id(requestId),
                subject = GameService.Value(subject, 128),
                reason = Wire.Reason(reason, explanation), explanation = Wire.Note(explanation, 1000) },
            ct);

    /// <summary>
    /// Opens one run. The logical clock starts at zero.
    /// </summary>
    public Task<PlayReceipt> StartAsync(Guid sessionId, CancellationToken ct = default) =>
        Event(sessionId, "start", 0, ct);

    /// <summary>
    /// Heartbeats and the end event send a sequence checked by GameService.Sequence with a second
    /// argument of 1, whereas the start event sends a literal 0 without that check.
    /// </summary>
    public Task<PlayReceipt> HeartbeatAsync(Guid sessionId, long sequence,
        CancellationToken ct = default) =>
        Event(sessionId, "heartbeat", GameService.Sequence(sequence, 1), ct);

    public Task<PlayReceipt> EndAsync(Guid sessionId, long sequence,
        CancellationToken ct = default) =>
        Event(sessionId, "end", GameService.Sequence(sequence, 1), ct);

    /// <summary>
    /// Shared GET helper for the player endpoints: it sends no body, puts the access token in the
    /// Authorization header, and types the response as T.
    /// </summary>
    private Task<T> Read<T>(string suffix, CancellationToken ct) where T : class =>
        _service.Api<T>(HttpMethod.Get, Path + suffix, "Authorization", _token, null, ct);

    private Task<PlayReceipt> Event(Guid session, string kind, long sequence,
        CancellationToken ct)
    {
        // An empty GUID is rejected locally before any request is made, and a valid one is written
        // in the hyphenated 36-character D format as a path segment.
        if (session == Guid.Empty) throw GameSdkException.Invalid("A play session ID is required.");
        return _service.Api<PlayReceipt>(HttpMethod.Post,
            $"{Path}/playtime/{session:D}/events", "Authorization", _token,
            new { kind, sequence }, ct);
    }
}

public sealed class PublisherClient
{
    private readonly GameService _service;
    private readonly int _game;
    private readonly string _key;

    public PublisherClient(GameService service, int gameId, string publisherKey)
    {
        _service = service;
        _game = GameService.Id(gameId);
        _key = GameService.Value(publisherKey, 65536);
    }

    /// <summary>
    /// GameService.Value runs first and the subject itself, not its return value, goes into the
    /// path. Uri.EscapeDataString turns a slash into %2F but leaves dots alone, so "." and ".." are
    /// refused because they would still read as dot segments of the path.
    /// </summary>
    private string PlayerPath(string subject)
    {
        GameService.Value(subject, 128);
        if (subject is "." or "..") throw GameSdkException.Invalid("Invalid game subject.");
        return "/api/store/game-access/v1/" + _game + "/players/" + Uri.EscapeDataString(subject);
    }

    public Task<GamePlayer> GetPlayerAsync(string subject, CancellationToken ct = default) =>
        _service.Api<GamePlayer>(HttpMethod.Get, PlayerPath(subject), "X-Api-Key", _key, null, ct);

    public Task<GameFriendsPage> GetFriendsAsync(string subject, string? cursor = null,
        CancellationToken ct = default) =>
        _service.Api<GameFriendsPage>(HttpMethod.Get, PlayerPath(subject) + "/friends" +
            GameFriendsPage.Query(cursor), "X-Api-Key", _key, null, ct);

    /// <summary>
    /// The award can name another game through targetGame, and when that is null the client's own
    /// game is used; either value passes through GameService.Id.
    /// </summary>
    public Task<AchievementAward> UnlockAsync(string subject, string code,
        int? targetGame = null, CancellationToken ct = default) =>
        _service.Api<AchievementAward>(HttpMethod.Post, "/api/store/achievements/v1/unlocks",
            "X-Api-Key", _key, new {
                gameId = GameService.Id(targetGame ?? _game),
                subject = GameService.Value(subject, 128),
                code = GameService.Value(code, 128) }, ct);

    /// <summary>
    /// Redeems a player-presented ticket against this game with the publisher
    /// key. The result must belong to this game.
    /// </summary>
    public async Task<TicketRedemption> RedeemAsync(string ticket, CancellationToken ct = default)
    {
        var result = await _service.Api<TicketRedemption>(HttpMethod.Post,
            "/api/store/tickets/v1/redeem", "X-Api-Key", _key,
            new { ticket = GameService.Value(ticket, 2048) }, ct);
        // A redemption that names any other game is a protocol error, so a ticket for a different
        // game never reaches the caller as a result.
        if (result.GameId != _game) throw GameSdkException.Protocol();
        return result;
    }

    public async Task<ScoreReceipt> SubmitScoreAsync(string subject, string category, long score,
        Guid requestId, CancellationToken ct = default)
    {
        // Unlike UnlockAsync, the body uses the stored _game directly, which the constructor has
        // already passed through GameService.Id.
        var receipt = await _service.Api<ScoreReceipt>(HttpMethod.Post, "/api/store/rankings/v1/scores",
            "X-Api-Key", _key, new { gameId = _game,
                category = Wire.Code(category),
                subject = GameService.Value(subject, 128),
                score = Wire.Score(score), requestId = Wire.Id(requestId) }, ct);
        if (receipt.GameId != _game) throw GameSdkException.Protocol();
        return receipt;
    }

    /// <summary>
    /// Reports a player's conduct found by this publisher's own systems.
    /// </summary>
    public Task<ConductReportReceipt> ReportPlayerAsync(Guid requestId, string subject,
        ReportReason reason, string? explanation = null, string? reporterSubject = null,
        string? evidence = null, CancellationToken ct = default) =>
        _service.Api<ConductReportReceipt>(HttpMethod.Post,
            $"/api/moderation/game-reports/v1/{_game}/server", "X-Api-Key", _key, new {
                requestId = Wire.Id(requestId),
                subject = GameService.Value(subject, 128),
                reason = Wire.Reason(reason, explanation),
                explanation = Wire.Note(explanation, 1000),
                reporterSubject = reporterSubject == null ? null :
                    GameService.Value(reporterSubject, 128),
                evidence = Wire.Note(evidence, 2000) }, ct);

    /// <summary>
    /// The report ID goes through Wire.ReportId before it is put into the path.
    /// </summary>
    public Task<ConductReportReceipt> GetReportStatusAsync(string reportId,
        CancellationToken ct = default) =>
        _service.Api<ConductReportReceipt>(HttpMethod.Get,
            $"/api/moderation/game-reports/v1/{_game}/server/{Wire.ReportId(reportId)}",
            "X-Api-Key", _key, null, ct);

    /// <summary>
    /// Bans a player from this game.
    /// </summary>
    public async Task<BanReceipt> BanPlayerAsync(Guid commandId, string subject,
        string reasonCode, string? explanation = null, string? reportId = null,
        CancellationToken ct = default)
    {
        // A null reportId stays null in the body and only a supplied one goes through
        // Wire.ReportId; the explanation limit here is 500, compared with 1000 for conduct
        // reports.
        var receipt = await _service.Api<BanReceipt>(HttpMethod.Post,
            $"/api/store/game-bans/v1/{_game}", "X-Api-Key", _key, new {
                commandId = Wire.Id(commandId),
                subject = GameService.Value(subject, 128),
                reason = Wire.Code(reasonCode), explanation = Wire.Note(explanation, 500),
                reportId = reportId == null ? null : Wire.ReportId(reportId) }, ct);
        if (receipt.GameId != _game) throw GameSdkException.Protocol();
        return receipt;
    }

    /// <summary>
    /// The game's read on one player's ban.
    /// </summary>
    public async Task<PlayerBan> GetPlayerBanAsync(string subject,
        CancellationToken ct = default)
    {
        var ban = await _service.Api<PlayerBan>(HttpMethod.Get, PlayerPath(subject) + "/ban",
            "X-Api-Key", _key, null, ct);
        // The envelope and, when present, the nested ban must both name this game; a null Ban
        // skips the second comparison because && binds tighter than ||.
        if (ban.GameId != _game || ban.Ban != null && ban.Ban.GameId != _game)
            throw GameSdkException.Protocol();
        return ban;
    }
}

public sealed class ServerReporter
{
    private readonly GameService _service;
    private readonly string _path;
    private readonly string _key;

    public ServerReporter(GameService service, int gameId, int serverId, string reporterKey)
    {
        _service = service;
        // Both IDs are checked once here and built into the single path this reporter posts to.
        _path = $"/api/store/server-reports/v1/{GameService.Id(gameId)}/{GameService.Id(serverId)}";
        _key = GameService.Value(reporterKey, 65536);
    }

    /// <summary>
    /// A heartbeat.
    /// </summary>
    public Task<ServerReceipt> ReportAsync(long generation, long sequence, bool online, int players,
        int? capacity = null, CancellationToken ct = default)
    {
        // Generation and sequence go through GameService.Sequence with second arguments of 1 and
        // 0; the return values are discarded, so these calls matter only for what they reject.
        GameService.Sequence(generation, 1);
        GameService.Sequence(sequence, 0);
        // Players must be 0 to 1,000,000; a given capacity must be 0 to 1,000,000 and not below
        // players; an offline server must report zero players. A null capacity matches none of the
        // capacity patterns. Online with 50 players and capacity 40 throws, and so does offline
        // with 3 players.
        if (players is < 0 or > 1_000_000 || capacity is > 1_000_000 or < 0 ||
            capacity is { } limit && limit < players || !online && players != 0)
            throw GameSdkException.Invalid("Invalid server occupancy.");
        return _service.Api<ServerReceipt>(HttpMethod.Post, _path, "X-Api-Key", _key,
            new { generation, sequence, online, players, capacity }, ct);
    }
}
