/*
 * Holds one HttpClient bound to a validated origin and performs every HTTP round trip for the SDK.
 * Static helpers check IDs, strings and sequence numbers before they reach a request. Send
 * enforces a per-request deadline, turns failures into GameSdkException kinds and returns a JSON
 * object document the caller must dispose. Api wraps Send for endpoints that reply with a
 * succeeded/data envelope and deserializes the data.
 */
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bellario.GameSdk;
public sealed class GameService : IDisposable
{
    /// <summary>
    /// Web defaults plus enforced required parameters and nullable annotations make missing or null
    /// fields throw JsonException, which Api reports as a protocol error.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectRequiredConstructorParameters = true, RespectNullableAnnotations = true
    };

    private readonly HttpClient _http;
    private readonly TimeSpan _timeout;
    internal Uri Origin { get; }

    public GameService(Uri origin, TimeSpan? timeout = null)
    {
        // The origin must be a bare root, so an origin ending in a path such as "/api" is
        // rejected.
        if (!ValidWebUri(origin) || origin.AbsolutePath != "/" || origin.Query.Length != 0 || origin.Fragment.Length != 0)
            throw GameSdkException.Invalid("Supply an HTTPS origin or a loopback HTTP development origin.");
        _timeout = timeout ?? TimeSpan.FromSeconds(20);
        // Send hands this to CancelAfter, so it must be positive and at most int.MaxValue
        // milliseconds (about 24.8 days).
        if (_timeout <= TimeSpan.Zero || _timeout.TotalMilliseconds > int.MaxValue)
            throw GameSdkException.Invalid("The request deadline must be positive and finite.");
        Origin = origin;
        SocketsHttpHandler handler = new() { AllowAutoRedirect = false, UseCookies = false };
        // The client's own timeout is infinite because Send enforces the deadline through a linked
        // token; bodies over 1 MiB make SendAsync fail, which Send reports as Transport.
        _http = new(handler)
        {
            BaseAddress = origin, Timeout = Timeout.InfiniteTimeSpan, MaxResponseContentBufferSize = 1048576
        };
    }

    internal static bool ValidWebUri(Uri? uri) => uri is { IsAbsoluteUri: true } && uri.UserInfo.Length == 0 &&
        (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback);
    internal static int Id(int id) => id > 0 ? id : throw GameSdkException.Invalid("A positive ID is required.");
    /// <summary>
    /// Rejects null, blank, over-limit text and any control character, including tab, CR and LF.
    /// </summary>
    internal static string Value(string? text, int limit) => !string.IsNullOrWhiteSpace(text) && text.Length <= limit && !text.Any(char.IsControl)
        ? text : throw GameSdkException.Invalid("A required value is empty, invalid, or too long.");
    /// <summary>
    /// The ceiling is 2^53 - 1 (9007199254740991), the largest integer a double holds exactly.
    /// </summary>
    internal static long Sequence(long value, long minimum = 0) => value >= minimum && value <= (1L << 53) - 1 ? value : throw GameSdkException.Invalid("A sequence or generation is outside the supported range.");

    internal async Task<T> Api<T>(HttpMethod method, string path, string header, string credential, object? body, CancellationToken ct) where T : class
    {
        using HttpRequestMessage request = new(method, path);
        if (header == "Authorization") request.Headers.Authorization = new("Bearer", credential);
        else request.Headers.Add(header, credential);
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        using JsonDocument document = await Send(request, ct);
        // The envelope must have succeeded exactly true and a data property; a null data value
        // also counts as a protocol error.
        if (!document.RootElement.TryGetProperty("succeeded", out var success) || success.ValueKind != JsonValueKind.True ||
            !document.RootElement.TryGetProperty("data", out var data)) throw GameSdkException.Protocol();
        try { return data.Deserialize<T>(Json) ?? throw GameSdkException.Protocol(); }
        catch (JsonException) { throw GameSdkException.Protocol(); }
    }

    internal async Task<JsonDocument> Send(HttpRequestMessage request, CancellationToken ct, bool empty = false)
    {
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either caller cancellation or the deadline, which covers both
        // the send and the body read.
        deadline.CancelAfter(_timeout);
        try
        {
            using HttpResponseMessage response = await _http.SendAsync(request, deadline.Token).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                int status = (int)response.StatusCode;
                // 5xx maps to Server and listed codes to their kinds; anything else, such as a 302
                // left unfollowed, becomes Protocol.
                ErrorKind kind = status >= 500 && status <= 599 ? ErrorKind.Server : status switch
                {
                    400 or 422 => ErrorKind.InvalidRequest, 401 => ErrorKind.Unauthenticated, 403 => ErrorKind.Forbidden,
                    404 => ErrorKind.NotFound, 409 => ErrorKind.Conflict, 429 => ErrorKind.RateLimited, _ => ErrorKind.Protocol
                };
                // A Retry-After date becomes the time left until it; a date already past is
                // clamped to zero below.
                TimeSpan? wait = response.Headers.RetryAfter?.Delta ?? response.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
                string? code = null;
                try
                {
                    using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false));
                    // Only a first errors entry that is a string accepted by Wire.IsErrorCode
                    // becomes Code; an unparseable body is ignored.
                    if (document.RootElement.ValueKind == JsonValueKind.Object && document.RootElement.TryGetProperty("errors", out var errors) &&
                        errors.ValueKind == JsonValueKind.Array && errors.GetArrayLength() > 0 && errors[0].ValueKind == JsonValueKind.String &&
                        Wire.IsErrorCode(errors[0].GetString())) code = errors[0].GetString();
                }
                catch (JsonException) { }
                throw new GameSdkException(kind, $"The service returned HTTP {status}.", status, wait < TimeSpan.Zero ? TimeSpan.Zero : wait) { Code = code };
            }
            // With empty set the body is not read, and an empty object is returned so callers can
            // dispose it uniformly.
            if (empty) return JsonDocument.Parse("{}");
            JsonDocument result = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync(deadline.Token).ConfigureAwait(false));
            if (result.RootElement.ValueKind != JsonValueKind.Object)
            {
                // The parsed document is disposed before throwing because no caller will receive
                // it.
                result.Dispose();
                throw GameSdkException.Protocol();
            }
            return result;
        }
        catch (OperationCanceledException) { throw new GameSdkException(ct.IsCancellationRequested ? ErrorKind.Cancelled : ErrorKind.Timeout, "The request was interrupted."); }
        catch (HttpRequestException) { throw new GameSdkException(ErrorKind.Transport, "The request did not return a response."); }
        catch (JsonException) { throw GameSdkException.Protocol(); }
    }
    public void Dispose() => _http.Dispose();
}

public sealed record Membership(string? OfferId, bool Active, DateTimeOffset AsOf, DateTimeOffset? ValidUntil);
public sealed record GameFriendsPage(string Self, string[] Friends, string? NextCursor)
{
    /// <summary>
    /// A null cursor adds nothing; otherwise the checked cursor is escaped, so "a b" becomes
    /// "?cursor=a%20b".
    /// </summary>
    internal static string Query(string? cursor) => cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(GameService.Value(cursor, 2048));
}
