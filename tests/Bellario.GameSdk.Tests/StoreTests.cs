/*
 * Checks the SDK's OAuth, player, publisher and server-reporter calls against the in-process
 * store, one scenario per test. Seeded players, friends, categories and keys come from Store.Load.
 * Tests add grants through Store, move time through Clock, and read the effect back through the
 * SDK. Failures are compared by ErrorKind through KindOf.
 */
namespace Bellario.GameSdk.Tests;

public class StoreTests : StoreHost
{
    private static async Task<ErrorKind> KindOf(Func<Task> call) => (await Assert.ThrowsAsync<GameSdkException>(call)).Kind;

    [Fact]
    public async Task SignInRefreshAndRevoke()
    {
        var login = NewLogin();
        // offline: true is what makes the store issue a refresh token.
        var attempt = login.Begin(offline: true);
        var tokens = await login.CompleteAsync(attempt, await AuthorizeAsync(attempt));
        Assert.Equal(3600, tokens.ExpiresIn);
        Assert.Equal("p-ada", (await new PlayerClient(Service, 1001, tokens.AccessToken!).MeAsync()).Subject);
        // A refresh gives a new access token. Revoking it makes MeAsync fail as Unauthenticated,
        // and revoking the refresh token makes later refreshes fail the same way.
        var renewed = await login.RefreshAsync(tokens.RefreshToken!);
        await login.RevokeAsync(renewed.AccessToken!);
        Assert.Equal(ErrorKind.Unauthenticated, await KindOf(() => new PlayerClient(Service, 1001, renewed.AccessToken!).MeAsync()));
        await login.RevokeAsync(tokens.RefreshToken!);
        Assert.Equal(ErrorKind.Unauthenticated, await KindOf(() => login.RefreshAsync(tokens.RefreshToken!)));
        // A refresh token comes only with offline access.
        var online = login.Begin();
        Assert.Null((await login.CompleteAsync(online, await AuthorizeAsync(online))).RefreshToken);
    }

    [Fact]
    public async Task CompleteRefusesForeignForgedRepeatedAndErrorCallbacks()
    {
        var login = NewLogin();
        var attempt = login.Begin();
        var callback = await AuthorizeAsync(attempt);
        // A different GameOAuth instance cannot complete this attempt, and a forged state is
        // refused; both fail as InvalidRequest.
        Assert.Equal(ErrorKind.InvalidRequest, await KindOf(() => NewLogin().CompleteAsync(attempt, callback)));
        Assert.Equal(ErrorKind.InvalidRequest, await KindOf(() => login.CompleteAsync(attempt, new Uri(Callback, "?code=x&state=forged"))));
        // The genuine callback completes once, and replaying it is refused.
        await login.CompleteAsync(attempt, callback);
        Assert.Equal(ErrorKind.InvalidRequest, await KindOf(() => login.CompleteAsync(attempt, callback)));
        // An error callback spends the attempt, so its genuine callback no longer completes.
        var refused = login.Begin();
        var genuine = await AuthorizeAsync(refused);
        Assert.Equal(ErrorKind.Unauthenticated, await KindOf(() => login.CompleteAsync(refused, new Uri(Callback, "?error=access_denied&state=" + StateOf(refused)))));
        Assert.Equal(ErrorKind.InvalidRequest, await KindOf(() => login.CompleteAsync(refused, genuine)));
    }

    [Fact]
    public async Task EntitlementAppearsOnlyAfterAGrant()
    {
        // Before any grant, the player is not entitled, has no membership and has beta state
        // "none".
        var player = await SignInAsync();
        var before = await player.MeAsync();
        Assert.False(before.Entitled);
        Assert.Null(before.Membership);
        Assert.Equal("none", (await player.BetaAsync()).State);
        Store.GrantOwnership("p-ada", 1001);
        Store.GrantOwnership("p-ada", 1003);
        var after = await player.MeAsync();
        Assert.True(after.Entitled);
        // After both grants, 1003 is listed as content and not as an expansion, and the player is
        // entitled.
        Assert.Equal([1003], after.ContentGameIds);
        Assert.Empty(after.ExpansionGameIds);
    }

