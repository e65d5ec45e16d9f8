// Stand-in for the Bellario store service, which can't be had here: sign-in, the player runtime,
// publisher, server and game-program routes, with all state in memory, seeded from seed.json.
// It answers unpaid: only an in-process Grant call gives a player a game, a membership or beta access.
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bellario.GameSdk;
using ReferenceGame;

namespace PlatformStub;

public sealed record SeedPlayer(string Subject, string DisplayName, string Handle, string[] Friends);
public sealed record SeedGame(int GameId, string Title, int Build, int? ParentGameId, string? Kind, string? PublisherKey, string? PublisherKeyId,
    Dictionary<int, string>? ServerKeys, string? ClientId, string? Callback, string[]? Achievements, RankingCategory[]? Rankings);
public sealed record Seed(SeedPlayer[] Players, SeedGame[] Games);

/// <summary>A refusal, answered as the envelope's one error code with its status.</summary>
public sealed class StoreError(int status, string code) : Exception(code)
{
    public int Status { get; } = status;
}

public sealed class Store(Seed seed)
{
    private const int FriendsPage = 2;
    private record Credential(string Subject, int GameId, DateTimeOffset Expires, string? Redirect = null, string? Challenge = null, bool Offline = false, bool Refresh = false);
    private record Ticket(string Subject, int GameId, int BuildId, string Purpose);
    private record BodyEvent(string Kind, long Sequence);
    private record BodyReport(Guid RequestId, string Subject, string Reason, string? Explanation);
    private record BodyBan(Guid CommandId, string Subject, string Reason, string? ReportId);
    private record BodyUnlock(int GameId, string Subject, string Code);
    private record BodyRedeem(string Ticket);
    private record BodyScore(int GameId, string Category, string Subject, long Score);
    private record BodyHeartbeat(long Generation, long Sequence, bool Online, int Players, int? Capacity);
    private sealed class Play(string subject, bool preview)
    {
        public string Subject = subject; public bool Preview = preview, Active = true; public long Sequence; public DateTimeOffset At;
    }
    private sealed class Report(string id, Guid requestId, int gameId, bool server)
    {
        public string Id = id, State = "open", Outcome = "pending"; public Guid RequestId = requestId; public int GameId = gameId; public bool Server = server;
        public ConductReportReceipt Receipt => new(Id, State, Outcome);
    }

    private readonly SemaphoreSlim _gate = new(1);
    private readonly HashSet<(string, int)> _owned = [];
    private readonly Dictionary<string, (string Offer, DateTimeOffset Until)> _memberships = [];
    private readonly Dictionary<(string, int), (int Program, DateTimeOffset Until)> _betas = [];
    private readonly Dictionary<string, Credential> _codes = [], _tokens = [];
    private readonly Dictionary<string, Ticket> _tickets = [];
    private readonly Dictionary<string, (string Subject, int GameId)> _programTickets = [];
    private readonly Dictionary<Guid, Play> _plays = [];
    private readonly Dictionary<(string, int), long> _seconds = [];
    private readonly Dictionary<string, Report> _reports = [];
    private readonly Dictionary<(int, string), GameBan> _bans = [];
    private readonly Dictionary<(int, string, string), DateTimeOffset> _unlocks = [];
    private readonly Dictionary<(int Game, string Category, string Subject), long> _best = [];
    private readonly Dictionary<(int, int), (long, long)> _servers = [];

