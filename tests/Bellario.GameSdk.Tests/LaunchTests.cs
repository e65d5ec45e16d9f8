/*
 * Runs the example game end to end through PlatformStub's Launcher against the in-process store.
 * It also drives PlatformTrust, Receiver and LocalPipe directly with freshly created PlatformKeys.
 * The end-to-end tests compare the game's exit code and console lines, so the expected strings
 * must match what the game prints. The direct tests sign JWS tokens with PlatformKeys and expect a
 * CryptographicException or a false result whenever a certificate, token type, claim or time
 * window is wrong.
 */
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using PlatformStub;
using ReferenceGame;

namespace Bellario.GameSdk.Tests;

public class LaunchTests : StoreHost
{
    /// <summary>
    /// The example game's path comes from the assembly metadata entry "ExampleGame". Single throws
    /// if that entry is missing or appears twice.
    /// </summary>
    private static readonly string ExampleGame = typeof(LaunchTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "ExampleGame").Value!;
    /// <summary>
    /// Taken once in Unix seconds, so every hand-built claim in the class shares the same iat and
    /// derives exp from it.
    /// </summary>
    private static readonly long Now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    /// <summary>Installs the example game with the launcher stand-in and starts it, after an optional change to the install.</summary>
    private async Task<(int ExitCode, string Output)> LaunchAsync(LaunchOptions options, Action<Installation>? change = null)
    {
        // The change runs after Install and before StartAsync. This lets a test alter the
        // installed files after they were signed and see how the launch reacts.
        var launcher = new Launcher(Store, Origin);
        var install = launcher.Install(ExampleGame, options);
        change?.Invoke(install);
        return await launcher.StartAsync(install);
    }

