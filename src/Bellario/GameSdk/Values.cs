/*
 * Two immutable holders: GameTokens carries the access token, refresh token and expiry of a login,
 * and LoginAttempt carries the state, verifier and authorization URL of one login in progress.
 * Their constructors are internal, so only this assembly creates them. ToString returns a fixed
 * type name, so token and verifier values never appear in string output.
 */
namespace Bellario.GameSdk;

public sealed class GameTokens
{
    internal GameTokens(string? access, string? refresh, long? expires)
    {
        AccessToken = access;
        RefreshToken = refresh;
        ExpiresIn = expires;
    }

    public string? AccessToken { get; }
    public string? RefreshToken { get; }
    public long? ExpiresIn { get; }
    public override string ToString() => "GameTokens";
}

public sealed class LoginAttempt
{
    internal LoginAttempt(GameOAuth owner, string state, string verifier, Uri authorizationUrl)
    {
        Owner = owner;
        State = state;
        Verifier = verifier;
        AuthorizationUrl = authorizationUrl;
    }
    internal GameOAuth Owner { get; }
    internal string State { get; }
    internal string Verifier { get; }
    /// <summary>
    /// A field rather than a property, so Interlocked.Exchange can mark the attempt used atomically.
    /// </summary>
    internal int Used;
    public Uri AuthorizationUrl { get; }
    public override string ToString() => "LoginAttempt";
}