    public static Store Load() =>
        new(JsonSerializer.Deserialize<Seed>(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "seed.json")), JsonSerializerOptions.Web)!);

    public TimeProvider Clock { get; set; } = TimeProvider.System;
    private DateTimeOffset Now => Clock.GetUtcNow();
    /// <summary>Sign-in and launches have no page to pick a player, so the seed's first player is the one signed in.</summary>
    public SeedPlayer SignedIn => seed.Players[0];
    public SeedGame Game(int gameId) => seed.Games.FirstOrDefault(g => g.GameId == gameId) ?? throw new StoreError(404, "game_not_found");

    public void GrantOwnership(string subject, int gameId) => Locked(() => _owned.Add((subject, gameId)));
    public void GrantMembership(string subject, string offerId, DateTimeOffset validUntil) => Locked(() => _memberships[subject] = (offerId, validUntil));
    public void GrantBeta(string subject, int gameId, int programId, DateTimeOffset expiresAt) => Locked(() => _betas[(subject, gameId)] = (programId, expiresAt));
    public bool Owns(string subject, int gameId) => Locked(() => _owned.Contains((subject, gameId)));
    public BetaDecision Beta(string subject, int gameId) => Locked(() => BetaOf(subject, gameId));
    public string IssueTicket(string subject, int gameId, int buildId, string purpose) => Locked(() => Add(_tickets, new Ticket(subject, gameId, buildId, purpose)));
    public string IssueProgramTicket(string subject, int gameId) => Locked(() => Add(_programTickets, (subject, gameId)));

    public WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        // One request at a time, so every answer follows from the calls before it.
        app.Use(async (c, next) =>
        {
            await _gate.WaitAsync();
            try { await next(); }
            catch (StoreError e)
            {
                c.Response.StatusCode = e.Status;
                await c.Response.WriteAsJsonAsync(new { succeeded = false, errors = new[] { e.Message } });
            }
            finally { _gate.Release(); }
        });
        MapSignIn(app);
        MapPlayer(app);
        MapPublisher(app);
        return app;
    }

    private void MapSignIn(WebApplication app)
    {
        app.MapGet("/connect/authorize", (HttpRequest r) =>
        {
            var q = r.Query;
            var game = Client(q["client_id"]);
            if (q["redirect_uri"] != game.Callback) throw new StoreError(400, "invalid_redirect");
            var scopes = q["scope"].ToString().Split(' ');
            var state = Uri.EscapeDataString(q["state"].ToString());
            // Past the client and callback checks, a refusal goes back to the game as an error callback.
            if (q["response_type"] != "code" || !scopes.Contains("openid") || !scopes.Contains("game.player") ||
                scopes.Except(["openid", "game.player", "offline_access"]).Any() || state.Length == 0 ||
                q["code_challenge_method"] != "S256" || q["code_challenge"].ToString().Length != 43)
                return Results.Redirect($"{game.Callback}?error=invalid_request&state={state}");
            var code = Add(_codes, new Credential(SignedIn.Subject, game.GameId, Now.AddMinutes(5), game.Callback, q["code_challenge"], scopes.Contains("offline_access")));
            return Results.Redirect($"{game.Callback}?code={code}&state={state}");
        });
        app.MapPost("/connect/token", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var game = Client(f["client_id"]);
            Credential? grant;
            string? refresh = f["refresh_token"];
            if (f["grant_type"] == "authorization_code")
            {
                // A code is spent by its first exchange, whether or not the exchange succeeds.
                if (!_codes.Remove(f["code"].ToString(), out grant) || grant.GameId != game.GameId || grant.Expires <= Now ||
                    f["redirect_uri"] != grant.Redirect || Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(f["code_verifier"].ToString()))) != grant.Challenge)
                    throw new StoreError(400, "invalid_grant");
                refresh = grant.Offline ? Add(_tokens, grant with { Refresh = true, Expires = DateTimeOffset.MaxValue }) : null;
            }
            else if (f["grant_type"] == "refresh_token")
            {
                if (!_tokens.TryGetValue(refresh ?? "", out grant) || !grant.Refresh || grant.GameId != game.GameId) throw new StoreError(401, "invalid_grant");
            }
            else throw new StoreError(400, "unsupported_grant_type");
            var answer = new Dictionary<string, object>
            {
                ["token_type"] = "Bearer", ["expires_in"] = 3600,
                ["access_token"] = Add(_tokens, grant with { Refresh = false, Expires = Now.AddHours(1) })
            };
            if (refresh != null) answer["refresh_token"] = refresh;
            return Results.Json(answer);
        });
        app.MapPost("/connect/revoke", async (HttpRequest r) =>
        {
            var f = await r.ReadFormAsync();
            var game = Client(f["client_id"]);
            if (_tokens.TryGetValue(f["token"].ToString(), out var token) && token.GameId == game.GameId) _tokens.Remove(f["token"].ToString());
            return Results.Ok();
        });
    }

    private void MapPlayer(WebApplication app)
    {
        const string runtime = "/api/store/game-runtime/v1/{gameId:int}";
        app.MapGet(runtime + "/me", (int gameId, HttpContext c) => Ok(View(gameId, PlayerOf(c, gameId))));
        app.MapGet(runtime + "/me/membership", (int gameId, HttpContext c) => Ok(MembershipOf(PlayerOf(c, gameId))));
        app.MapGet(runtime + "/me/beta", (int gameId, HttpContext c) => Ok(BetaAccessOf(PlayerOf(c, gameId), gameId)));
        app.MapGet(runtime + "/me/friends", (int gameId, string? cursor, HttpContext c) => Ok(Friends(PlayerOf(c, gameId), cursor)));
        app.MapGet(runtime + "/rankings", (int gameId, HttpContext c) =>
        {
            PlayerOf(c, gameId);
            return Ok(Game(gameId).Rankings ?? []);
        });
        app.MapGet(runtime + "/rankings/{code}/standings", (int gameId, string code, string? cursor, int? pageSize, HttpContext c) =>
        {
            var subject = PlayerOf(c, gameId);
            var category = Category(Game(gameId), code);
            var board = _best.Where(b => b.Key.Game == gameId && b.Key.Category == code).Select(b => (b.Key.Subject, Score: b.Value))
                .OrderBy(b => category.Order == "asc" ? b.Score : -b.Score).ThenBy(b => b.Subject, StringComparer.Ordinal).ToList();
            int from = Offset(cursor, board.Count), size = pageSize is > 0 and <= 100 ? pageSize.Value : 10, mine = board.FindIndex(b => b.Subject == subject);
            var entries = board.Skip(from).Take(size).Select((b, i) =>
                new RankingEntry(from + i + 1, Player(b.Subject).DisplayName, Player(b.Subject).Handle, b.Score, b.Subject == subject)).ToArray();
            return Ok(new RankingStandings(gameId, category, entries, from + size < board.Count ? (from + size).ToString() : null,
                mine < 0 ? new RankingViewer("unranked", null, null) : new RankingViewer("ranked", mine + 1, board[mine].Score)));
        });
        app.MapPost("/api/moderation/game-reports/v1/{gameId:int}", (int gameId, BodyReport b, HttpContext c) =>
            Ok(FileReport(gameId, false, b, PlayerOf(c, gameId))));
        app.MapPost(runtime + "/playtime/{sessionId:guid}/events", (int gameId, Guid sessionId, BodyEvent e, HttpContext c) =>
        {
            var subject = PlayerOf(c, gameId);
            if (e.Kind is not ("start" or "heartbeat" or "end")) throw new StoreError(400, "invalid_kind");
            _plays.TryGetValue(sessionId, out var play);
            if (e.Kind == "start")
            {
                if (play != null || e.Sequence != 0) throw new StoreError(409, "sequence_conflict");
                _plays[sessionId] = play = new Play(subject, !_owned.Contains((subject, gameId)) && BetaOf(subject, gameId).State == "active") { At = Now };
            }
            else
            {
                if (play == null || play.Subject != subject) throw new StoreError(404, "session_not_found");
                // Events only move forward: a repeat, a stale one or one after the end is refused.
                if (!play.Active || e.Sequence <= play.Sequence) throw new StoreError(409, "sequence_conflict");
                _seconds[(subject, gameId)] = _seconds.GetValueOrDefault((subject, gameId)) + (long)(Now - play.At).TotalSeconds;
                (play.Sequence, play.At, play.Active) = (e.Sequence, Now, e.Kind == "heartbeat");
            }
            return Ok(new PlayReceipt(sessionId, gameId, _seconds.GetValueOrDefault((subject, gameId)), play.Active, play.Preview));
        });
        app.MapPost("/api/store/game-programs/v1/{gameId:int}/sessions", (int gameId, HttpContext c) =>
        {
            if (!_programTickets.TryGetValue(Bearer(c), out var ticket)) throw new StoreError(401, "unauthenticated");
            if (ticket.GameId != gameId) throw new StoreError(403, "forbidden");
            return Ok(new { sessionId = Guid.NewGuid(), beta = BetaOf(ticket.Subject, gameId) });
        });
    }

    private void MapPublisher(WebApplication app)
    {
        const string players = "/api/store/game-access/v1/{gameId:int}/players/{subject}";
        app.MapGet(players, (int gameId, string subject, HttpContext c) => Ok(View(PublisherOf(c, gameId).GameId, Player(subject).Subject)));
        app.MapGet(players + "/friends", (int gameId, string subject, string? cursor, HttpContext c) =>
        {
            PublisherOf(c, gameId);
            return Ok(Friends(Player(subject).Subject, cursor));
        });
        app.MapGet(players + "/ban", (int gameId, string subject, HttpContext c) =>
        {
            PublisherOf(c, gameId);
            var ban = _bans.GetValueOrDefault((gameId, Player(subject).Subject));
            return Ok(new PlayerBan(gameId, subject, ban is { State: "active" }, ban));
        });
        app.MapPost("/api/store/game-bans/v1/{gameId:int}", (int gameId, BodyBan b, HttpContext c) =>
        {
            PublisherOf(c, gameId);
            Player(b.Subject);
            var report = b.ReportId == null ? null
                : _reports.GetValueOrDefault(b.ReportId) is { } r && r.GameId == gameId ? r : throw new StoreError(404, "report_not_found");
            var outcome = _bans.TryGetValue((gameId, b.Subject), out var ban) ? "unchanged" : "created";
            ban ??= _bans[(gameId, b.Subject)] = new GameBan(Guid.NewGuid().ToString("N"), gameId, b.Reason, "active", Now, null, 1);
            if (report != null) (report.State, report.Outcome) = ("closed", "actioned");
            return Ok(new BanReceipt(ban.BanId, gameId, ban.ReasonCode, ban.State, ban.IssuedAtUtc, ban.RemovedAtUtc, ban.Revision, b.Subject, outcome));
        });
        app.MapPost("/api/moderation/game-reports/v1/{gameId:int}/server", (int gameId, BodyReport b, HttpContext c) =>
            Ok(FileReport(PublisherOf(c, gameId).GameId, true, b, null)));
        app.MapGet("/api/moderation/game-reports/v1/{gameId:int}/server/{reportId}", (int gameId, string reportId, HttpContext c) =>
        {
            PublisherOf(c, gameId);
            return Ok(_reports.GetValueOrDefault(reportId) is { Server: true } r && r.GameId == gameId ? r.Receipt : throw new StoreError(404, "report_not_found"));
        });
        app.MapPost("/api/store/achievements/v1/unlocks", (BodyUnlock u, HttpContext c) =>
        {
            if (PublisherOf(c, u.GameId).Achievements?.Contains(u.Code) != true) throw new StoreError(404, "achievement_not_found");
            var key = (u.GameId, Player(u.Subject).Subject, u.Code);
            // A repeat unlock keeps the first unlock's time.
            return Ok(new AchievementAward(u.GameId, u.Code, _unlocks.TryGetValue(key, out var at) ? at : _unlocks[key] = Now));
        });
        app.MapPost("/api/store/tickets/v1/redeem", (BodyRedeem b, HttpContext c) =>
        {
            var game = PublisherOf(c, null);
            var ticket = _tickets.GetValueOrDefault(b.Ticket) ?? throw new StoreError(404, "ticket_not_found");
            if (ticket.GameId != game.GameId) throw new StoreError(403, "forbidden");
            var player = View(ticket.GameId, ticket.Subject);
            return Ok(new TicketRedemption(ticket.Subject, ticket.GameId, ticket.BuildId, ticket.Purpose, ticket.Purpose == "preview",
                player.ContentGameIds, player.ExpansionGameIds, player.Membership, player.BetaAccess));
        });
        app.MapPost("/api/store/rankings/v1/scores", (BodyScore s, HttpContext c) =>
        {
            var category = Category(PublisherOf(c, s.GameId), s.Category);
            var key = (s.GameId, s.Category, Player(s.Subject).Subject);
            // The best score is kept by the category's order: lowest first for "asc", highest for "desc".
            var improved = !_best.TryGetValue(key, out var best) || (category.Order == "asc" ? s.Score < best : s.Score > best);
            if (improved) _best[key] = best = s.Score;
            return Ok(new ScoreReceipt(s.GameId, s.Category, s.Score, best, improved, Now));
        });
        app.MapPost("/api/store/server-reports/v1/{gameId:int}/{serverId:int}", (int gameId, int serverId, BodyHeartbeat h, HttpContext c) =>
        {
            var expected = Game(gameId).ServerKeys?.GetValueOrDefault(serverId);
            if (expected == null || c.Request.Headers["X-Api-Key"] != expected) throw new StoreError(401, "unauthenticated");
            // Generation, then sequence within it, only move forward.
            if (_servers.TryGetValue((gameId, serverId), out var last) && (h.Generation, h.Sequence).CompareTo(last) <= 0)
                throw new StoreError(409, "stale_report");
            _servers[(gameId, serverId)] = (h.Generation, h.Sequence);
            return Ok(new ServerReceipt(gameId, serverId, h.Generation, h.Sequence, Now));
        });
    }

    private static IResult Ok(object data) => Results.Json(new { succeeded = true, data });
    private static string Bearer(HttpContext c) => c.Request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) ? h[7..] : "";

    private T Locked<T>(Func<T> action)
    {
        _gate.Wait();
        try { return action(); }
        finally { _gate.Release(); }
    }

    /// <summary>Stores a value under a fresh 43-character base64url secret, the form Receiver accepts for tickets.</summary>
    private static string Add<T>(Dictionary<string, T> table, T value)
    {
        var secret = Launcher.Secret(32);
        table[secret] = value;
        return secret;
    }

    private SeedGame Client(string? clientId) => seed.Games.FirstOrDefault(g => g.ClientId != null && g.ClientId == clientId) ?? throw new StoreError(401, "invalid_client");
    private SeedPlayer Player(string subject) => seed.Players.FirstOrDefault(p => p.Subject == subject) ?? throw new StoreError(404, "player_not_found");
    private static RankingCategory Category(SeedGame game, string code) => game.Rankings?.FirstOrDefault(r => r.Code == code) ?? throw new StoreError(404, "category_not_found");

    private string PlayerOf(HttpContext c, int gameId)
    {
        if (!_tokens.TryGetValue(Bearer(c), out var token) || token.Refresh || token.Expires <= Now) throw new StoreError(401, "unauthenticated");
        return token.GameId == gameId ? token.Subject : throw new StoreError(403, "forbidden");
    }

    /// <summary>The game whose publisher key the request carries; with a game ID, it must be that game's.</summary>
    private SeedGame PublisherOf(HttpContext c, int? gameId)
    {
        string key = c.Request.Headers["X-Api-Key"].ToString();
        var game = seed.Games.FirstOrDefault(g => g.PublisherKey != null && g.PublisherKey == key) ?? throw new StoreError(401, "unauthenticated");
        return gameId is null || game.GameId == gameId ? game : throw new StoreError(403, "forbidden");
    }

    private static int Offset(string? cursor, int count) =>
        cursor == null ? 0 : int.TryParse(cursor, out var from) && from > 0 && from < count ? from : throw new StoreError(400, "invalid_cursor");

    private GameFriendsPage Friends(string subject, string? cursor)
    {
        var all = Player(subject).Friends;
        int from = Offset(cursor, all.Length), next = from + FriendsPage;
        return new(subject, all[from..Math.Min(next, all.Length)], next < all.Length ? next.ToString() : null);
    }

    private ConductReportReceipt FileReport(int gameId, bool server, BodyReport b, string? reporter)
    {
        Player(b.Subject);
        if (b.Reason is not ("cheating" or "harassment" or "spam" or "other") || b.Subject == reporter) throw new StoreError(400, "invalid_report");
        // The same request ID gives back the report it filed first.
        if (_reports.Values.FirstOrDefault(r => r.RequestId == b.RequestId) is { } earlier) return earlier.Receipt;
        var report = new Report(Guid.NewGuid().ToString("N"), b.RequestId, gameId, server);
        return (_reports[report.Id] = report).Receipt;
    }

    private GamePlayer View(int gameId, string subject)
    {
        int[] Owned(string kind) => [.. seed.Games.Where(g => g.ParentGameId == gameId && g.Kind == kind && _owned.Contains((subject, g.GameId))).Select(g => g.GameId)];
        return new(gameId, subject, _owned.Contains((subject, gameId)), Owned("content"), Owned("expansion"),
            _memberships.ContainsKey(subject) ? MembershipOf(subject) : null, _seconds.GetValueOrDefault((subject, gameId)),
            _betas.ContainsKey((subject, gameId)) ? BetaAccessOf(subject, gameId) : null)
        { Banned = _bans.GetValueOrDefault((gameId, subject)) is { State: "active" } };
    }

    private Membership MembershipOf(string subject) =>
        _memberships.TryGetValue(subject, out var m) ? new(m.Offer, m.Until > Now, Now, m.Until) : new(null, false, Now, null);

    private BetaDecision BetaOf(string subject, int gameId) => _betas.TryGetValue((subject, gameId), out var b)
        ? new(b.Until > Now ? "active" : "expired", b.Program, b.Until) : new("none", null, null);

    private BetaAccess BetaAccessOf(string subject, int gameId)
    {
        var decision = BetaOf(subject, gameId);
        return new(gameId, decision.ProgramId, decision.State, decision.ExpiresAt);
    }
}