    /// <summary>
    /// Trust rests only on the root set of these keys, so keys certified under any other
    /// PlatformKeys are rejected.
    /// </summary>
    private static PlatformTrust Trust(PlatformKeys keys) => new(JsonDocument.Parse(keys.RootSet()).RootElement);
    /// <summary>
    /// The certificate is valid from an hour ago to an hour ahead, so it is current for the whole
    /// test.
    /// </summary>
    private static SigningKey Certify(PlatformKeys keys, string use) => keys.Certify(use, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));

    [Theory]
    [InlineData("argument")]
    [InlineData("named-pipe")]
    [InlineData("environment")]
    public async Task InstallIsVerifiedAndTheTicketArrives(string delivery)
    {
        // The same install and ticket flow runs for each delivery; only the way the ticket reaches
        // the game changes.
        var (exitCode, output) = await LaunchAsync(new LaunchOptions(Delivery: delivery));
        Assert.Equal(0, exitCode);
        Assert.Contains("Installation verified: game 1001, build 7", output);
        Assert.Contains($"Ticket by {delivery}: 43 characters, publisher key lantern-cove-2026", output);
    }

    [Theory]
    [InlineData("platform.json", "A platform signature did not verify.")]
    [InlineData("ExampleGame", "This executable is not the one the manifest declares.")]
    public async Task InstallChangedAfterSigningIsRefused(string file, string refusal)
    {
        // Appending one space breaks the signature over platform.json, or makes the executable's
        // hash differ from the one in the manifest. Either way the game exits with 1, and the
        // refusal is its only output.
        var (exitCode, output) = await LaunchAsync(new LaunchOptions(), install => File.AppendAllText(Path.Combine(install.Folder, file), " "));
        Assert.Equal((1, $"Refused: {refusal}"), (exitCode, output.Trim()));
    }

    [Fact]
    public async Task OwnershipIsConfirmedOnlyAfterAGrant()
    {
        // A protected launch before any grant runs but reports that ownership was not confirmed.
        // After GrantOwnership the same launch exits 0 and the ticket arrives.
        Assert.Contains("Ownership was not confirmed.", (await LaunchAsync(new LaunchOptions(Protect: true))).Output);
        Store.GrantOwnership("p-ada", 1001);
        var (exitCode, output) = await LaunchAsync(new LaunchOptions(Protect: true));
        Assert.Equal(0, exitCode);
        Assert.Contains("Ticket by argument: 43 characters", output);
    }

    [Theory]
    [InlineData("play")]
    [InlineData("preview")]
    public async Task BetaDecisionArrives(string launch)
    {
        var until = DateTimeOffset.UtcNow.AddDays(7);
        Store.GrantBeta("p-ada", 1001, 42, until);
        var (exitCode, output) = await LaunchAsync(new LaunchOptions(Beta: launch));
        Assert.Equal(0, exitCode);
        // The expected date goes through Unix seconds to drop the sub-second part, because the
        // grant reaches the game in whole seconds.
        Assert.Contains($"Beta: active, program 42, until {DateTimeOffset.FromUnixTimeSeconds(until.ToUnixTimeSeconds()):u}", output);
    }

    [Fact]
    public async Task WindowsLaunchNeedsOwnershipAndSendsItsReceipt()
    {
        var (exitCode, output) = await LaunchAsync(new LaunchOptions(Windows: true));
        // Without ownership the Windows launch is refused as Forbidden, with exit code 1.
        Assert.Equal((1, "Refused (Forbidden): The signed game launch could not be verified."), (exitCode, output.Trim()));
        Store.GrantOwnership("p-ada", 1001);
        Store.GrantBeta("p-ada", 1001, 42, DateTimeOffset.UtcNow.AddDays(7));
        (exitCode, output) = await LaunchAsync(new LaunchOptions(Windows: true));
        // After ownership and beta are granted, the launch is accepted, the beta is reported as
        // active, and the receipt's ticketHash matches the ticket.
        Assert.Equal(0, exitCode);
        Assert.Contains("Windows launch accepted: build 7, publisher key lantern-cove-2026, beta active", output);
        Assert.Contains("ticketHash matches", output);
    }

    [Fact]
    public void PlatformTrustRefusesWhatTheRootDidNotCertify()
    {
        var keys = new PlatformKeys();
        var trust = Trust(keys);
        // The manifest is signed detached: the JWS carries no payload, and VerifyManifest is given
        // these bytes separately.
        var manifest = "{\"gameId\":1001}"u8.ToArray();
        string Manifest(SigningKey key, string type, bool critical = false)
        {
            var header = PlatformKeys.Header(key, type);
            if (critical) header["crit"] = new[] { "exp" };
            return PlatformKeys.Jws(key.Key, header, manifest, detached: true);
        }
        var package = Certify(keys, "package");
        // A package key and the manifest type pass. Each following call changes one thing: the
        // token type, a key certified for "launch", a key from another root, and a crit header
        // listing exp.
        trust.VerifyManifest(Manifest(package, PlatformTrust.ManifestType), manifest);
        Assert.Throws<CryptographicException>(() => trust.VerifyManifest(Manifest(package, PlatformTrust.OwnershipType), manifest));
        Assert.Throws<CryptographicException>(() => trust.VerifyManifest(Manifest(Certify(keys, "launch"), PlatformTrust.ManifestType), manifest));
        Assert.Throws<CryptographicException>(() => trust.VerifyManifest(Manifest(Certify(new PlatformKeys(), "package"), PlatformTrust.ManifestType), manifest));
        Assert.Throws<CryptographicException>(() => trust.VerifyManifest(Manifest(package, PlatformTrust.ManifestType, critical: true), manifest));
        // This key is valid only from one hour ahead to two hours ahead.
        var later = keys.Certify("launch", DateTimeOffset.UtcNow.AddHours(1), DateTimeOffset.UtcNow.AddHours(2));
        var proof = PlatformKeys.Sign(later, PlatformTrust.OwnershipType, new { v = 1 });
        // Checked at +90 minutes the proof falls inside the key's window and passes; at now it is
        // not yet valid, and at +3 hours it has expired.
        trust.VerifyOwnershipProof(proof, DateTimeOffset.UtcNow.AddMinutes(90));
        Assert.Throws<CryptographicException>(() => trust.VerifyOwnershipProof(proof, DateTimeOffset.UtcNow));
        Assert.Throws<CryptographicException>(() => trust.VerifyOwnershipProof(proof, DateTimeOffset.UtcNow.AddHours(3)));
    }

    [Fact]
    public async Task OwnershipProofMustAnswerThisChallengeWithinFiveMinutes()
    {
        var keys = new PlatformKeys();
        var key = Certify(keys, "launch");
        var receiver = new Receiver(1001, Trust(keys));
        async Task<bool> Confirm(Func<string, object> claims)
        {
            // A fresh pipe name per call keeps separate exchanges from meeting on the same pipe.
            var pipe = "test-gate-" + Guid.NewGuid().ToString("N");
            // The gate signs, as an ownership proof, claims built from whatever challenge the
            // receiver sends over the pipe.
            var gate = Launcher.Serve(pipe, true, challenge => PlatformKeys.Sign(key, PlatformTrust.OwnershipType, claims(challenge!)), default);
            var confirmed = await receiver.ConfirmOwnership(new VerifiedManifest(1001, 7, true, "key", "--ticket", "argument"), pipe, default);
            // The gate is awaited so that its side of the exchange has finished before the next
            // call.
            await gate;
            return confirmed;
        }
        // Echoing the challenge with exp exactly 300 seconds after iat is confirmed. A different
        // challenge, or an exp of 301 seconds, gives false rather than an exception.
        Assert.True(await Confirm(chl => new { v = 1, gid = 1001, bid = 7, chl, pur = "play", iat = Now, exp = Now + 300 }));
        Assert.False(await Confirm(chl => new { v = 1, gid = 1001, bid = 7, chl = "another", pur = "play", iat = Now, exp = Now + 300 }));
        Assert.False(await Confirm(chl => new { v = 1, gid = 1001, bid = 7, chl, pur = "play", iat = Now, exp = Now + 301 }));
    }

    [Fact]
    public void EnvironmentTicketIsTakenOnlyFromAllowedNamesAndAlwaysCleared()
    {
        const string name = "BELLARIO_GAME_TEST_TICKET";
        static VerifiedManifest From(string variable) => new(1001, 7, false, "key", variable, "environment");
        Environment.SetEnvironmentVariable(name, "abc-DEF_123");
        // A value made only of letters, digits, dash and underscore is returned, and the variable
        // is then removed, so a second read gives null.
        Assert.Equal("abc-DEF_123", Receiver.TakeEnvironmentTicket(From(name)));
        Assert.Null(Environment.GetEnvironmentVariable(name));
        Assert.Null(Receiver.TakeEnvironmentTicket(From(name)));
        Environment.SetEnvironmentVariable(name, "not a ticket!");
        // A value with spaces or "!" throws, yet the variable is still cleared.
        Assert.Throws<CryptographicException>(() => Receiver.TakeEnvironmentTicket(From(name)));
        Assert.Null(Environment.GetEnvironmentVariable(name));
        // BELLARIO_GAME_ID, a lowercase suffix and PATH are all refused as sources, while
        // BELLARIO_GAME_TEST_TICKET is accepted.
        foreach (var refused in new[] { "BELLARIO_GAME_ID", "BELLARIO_GAME_lower", "PATH" })
            Assert.Throws<CryptographicException>(() => Receiver.TakeEnvironmentTicket(From(refused)));
    }

    [Fact]
    public async Task ActiveBetaNeedsAProgramAndTurnsExpiredWhenPast()
    {
        var keys = new PlatformKeys();
        var key = Certify(keys, "launch");
        var receiver = new Receiver(1001, Trust(keys));
        // Builds a signed launch token whose beta claim is "active", with the given programId and
        // expiresAt.
        Task<BetaDecision> Receive(int? programId, long expiresAt) => receiver.ReceiveBeta(new VerifiedManifest(1001, 7, false, "key", "--ticket", "argument", true),
            PlatformKeys.Sign(key, "bellario-gamestore-launch+jws", new { v = 1, gid = 1001, bid = 7, pur = "play", iat = Now, exp = Now + 300, nonce = "n", beta = new { state = "active", programId, expiresAt } }),
            null!, default);
        // An active beta without a programId is refused outright.
        await Assert.ThrowsAsync<CryptographicException>(() => Receive(null, Now + 3600));
        // An active beta whose expiresAt passed 60 seconds ago is reported as "expired" instead of
        // being refused.
        Assert.Equal("expired", (await Receive(42, Now - 60)).State);
    }

    [Fact]
    public async Task LocalPipeRefusesAnOversizedReply()
    {
        var pipe = "test-reply-" + Guid.NewGuid().ToString("N");
        // The server replies with 100 characters while the reader allows 64, so Exchange throws
        // FormatException.
        var serve = Launcher.Serve(pipe, false, _ => new string('x', 100), default);
        await Assert.ThrowsAsync<FormatException>(() => LocalPipe.Exchange(pipe, null, 64, default));
        // Whatever the serving task ends with, including a fault after the reader stops early, is
        // swallowed so it cannot fail the test.
        await serve.ContinueWith(_ => { });
    }
}
