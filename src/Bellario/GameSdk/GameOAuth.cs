/*
 * Runs an OAuth authorization-code login with PKCE against the service origin, and refreshes or
 * revokes tokens. Begin returns a LoginAttempt holding the state and verifier plus the authorize
 * URL. CompleteAsync needs that same attempt and the callback URL; it checks the owner, path,
 * state and one-time use, then posts the code and verifier. CompleteAsync and RefreshAsync both
 * post through Exchange, which builds the form with Form and validates the token JSON.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Bellario.GameSdk;
public sealed class GameOAuth(GameService service, string clientId, Uri registeredCallback)
{
    private readonly GameService _service = service;
    private readonly string _client = GameService.Value(clientId, 256);
    /// <summary>
    /// The callback must be absolute HTTPS or loopback HTTP with no user info, query or fragment,
    /// since CompleteAsync compares callbacks only up to the path and sends its OriginalString as
    /// redirect_uri.
    /// </summary>
    private readonly Uri _redirect = GameService.ValidWebUri(registeredCallback) && registeredCallback.Query.Length == 0 && registeredCallback.Fragment.Length == 0 ? registeredCallback : throw GameSdkException.Invalid("Supply the registered HTTPS or loopback callback without a query or fragment.");

    /// <summary>Creates PKCE, a fresh state, and the authorization URL. Persist both verifier and state in the browser attempt.</summary>
    public LoginAttempt Begin(bool offline = false)
    {
        // 48 random bytes give a 64-character unpadded base64url verifier and 32 bytes a
        // 43-character state; the S256 challenge is the base64url SHA-256 of the verifier's ASCII
        // text.
        string verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(48));
        string state = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        string challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        Dictionary<string, string> query = new()
        {
            ["client_id"] = _client, ["redirect_uri"] = _redirect.OriginalString, ["response_type"] = "code",
            ["scope"] = offline ? "openid game.player offline_access" : "openid game.player",
            ["state"] = state, ["code_challenge_method"] = "S256", ["code_challenge"] = challenge
        };
        string fields = string.Join("&", query.Select(p => p.Key + "=" + Uri.EscapeDataString(p.Value)));
        return new(this, state, verifier, new Uri(_service.Origin, "/connect/authorize?" + fields));
    }

    public Task<GameTokens> CompleteAsync(LoginAttempt attempt, Uri callback, CancellationToken ct = default)
    {
        // GetLeftPart(Path) compares scheme, host, port and path but ignores the query that
        // carries the returned parameters; attempts from another instance are rejected.
        if (!ReferenceEquals(attempt.Owner, this) || !GameService.ValidWebUri(callback) || callback.Fragment.Length != 0 ||
            callback.GetLeftPart(UriPartial.Path) != _redirect.GetLeftPart(UriPartial.Path))
            throw GameSdkException.Invalid("The callback does not match this game login.");
        Dictionary<string, string> values = new(StringComparer.Ordinal);
        foreach (string pair in callback.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            // Each pair is split at its first '=' only; a pair without '=' or a repeated key
            // throws instead of choosing a value.
            string[] p = pair.Split('=', 2);
            if (p.Length != 2 || !values.TryAdd(Decode(p[0]), Decode(p[1]))) throw GameSdkException.Invalid("Invalid callback parameters.");
        }
        // State is checked before the attempt is marked used, so a wrong-state callback leaves it
        // usable; FixedTimeEquals returns false when the byte lengths differ.
        if (!values.TryGetValue("state", out string? received) || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(attempt.State), Encoding.UTF8.GetBytes(received)))
            throw GameSdkException.Invalid("The login state does not match.");
        // Exchange returns the old value, so only the first caller past the state check sees 0;
        // later or concurrent calls throw, and an error callback also consumes the attempt.
        if (Interlocked.Exchange(ref attempt.Used, 1) != 0) throw GameSdkException.Invalid("Start a new game login.");
        if (values.ContainsKey("error")) throw new GameSdkException(ErrorKind.Unauthenticated, "The issuer refused the login.");
        if (!values.TryGetValue("code", out string? code)) throw GameSdkException.Invalid("The callback contains no code.");
        return Exchange(new()
        {
            ["grant_type"] = "authorization_code", ["code"] = GameService.Value(code, 8192),
            ["redirect_uri"] = _redirect.OriginalString, ["code_verifier"] = attempt.Verifier
        }, ct);
    }

    public Task<GameTokens> RefreshAsync(string refreshToken, CancellationToken ct = default) =>
        Exchange(new()
        {
            ["grant_type"] = "refresh_token",
            ["refresh_token"] = GameService.Value(refreshToken, 65536)
        }, ct);

    public async Task RevokeAsync(string token, CancellationToken ct = default)
    {
        using HttpRequestMessage request = Form("/connect/revoke", new()
        {
            ["token"] = GameService.Value(token, 65536)
        });
        using JsonDocument _ = await _service.Send(request, ct, empty: true);
    }

    /// <summary>
    /// '+' becomes a space before percent-decoding, so "a+b%2B" yields "a b+".
    /// </summary>
    private static string Decode(string value) => Uri.UnescapeDataString(value.Replace('+', ' '));
    private HttpRequestMessage Form(string path, Dictionary<string, string> fields)
    {
        // This mutates the caller's dictionary, and Add throws if client_id is already there, so
        // callers must not supply it.
        fields.Add("client_id", _client);
        return new(HttpMethod.Post, path) { Content = new FormUrlEncodedContent(fields) };
    }

    private async Task<GameTokens> Exchange(Dictionary<string, string> fields, CancellationToken ct)
    {
        using HttpRequestMessage request = Form("/connect/token", fields);
        using JsonDocument document = await _service.Send(request, ct);
        JsonElement root = document.RootElement;
        if (!root.TryGetProperty("token_type", out var type) || type.ValueKind != JsonValueKind.String ||
            !string.Equals(type.GetString(), "Bearer", StringComparison.OrdinalIgnoreCase) ||
            !root.TryGetProperty("access_token", out var access) || access.ValueKind != JsonValueKind.String ||
            string.IsNullOrWhiteSpace(access.GetString())) throw GameSdkException.Protocol();
        string? refresh = null;
        if (root.TryGetProperty("refresh_token", out var refreshValue))
        {
            if (refreshValue.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(refreshValue.GetString()))
                throw GameSdkException.Protocol();
            refresh = refreshValue.GetString();
        }
        long? expires = null;
        if (root.TryGetProperty("expires_in", out var expiresValue))
        {
            // expires_in is optional but must be a positive integer that fits a long: 3600 passes,
            // while 0 and 3.5 (TryGetInt64 fails) are rejected.
            if (expiresValue.ValueKind != JsonValueKind.Number || !expiresValue.TryGetInt64(out long value) || value <= 0)
                throw GameSdkException.Protocol();
            expires = value;
        }
        return new(access.GetString()!, refresh, expires);
    }
}
