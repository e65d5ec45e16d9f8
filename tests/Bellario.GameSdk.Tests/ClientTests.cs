/*
 * Checks the SDK clients without a live store. Argument checks run against an address where
 * nothing listens. Server replies come from a one-shot loopback HttpListener, so each test sets
 * the status, body and Retry-After itself. Refusal is the shared helper: it serves one scripted
 * reply and returns the GameSdkException the call raised, and the tests then compare its Kind,
 * Status, Code or RetryAfter.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Bellario.GameSdk;

namespace Bellario.GameSdk.Tests;

public class ClientTests
{
    // Nothing listens here, so a call that reached the network would fail as Transport.
    private static readonly GameService Nowhere = new(new Uri("http://127.0.0.1:9/"));

    /// <summary>Answers one request on a free loopback port with the given status and body, and returns the call's failure.</summary>
    private static async Task<GameSdkException> Refusal(int status, string body, Func<PlayerClient, Task>? call = null, string? retryAfter = null)
    {
        // Binding to port 0 lets the operating system pick a free port. LocalEndpoint is read
        // before Stop releases the port so that HttpListener can register a prefix on that same
        // port.
        var free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var origin = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var listener = new HttpListener();
        listener.Prefixes.Add(origin);
        listener.Start();
        // The serving task answers exactly one request, so every call passed to Refusal must send
        // exactly one. It is awaited only after the assertion, which lets the reply be written out
        // before the listener is disposed.
        var serve = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            context.Response.StatusCode = status;
            // The header is added only when a value is given, so tests that pass none see a reply
            // without Retry-After.
            if (retryAfter != null) context.Response.AddHeader("Retry-After", retryAfter);
            await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
            context.Response.Close();
        });
        using var service = new GameService(new Uri(origin));
        // With no call given, MeAsync is used. The client always targets game 1001 with a fixed
        // token, and the listener never looks at either.
        var failure = await Assert.ThrowsAsync<GameSdkException>(() => (call ?? (p => p.MeAsync()))(new PlayerClient(service, 1001, "token")));
        await serve;
        return failure;
    }

    [Fact]
    public async Task InvalidValuesAreRefusedBeforeAnyRequest()
    {
        // Both clients point at Nowhere, so any request that did go out would fail as Transport
        // rather than InvalidRequest.
        var player = new PlayerClient(Nowhere, 1001, "token");
        var publisher = new PublisherClient(Nowhere, 1001, "key");
        // Each call carries exactly one bad value: a code with a capital and a space, a blank
        // cursor, page sizes 0 and 101, an undefined ReportReason 9, reason Other with nothing
        // else given, an empty request id, a score of 1L << 53 (9,007,199,254,740,992), a report
        // id containing "../", and a ban reason "Cheating" with a capital, while StoreTests bans
        // with "cheating".
        Func<Task>[] calls =
        [
            () => player.StandingsAsync("High Score"),
            () => player.StandingsAsync("high-score", cursor: " "),
            () => player.StandingsAsync("high-score", pageSize: 0),
            () => player.StandingsAsync("high-score", pageSize: 101),
            () => player.ReportPlayerAsync(Guid.NewGuid(), "p-bo", (ReportReason)9),
            () => player.ReportPlayerAsync(Guid.NewGuid(), "p-bo", ReportReason.Other),
            () => player.ReportPlayerAsync(Guid.Empty, "p-bo", ReportReason.Spam),
            () => publisher.SubmitScoreAsync("p-ada", "high-score", 1L << 53, Guid.NewGuid()),
            () => publisher.GetReportStatusAsync("../reports"),
            () => publisher.BanPlayerAsync(Guid.NewGuid(), "p-bo", "Cheating")
        ];
        // InvalidRequest rather than Transport shows that the SDK refused the value before it
        // opened any connection.
        foreach (var call in calls) Assert.Equal(ErrorKind.InvalidRequest, (await Assert.ThrowsAsync<GameSdkException>(call)).Kind);
        // Valid values, cursor and page size together, do go out.
        Assert.Equal(ErrorKind.Transport, (await Assert.ThrowsAsync<GameSdkException>(() => player.StandingsAsync("high-score", "2", 50))).Kind);
    }

    /// <summary>
    /// 400 and 422 both map to InvalidRequest, and the 302 redirect is not treated as an answer, so
    /// it maps to Protocol.
    /// </summary>
    [Theory]
    [InlineData(400, ErrorKind.InvalidRequest)]
    [InlineData(422, ErrorKind.InvalidRequest)]
    [InlineData(401, ErrorKind.Unauthenticated)]
    [InlineData(403, ErrorKind.Forbidden)]
    [InlineData(404, ErrorKind.NotFound)]
    [InlineData(409, ErrorKind.Conflict)]
    [InlineData(429, ErrorKind.RateLimited)]
    [InlineData(503, ErrorKind.Server)]
    [InlineData(302, ErrorKind.Protocol)]
    public async Task StatusMapsToItsKind(int status, ErrorKind kind)
    {
        // The same error body is sent for every status, so Code is parsed whatever the status, and
        // the status itself is carried back unchanged.
        var failure = await Refusal(status, """{"succeeded":false,"errors":["player_not_found"]}""");
        Assert.Equal((kind, status, "player_not_found"), (failure.Kind, failure.Status, failure.Code));
    }

    [Fact]
    public async Task ErrorCodeIsTakenOnlyInItsPlainForm()
    {
        // A code with spaces or capitals, or a body that is not JSON, still raises the failure but
        // leaves Code null.
        Assert.Null((await Refusal(404, """{"errors":["Player Not Found"]}""")).Code);
        Assert.Null((await Refusal(404, "not json")).Code);
    }

    [Fact]
    public async Task RetryAfterIsReadAsDelayOrDate()
    {
        // Retry-After given as a number is read as seconds, so "7" becomes 7 seconds.
        Assert.Equal(TimeSpan.FromSeconds(7), (await Refusal(429, "{}", retryAfter: "7")).RetryAfter);
        // An HTTP-date two minutes ahead becomes a delay. The R format drops sub-seconds and the
        // request takes time, so the test accepts anything from 100 seconds up to 2 minutes.
        var wait = (await Refusal(503, "{}", retryAfter: DateTimeOffset.UtcNow.AddMinutes(2).ToString("R"))).RetryAfter;
        Assert.InRange(wait!.Value, TimeSpan.FromSeconds(100), TimeSpan.FromMinutes(2));
        // A date one hour in the past gives zero, not a negative delay.
        Assert.Equal(TimeSpan.Zero, (await Refusal(503, "{}", retryAfter: DateTimeOffset.UtcNow.AddHours(-1).ToString("R"))).RetryAfter);
    }

    [Fact]
    public async Task OnlySucceededTrueWithDataIsAnAnswer()
    {
        // A 200 counts as an answer only when succeeded is true and data is present; succeeded
        // false or missing fails as Protocol.
        Assert.Equal(ErrorKind.Protocol, (await Refusal(200, """{"succeeded":false,"data":{}}""")).Kind);
        Assert.Equal(ErrorKind.Protocol, (await Refusal(200, """{"data":{}}""")).Kind);
    }

    [Fact]
    public async Task StandingsMustBeThisGamesAndRankedViewersNeedARank()
    {
        // GAME and VIEWER are placeholders that each test replaces, producing otherwise identical
        // standings pages.
        const string page = """{"succeeded":true,"data":{"gameId":GAME,"category":{"code":"high-score","title":"High score","order":"desc","unit":"points"},"entries":[],"nextCursor":"","viewer":VIEWER}}""";
        Task Standings(PlayerClient p) => p.StandingsAsync("high-score");
        // A page for game 2002 is refused because the client asked for game 1001.
        Assert.Equal(ErrorKind.Protocol, (await Refusal(200, page.Replace("GAME", "2002").Replace("VIEWER", """{"state":"unranked"}"""), Standings)).Kind);
        // The viewer claims "ranked" but carries no rank, which is a Protocol failure.
        Assert.Equal(ErrorKind.Protocol, (await Refusal(200, page.Replace("GAME", "1001").Replace("VIEWER", """{"state":"ranked","score":5}"""), Standings)).Kind);
    }
}
