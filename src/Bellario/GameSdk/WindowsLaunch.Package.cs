using System.Text.Json;

namespace Bellario.GameSdk;

/// <summary>The install package the launcher sends: the exact platform.json bytes and their detached signature.</summary>
internal sealed record LaunchPackage(int BuildId, byte[] Manifest, string Signature);

public sealed partial class WindowsLaunch
{
    private static LaunchPackage Import(JsonElement package) => new(package.GetProperty("buildId").GetInt32(),
        GameSdkJson.B64(package.GetProperty("manifest").GetString()!), package.GetProperty("signature").GetString()!);
}