    [Fact]
    public async Task MeCarriesMembershipAndBeta()
    {
        // The grants are made before sign-in and are read through the same MeAsync and
        // MembershipAsync calls.
        Store.GrantMembership("p-ada", "plus-monthly", Clock.Now.AddDays(30));
        Store.GrantBeta("p-ada", 1001, 42, Clock.Now.AddDays(7));
        var player = await SignInAsync();
        var me = await player.MeAsync();
        Assert.True(me.Membership!.Active);
        Assert.Equal(("active", 42), (me.BetaAccess!.State, me.BetaAccess.ProgramId));
        Assert.Equal("plus-monthly", (await player.MembershipAsync()).OfferId);
    }

    [Fact]
    public async Task FriendsArePagedByCursor()
    {
        var player = await SignInAsync();
        // The first page holds two friends; its cursor fetches the last one, and the end of the
        // list is shown by a null NextCursor.
        var first = await player.FriendsAsync();
        Assert.Equal(["p-bo", "p-cy"], first.Friends);
        var last = await player.FriendsAsync(first.NextCursor);
        Assert.Equal(["p-dee"], last.Friends);
        Assert.Null(last.NextCursor);
    }

    [Fact]
    public async Task RankingsAndStandings()
    {
        // Three scores from 50 to 90 are submitted to a category where higher ranks first.
        foreach (var (subject, score) in new[] { ("p-bo", 50L), ("p-ada", 70L), ("p-cy", 90L) })
            await Publisher.SubmitScoreAsync(subject, "high-score", score, Guid.NewGuid());
        var player = await SignInAsync();
        Assert.Equal(["high-score", "time-trial"], (await player.RankingsAsync()).Select(c => c.Code));
        var first = await player.StandingsAsync("high-score", pageSize: 2);
        // With page size 2, the 90 ranks first and the viewer's own 70 ranks second, with IsViewer
        // set. The rank 3 entry moves to the next page.
        Assert.Equal([(1, "cy", false), (2, "ada", true)], first.Entries.Select(e => (e.Rank, e.Handle, e.IsViewer)));
        Assert.Equal(new RankingViewer("ranked", 2, 70), first.Viewer);
        var last = await player.StandingsAsync("high-score", first.NextCursor, 2);
        Assert.Equal([(3, "bo")], last.Entries.Select(e => (e.Rank, e.Handle)));
        Assert.Null(last.NextCursor);
        // In a category where the player has no score, the viewer is unranked with null rank and
        // score.
        Assert.Equal(new RankingViewer("unranked", null, null), (await player.StandingsAsync("time-trial")).Viewer);
    }

    [Fact]
    public async Task SubmittedScoreKeepsTheBestByOrder()
    {
        var first = await Publisher.SubmitScoreAsync("p-ada", "time-trial", 500, Guid.NewGuid());
        var slower = await Publisher.SubmitScoreAsync("p-ada", "time-trial", 600, Guid.NewGuid());
        // In time-trial, lower is better: 500 improves, 600 does not and the best stays 500, and
        // 400 improves again.
        Assert.Equal((true, false, 500L), (first.Improved, slower.Improved, slower.BestScore));
        Assert.True((await Publisher.SubmitScoreAsync("p-ada", "time-trial", 400, Guid.NewGuid())).Improved);
    }

    [Fact]
    public async Task PlayerReportIsFiledOncePerRequest()
    {
        var player = await SignInAsync();
        var request = Guid.NewGuid();
        var receipt = await player.ReportPlayerAsync(request, "p-bo", ReportReason.Cheating);
        Assert.Equal(("open", "pending"), (receipt.State, receipt.Outcome));
        // Reusing the request id returns the same report instead of filing a second one.
        Assert.Equal(receipt.ReportId, (await player.ReportPlayerAsync(request, "p-bo", ReportReason.Cheating)).ReportId);
    }

    [Fact]
    public async Task PlaytimeMovesForwardAndAccumulates()
    {
        var player = await SignInAsync();
        var session = Guid.NewGuid();
        Assert.True((await player.StartAsync(session)).Active);
        // Heartbeat 1 at +30 s gives a total of 30. Resending sequence 1 is a Conflict. Ending
        // with sequence 2 at +15 s more gives 45 and marks the session inactive; after that any
        // heartbeat conflicts, and MeAsync shows 45.
        Clock.Now = Clock.Now.AddSeconds(30);
        Assert.Equal(30, (await player.HeartbeatAsync(session, 1)).TotalSeconds);
        Assert.Equal(ErrorKind.Conflict, await KindOf(() => player.HeartbeatAsync(session, 1)));
        Clock.Now = Clock.Now.AddSeconds(15);
        var end = await player.EndAsync(session, 2);
        Assert.Equal((false, 45L), (end.Active, end.TotalSeconds));
        Assert.Equal(ErrorKind.Conflict, await KindOf(() => player.HeartbeatAsync(session, 3)));
        Assert.Equal(45, (await player.MeAsync()).TotalSeconds);
    }

