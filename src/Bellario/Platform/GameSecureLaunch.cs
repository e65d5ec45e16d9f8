/*
 * Receives a Windows launch over a local named pipe: it sends the startup value, parses the JSON
 * reply, and checks the base64 launch bytes against an RSA SHA-256 PKCS#1 signature by the
 * launcher key given as XML. The launch is accepted only when its own startup field equals the
 * value sent. The receipt goes back over a second pipe with that startup value added. Both calls
 * take paths of the form \\.\pipe\name and hand LocalPipe only the name.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bellario.GameSdk;
using ReferenceGame;

namespace Bellario.Platform;

/// <summary>The game's side of the launcher's two pipes: the signed launch in, the receipt out.</summary>
internal static class GameSecureLaunch
{
    private const string PipePrefix = "\\\\.\\pipe\\";
    /// <summary>
    /// 64 MiB, or 67,108,864 bytes, passed to LocalPipe as the size limit for the launch reply.
    /// </summary>
    private const int MaxLaunchBytes = 64 * 1024 * 1024;

    internal static async Task<Dictionary<string, string?>> ReceiveWindowsLaunchAsync(string file, string startup, string launcherKeyXml, CancellationToken ct)
    {
        using var reply = JsonDocument.Parse(await LocalPipe.Exchange(PipeName(file), startup, MaxLaunchBytes, ct));
        var launch = GameSdkJson.B64(reply.RootElement.GetProperty("launch").GetString()!);
        using var rsa = RSA.Create();
        rsa.FromXmlString(launcherKeyXml);
        if (!rsa.VerifyData(launch, GameSdkJson.B64(reply.RootElement.GetProperty("signature").GetString()!), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("The launch is not signed by the launcher.");
        using var document = JsonDocument.Parse(launch);
        var values = GameSdkJson.Object(document.RootElement);
        // The startup value ties the signed launch to this process's command line.
        return values.GetValueOrDefault("startup") == startup ? values : throw new CryptographicException("The launch belongs to another startup.");
    }

    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 ticket, always 64 characters, the same form the Launcher
    /// compares the receipt against.
    /// </summary>
    internal static string AcceptedTicketHash(string ticket) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ticket)));

    internal static async Task SendWindowsReceiptAsync(string reference, string startup, Dictionary<string, object?> receipt) =>
        await LocalPipe.Exchange(PipeName(reference), JsonSerializer.Serialize(new Dictionary<string, object?>(receipt) { ["startup"] = startup }), 256, CancellationToken.None);

    /// <summary>
    /// "\\.\pipe\bellario-receipt-x" gives "bellario-receipt-x"; the prefix is compared ordinally,
    /// and any other path throws FormatException.
    /// </summary>
    private static string PipeName(string path) => path.StartsWith(PipePrefix, StringComparison.Ordinal)
        ? path[PipePrefix.Length..] : throw new FormatException("Not a local pipe path.");
}
