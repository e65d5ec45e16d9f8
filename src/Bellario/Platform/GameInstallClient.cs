/*
 * Verifies an install package in two steps: the root key set checks the detached signature over
 * the raw manifest bytes, and only then are the bytes parsed so that their gameId and buildId can
 * be matched against this client's game and the package's build. A second class opens a beta
 * program session by posting to the store with the program ticket sent as Authorization.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Bellario.GameSdk;
using ReferenceGame;

namespace Bellario.Platform;

/// <summary>Verifies an install package received over the launcher pipe against the platform's root keys.</summary>
internal sealed class GameInstallClient(int gameId, string rootJwks, bool hasSecureLaunch)
{
    internal JsonElement VerifyManifest(LaunchPackage package)
    {
        using (var roots = JsonDocument.Parse(rootJwks)) new PlatformTrust(roots.RootElement).VerifyManifest(package.Signature, package.Manifest);
        var claims = JsonSerializer.Deserialize<JsonElement>(package.Manifest);
        // A missing or non-integer gameId or buildId throws from GetProperty or GetInt32, not as a
        // CryptographicException.
        return claims.GetProperty("gameId").GetInt32() == gameId && claims.GetProperty("buildId").GetInt32() == package.BuildId
            ? claims : throw new CryptographicException("The package belongs to another game or build.");
    }
}

internal sealed record GameProgramSession(BetaDecision Beta);

/// <summary>Opens a beta program session with the program ticket the launch carried.</summary>
internal sealed class GameSessionClient(int gameId, string? origin)
{
    internal async Task<GameProgramSession> BeginAsync(string programTicket, string key, CancellationToken ct)
    {
        using var service = new GameService(new Uri(origin!));
        return await service.Api<GameProgramSession>(HttpMethod.Post, $"/api/store/game-programs/v1/{GameService.Id(gameId)}/sessions",
            "Authorization", programTicket, new { requestId = key }, ct);
    }
}
