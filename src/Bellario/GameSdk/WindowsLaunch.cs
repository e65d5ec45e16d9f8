/*
 * Verifies a signed Windows launch at startup and returns its build, publisher key id, ticket and
 * beta state. ReceiveAsync checks the arguments, receives the launch over a pipe, verifies the
 * manifest and player ticket, optionally starts a program session, and sends an acceptance receipt
 * back over the pipe. Failures other than GameSdkException in the two try blocks become the same
 * Forbidden error.
 */
using System.Security.Cryptography;
using System.Text.Json;
using ReferenceGame;
using Bellario.Platform;

namespace Bellario.GameSdk;

public sealed record PackagedBeta(string State, int? ProgramId, DateTimeOffset? ExpiresAt);

/// <summary>Receives the platform-issued Windows package on game.exe startup.</summary>
public sealed partial class WindowsLaunch
{
    private WindowsLaunch(int build, string key, string ticket, BetaDecision? beta)
    {
        BuildId = build; PublisherKeyId = key; Ticket = ticket;
        // Copies the beta decision into the public PackagedBeta record.
        Beta = beta is null ? null : new(beta.State, beta.ProgramId, beta.ExpiresAt);
    }
    public int BuildId { get; }
    public string PublisherKeyId { get; }
    public string Ticket { get; }
    public PackagedBeta? Beta { get; }
    /// <summary>
    /// Returns only the type name, so formatting an instance never prints the ticket.
    /// </summary>
    public override string ToString() => nameof(WindowsLaunch);

    public static async Task<WindowsLaunch> ReceiveAsync(
        int gameId, bool requireOwnership, string rootJwks, string[] args,
        CancellationToken ct = default, TimeSpan? timeout = null)
    {
        Dictionary<string, string?> launch, auth;
        LaunchPackage package;
        try
        {
            var file = Initializer.ValueOf<string>(args, "--file");
            // The file must name a pipe with the launcher prefix, and --startup must parse as a
            // long.
            if (!file.StartsWith("\\\\.\\pipe\\bellario-launcher-", StringComparison.Ordinal)
                || !long.TryParse(Initializer.ValueOf<string>(args, "--startup"), out _))
            {
                throw InvalidLaunch();
            }
            using var rsa = RSA.Create();
            // A missing --establish-key gives an empty key, the import throws, and the catch turns
            // that into InvalidLaunch.
            rsa.ImportSubjectPublicKeyInfo(
                Convert.FromBase64String(Initializer.ValueOf<string>(args, "--establish-key") ?? string.Empty), out _);
            // With a timeout, the pipe receive also ends when it elapses.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source bounds only the pipe receive; the later session call uses the
            // caller's token.
            if (timeout is { } limit) cts.CancelAfter(limit);
            launch = await GameSecureLaunch.ReceiveWindowsLaunchAsync(
                file,
                Initializer.ValueOf<string>(args, "--startup") ?? string.Empty, rsa.ToXmlString(false), cts.Token);
            var dir = Path.GetDirectoryName(Environment.ProcessPath ?? string.Empty);
            // Rejects a process whose directory is named "current", whether bare or as the final
            // path segment.
            if (string.Equals(dir, "current", StringComparison.OrdinalIgnoreCase) || dir?.EndsWith("\\current", StringComparison.OrdinalIgnoreCase) == true)
            {
                throw InvalidLaunch();
            }
            // An ordinal text match, so a launch value of "042" fails for gameId 42.
            if (!string.Equals(launch["gameId"], gameId.ToString(), StringComparison.Ordinal)) throw InvalidLaunch();
            // A missing dictionary key or bad base64 throws here and becomes InvalidLaunch.
            using var packageDoc = JsonDocument.Parse(GameSdkJson.B64(launch["package"]!));
            using var authDoc = JsonDocument.Parse(GameSdkJson.B64(launch["auth"]!));
            package = Import(packageDoc.RootElement);
            auth = GameSdkJson.Object(authDoc.RootElement);
            // The pipe's ticket replaces any ticket inside the auth payload.
            auth["ticket"] = launch["ticket"];
        }
        catch (Exception ex) when (ex is not GameSdkException) { throw InvalidLaunch(); }

        Launch facts;
        PlayerTicket player;
        BetaDecision? beta = null;
        try
        {
            var manifest = new GameInstallClient(gameId, rootJwks, hasSecureLaunch: true).VerifyManifest(package);
            facts = new Launch(gameId, requireOwnership);
            player = new Receiver(facts, VerifiedManifest.FromClaims(manifest, package.BuildId))
                .VerifyTicket(auth, new Dictionary<string, string>(facts.ServiceOrigins));
            if (player.ProgramTicket is { } ticket)
            {
                // Without an absolute "game-program" origin, the session client gets a null
                // origin; otherwise it gets only the scheme, host and port.
                var session = await new GameSessionClient(gameId, Uri.TryCreate(facts.ServiceOrigins.GetValueOrDefault("game-program"), UriKind.Absolute, out var programOrigin) ? programOrigin.GetLeftPart(UriPartial.Authority) : null).BeginAsync(ticket, ServiceClient.NewKey(), ct);
                beta = session.Beta;
            }
        }
        catch (Exception ex) when (ex is not GameSdkException) { throw InvalidLaunch(); }
        // This runs outside the try, so a mismatch (expected 12, package 13) is rejected directly.
        if (facts.ExpectedBuild is int expected && expected != package.BuildId) throw InvalidLaunch();
        var receipt = new Dictionary<string, object?> { ["protocol"] = "bellario-game-hook/v1", ["state"] = "accepted", ["gameId"] = gameId,
            ["build"] = package.BuildId, ["publisherKeyId"] = Initializer.ValueOf<string>(args, "--publisher-key"),
            ["ticketHash"] = GameSecureLaunch.AcceptedTicketHash(launch["ticket"]!), ["audience"] = player.Audience };
        await GameSecureLaunch.SendWindowsReceiptAsync(
            launch["reference"]!, Initializer.ValueOf<string>(args, "--startup") ?? string.Empty, receipt);
        // A missing --publisher-key argument is returned as an empty string.
        return new WindowsLaunch(package.BuildId, receipt["publisherKeyId"] as string ?? string.Empty, launch["ticket"]!, beta);
    }

    /// <summary>
    /// Every verification failure gets the same message, so callers can't tell which step failed.
    /// </summary>
    private static GameSdkException InvalidLaunch() => new(ErrorKind.Forbidden, "The signed game launch could not be verified.");
}
