/*
 * Verifies compact ES256 JSON Web Signatures against a set of P-256 root keys, then holds data
 * read from verified claims. Each token's header embeds a key certificate, itself a JWS signed by
 * a root, whose claims give the signing public key, its key id, allowed use and validity window.
 * Verify checks the token's shape and header, gets the certified key from CertifiedKey, checks the
 * signature and returns the content. Manifests carry detached content and skip time checks;
 * ownership proofs and launch permits carry inline payloads and are checked against the given
 * time.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ReferenceGame;

public sealed class PlatformTrust
{
    /// <summary>
    /// Widens the window both ways: at 12:00, a certificate with nbf 12:04 or exp 11:56 still
    /// passes.
    /// </summary>
    public static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(5);
    public const string ManifestType = "bellario-gamestore-manifest+jws";
    public const string OwnershipType = "bellario-gamestore-ownership+jws";
    /// <summary>
    /// Root keys by kid under ordinal comparison; a repeated kid in the root set overwrites the
    /// earlier key.
    /// </summary>
    private readonly Dictionary<string,ECDsa> _roots=new(StringComparer.Ordinal);
    public PlatformTrust(JsonElement rootSet)
    {
        // Keys of another type or curve are skipped; a missing keys, kty, crv or kid property
        // throws.
        foreach(var jwk in rootSet.GetProperty("keys").EnumerateArray())
            if(jwk.GetProperty("kty").GetString()=="EC" && jwk.GetProperty("crv").GetString()=="P-256")
                _roots[jwk.GetProperty("kid").GetString()!]=PublicKey(jwk);
    }
    public void VerifyManifest(string signature,byte[] manifest)=>Verify(signature,ManifestType,"package",manifest,null);
    public byte[] VerifyOwnershipProof(string proof,DateTimeOffset now)=>Verify(proof,OwnershipType,"launch",null,now);
    public byte[] VerifyLaunchPermit(string permit,DateTimeOffset now)=>Verify(permit,"bellario-gamestore-launch+jws","launch",null,now);
    private byte[] Verify(string jws,string type,string use,byte[]? detached,DateTimeOffset? now)
    {
        // The middle segment must be empty exactly when detached content is given, so a manifest
        // looks like "h..s" and other tokens like "h.p.s".
        var p=jws.Split('.'); Require(p.Length==3 && p[0].Length>0 && p[2].Length>0 && (detached==null)==(p[1].Length>0));
        using var header=JsonDocument.Parse(Base64Url.DecodeFromChars(p[0]));
        // Any crit header is refused outright, so no header extension is accepted.
        Require(header.RootElement.GetProperty("alg").GetString()=="ES256" && header.RootElement.GetProperty("typ").GetString()==type && !header.RootElement.TryGetProperty("crit",out _));
        var certificate=header.RootElement.GetProperty("kcrt").GetString()!;
        using var key=CertifiedKey(certificate,header.RootElement.GetProperty("kid").GetString()!,use,now);
        var content=detached??Base64Url.DecodeFromChars(p[1]); var sig=Base64Url.DecodeFromChars(p[2]);
        // Signs over the header text plus the content re-encoded to Base64Url, which is how
        // detached manifest bytes enter the signed input; 64 bytes is raw r and s for P-256.
        Require(sig.Length==64 && key.VerifyData(Encoding.ASCII.GetBytes(p[0]+"."+Base64Url.EncodeToString(content)),sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        return content;
    }
    private ECDsa CertifiedKey(string certificate,string keyId,string use,DateTimeOffset? now)
    {
        var parts=certificate.Split('.'); Require(parts.Length==3 && parts.All(part=>part.Length>0));
        using var h=JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
        Require(h.RootElement.GetProperty("alg").GetString()=="ES256" && h.RootElement.GetProperty("typ").GetString()=="bellario-gamestore-key+jws" && !h.RootElement.TryGetProperty("crit",out _));
        // An unknown root fails with its own message, unlike the shared Require message.
        if(!_roots.TryGetValue(h.RootElement.GetProperty("kid").GetString()!,out var root)) throw new CryptographicException("The signing key is certified by an unknown root.");
        var sig=Base64Url.DecodeFromChars(parts[2]); Require(sig.Length==64 && root.VerifyData(Encoding.ASCII.GetBytes(parts[0]+"."+parts[1]),sig,HashAlgorithmName.SHA256,DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
        using var claims=JsonDocument.Parse(Base64Url.DecodeFromChars(parts[1])); var c=claims.RootElement;
        // Binds certificate to token: the certified kid must match the token's kid, and a key
        // certified for "package" cannot sign "launch" tokens.
        Require(c.GetProperty("kid").GetString()==keyId && c.GetProperty("use").GetString()==use);
        // Both bounds are inclusive after skew; with no time given, nbf and exp are not read.
        if(now is {} time) Require(time+ClockSkew>=DateTimeOffset.FromUnixTimeSeconds(c.GetProperty("nbf").GetInt64()) && time-ClockSkew<=DateTimeOffset.FromUnixTimeSeconds(c.GetProperty("exp").GetInt64()));
        return PublicKey(c);
    }
    private static ECDsa PublicKey(JsonElement jwk)=>ECDsa.Create(new ECParameters{Curve=ECCurve.NamedCurves.nistP256,Q=new ECPoint{X=Base64Url.DecodeFromChars(jwk.GetProperty("x").GetString()),Y=Base64Url.DecodeFromChars(jwk.GetProperty("y").GetString())}});
    private static void Require(bool condition)
    {if(!condition) throw new CryptographicException("A platform signature did not verify.");}
}

public sealed record VerifiedManifest(int GameId,int BuildId,bool ProtectAgainstUnauthorizedExecution,string PublisherKeyId,string ArgumentName,string Delivery,bool IncludeBetaAccess=false)
{
    /// <summary>
    /// credentialInjection must be present but may be JSON null, leaving the three credential
    /// fields null; includeBetaAccess defaults to false when absent, and buildId comes from the
    /// caller.
    /// </summary>
    public static VerifiedManifest FromClaims(JsonElement root,int buildId)
    {
        var credentials = root.GetProperty("credentialInjection");
        var present = credentials.ValueKind != JsonValueKind.Null;
        return new VerifiedManifest(root.GetProperty("gameId").GetInt32(), buildId,
            root.GetProperty("protectAgainstUnauthorizedExecution").GetBoolean(),
            present ? credentials.GetProperty("publisherKeyId").GetString() : null,
            present ? credentials.GetProperty("argumentName").GetString() : null,
            present ? credentials.GetProperty("delivery").GetString() : null,
            root.TryGetProperty("includeBetaAccess", out var beta) && beta.GetBoolean());
    }
}
public sealed record BetaDecision(string State,int? ProgramId,DateTimeOffset? ExpiresAt);
public sealed record PlayerTicket(string KeyId,string Ticket)
{
    public string? Audience{get;init;}
    public string? ProgramTicket{get;init;}
    /// <summary>
    /// Prints only KeyId, leaving Ticket and ProgramTicket out of text output.
    /// </summary>
    public override string ToString()=>"PlayerTicket("+KeyId+")";
}