    [Fact]
    public async Task PublisherReadsPlayerAndFriends()
    {
        Assert.Equal("p-cy", (await Publisher.GetPlayerAsync("p-cy")).Subject);
        Assert.Equal(["p-ada", "p-dee"], (await Publisher.GetFriendsAsync("p-cy")).Friends);
        // The same publisher key used for game 1002 is Forbidden.
        Assert.Equal(ErrorKind.Forbidden, await KindOf(() => new PublisherClient(Service, 1002, "pub-lantern-cove-key").GetPlayerAsync("p-cy")));
    }

    [Fact]
    public async Task RepeatedUnlockKeepsTheFirstTime()
    {
        var first = await Publisher.UnlockAsync("p-bo", "first-light");
        Clock.Now = Clock.Now.AddMinutes(5);
        // Five minutes later the repeated unlock still reports the first time.
        Assert.Equal(first.UnlockedAtUtc, (await Publisher.UnlockAsync("p-bo", "first-light")).UnlockedAtUtc);
    }

    [Fact]
    public async Task RedeemedTicketNamesItsPlayerAndBuild()
    {
        var redemption = await Publisher.RedeemAsync(Store.IssueTicket("p-ada", 1001, 7, "play"));
        Assert.Equal(("p-ada", 7, "play", false), (redemption.Subject, redemption.BuildId, redemption.Purpose, redemption.Preview));
        // A ticket issued for game 1002 cannot be redeemed through a client for game 1001.
        Assert.Equal(ErrorKind.Forbidden, await KindOf(() => Publisher.RedeemAsync(Store.IssueTicket("p-ada", 1002, 1, "play"))));
    }

    [Fact]
    public async Task ServerReportAndItsStatus()
    {
        var receipt = await Publisher.ReportPlayerAsync(Guid.NewGuid(), "p-bo", ReportReason.Spam, evidence: "chat log 12");
        // The status read back equals the receipt that filing returned.
        Assert.Equal(receipt, await Publisher.GetReportStatusAsync(receipt.ReportId));
    }

    [Fact]
    public async Task BanIsReadBackAndClosesItsReport()
    {
        var report = await Publisher.ReportPlayerAsync(Guid.NewGuid(), "p-bo", ReportReason.Cheating);
        // Naming the report in the ban closes it as "actioned", and the ban shows up both in
        // GetPlayerBanAsync and in the player's Banned flag.
        var ban = await Publisher.BanPlayerAsync(Guid.NewGuid(), "p-bo", "cheating", reportId: report.ReportId);
        Assert.Equal(("created", "active"), (ban.Outcome, ban.State));
        var read = await Publisher.GetPlayerBanAsync("p-bo");
        Assert.Equal((true, ban.BanId), (read.Banned, read.Ban!.BanId));
        Assert.True((await Publisher.GetPlayerAsync("p-bo")).Banned);
        var closed = await Publisher.GetReportStatusAsync(report.ReportId);
        Assert.Equal(("closed", "actioned"), (closed.State, closed.Outcome));
        // Another player with no ban reads as not banned.
        Assert.False((await Publisher.GetPlayerBanAsync("p-cy")).Banned);
    }

    [Fact]
    public async Task ServerHeartbeatsMoveForward()
    {
        var reporter = new ServerReporter(Service, 1001, 1, "server-1-reporter-key");
        // The first report gives generation 1 and sequence 0. Repeating the same values is a
        // Conflict, while a call whose first argument is 2 is accepted and comes back as
        // generation 2.
        var first = await reporter.ReportAsync(1, 0, true, 3, 10);
        Assert.Equal((1001, 1, 1L, 0L), (first.GameId, first.ServerId, first.Generation, first.Sequence));
        Assert.Equal(ErrorKind.Conflict, await KindOf(() => reporter.ReportAsync(1, 0, true, 3, 10)));
        Assert.Equal(2, (await reporter.ReportAsync(2, 0, false, 0)).Generation);
    }
}
