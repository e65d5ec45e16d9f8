/*
 * Carries a failure's category together with an optional status, retry delay and code; Invalid and
 * Protocol build the two fixed-category cases with preset messages.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using Bellario.Platform;

namespace Bellario.GameSdk;

public sealed class GameSdkException : Exception
{
    /// <summary>
    /// Code is init-only, so only an object initializer on construction can set it.
    /// </summary>
    public GameSdkException(ErrorKind kind, string message, int? status = null, TimeSpan? retryAfter = null) : base(message) { Kind = kind; Status = status; RetryAfter = retryAfter; }
    public ErrorKind Kind { get; }
    public int? Status { get; }
    public TimeSpan? RetryAfter { get; }
    public string? Code { get; init; }
    internal static GameSdkException Invalid(string message) => new(ErrorKind.InvalidRequest, message);
    internal static GameSdkException Protocol() => new(ErrorKind.Protocol, "The service returned an invalid response.");
}
