// The library's example game: it receives what the store's launcher hands a game, prints it, and stops.
using System.Security.Cryptography;
using System.Text.Json;
using Bellario.GameSdk;
using ReferenceGame;

const int GameId = 1001;
string? Flag(string? name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
// The root key set is read from the executable's own folder, where the Launcher writes
// platform-roots.json beside the installed game.
var roots = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "platform-roots.json"));
try
{
    // A "--file" argument selects the Windows pipe launch, which returns early; any other start
    // checks the installed manifest instead.
    if (args.Contains("--file"))
    {
        var launch = await WindowsLaunch.ReceiveAsync(GameId, requireOwnership: true, roots, args);
        Console.WriteLine($"Windows launch accepted: build {launch.BuildId}, publisher key {launch.PublisherKeyId}, beta {launch.Beta?.State ?? "none"}");
        return 0;
    }
    // The parsed document stays alive until the try block ends, because the RootElement handed to
    // PlatformTrust refers to its buffer.
    using var rootSet = JsonDocument.Parse(roots);
    var receiver = new Receiver(GameId, new PlatformTrust(rootSet.RootElement));
    var manifest = receiver.VerifyInstallation();
    if (manifest == null)
    {
        Console.WriteLine("This game was not installed by the store.");
        return 1;
    }
    Console.WriteLine($"Installation verified: game {manifest.GameId}, build {manifest.BuildId}");
    // Ownership is asked for only when the manifest requests protection, and a refusal exits with
    // code 1.
    if (manifest.ProtectAgainstUnauthorizedExecution && !await receiver.ConfirmOwnership(manifest, Flag(Receiver.GateFlag)!, default))
    {
        Console.WriteLine("Ownership was not confirmed.");
        return 1;
    }
    if (manifest.Delivery != null)
    {
        // The environment delivery needs no command-line value; every other delivery gives
        // ReadTicket the value after the manifest's argument name, and a null result prints as 0
        // characters.
        var ticket = manifest.Delivery == "environment" ? Receiver.TakeEnvironmentTicket(manifest)
            : (await receiver.ReadTicket(manifest, Flag(manifest.ArgumentName), default))?.Ticket;
        // The ticket is a credential: only its length is shown.
        Console.WriteLine($"Ticket by {manifest.Delivery}: {ticket?.Length ?? 0} characters, publisher key {manifest.PublisherKeyId}");
    }
    if (manifest.IncludeBetaAccess)
    {
        var beta = await receiver.ReceiveBeta(manifest, Flag("--bellario-gamestore-permit"), Flag("--bellario-gamestore-preview")!, default);
        // Program and expiry are shown only when a program ID is present; "u" formats the expiry
        // as a universal sortable time.
        Console.WriteLine($"Beta: {beta.State}" + (beta.ProgramId is { } program ? $", program {program}, until {beta.ExpiresAt:u}" : ""));
    }
    return 0;
}
catch (Exception e) when (e is CryptographicException or GameSdkException)
{
    // Only cryptographic and SDK failures become a refusal with exit code 1, and an SDK failure
    // also shows its kind; every other exception propagates.
    Console.WriteLine($"Refused{(e is GameSdkException sdk ? $" ({sdk.Kind})" : "")}: {e.Message}");
    return 1;
}
