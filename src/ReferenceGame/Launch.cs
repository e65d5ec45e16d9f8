using System.Globalization;
using System.Text.Json;

namespace ReferenceGame;

/// <summary>A Windows launch's facts: the caller's game and policy, and what the launcher put in the environment.</summary>
public sealed record Launch(int GameId, bool RequireOwnership)
{
    public int? ExpectedBuild { get; } = Environment.GetEnvironmentVariable("BELLARIO_GAME_BUILD") is { } build
        ? int.Parse(build, CultureInfo.InvariantCulture) : null;
    public IReadOnlyDictionary<string, string> ServiceOrigins { get; } = Environment.GetEnvironmentVariable("BELLARIO_GAME_SERVICES") is { } services
        ? JsonSerializer.Deserialize<Dictionary<string, string>>(services)! : new Dictionary<string, string>();
}
