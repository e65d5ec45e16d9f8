/*
 * Checks that the running executable belongs to a signed game installation and then checks the
 * launch credentials against it. VerifyInstallation walks up from the executable's folder to the
 * first platform.json, checks it through PlatformTrust, and confirms the game ID, entry point and
 * SHA-256 of the running file before returning a VerifiedManifest. The other methods take that
 * manifest: ConfirmOwnership sends a random challenge over a gate pipe and checks the signed
 * proof, ReadTicket and TakeEnvironmentTicket fetch the player ticket by the manifest's delivery
 * mode, and ReceiveBeta checks a signed launch permit. The second constructor passes null! as the
 * trust, while VerifyTicket reads _launch and _manifest, which only that constructor sets.
 */
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ReferenceGame
{
    public sealed class Receiver
    {
        public const string GateFlag = "--bellario-gamestore-gate";
        /// <summary>
        /// 16 MiB for the manifest and 16 KiB for signatures, ownership proofs and beta permits.
        /// </summary>
        private const int MaxManifestBytes = 16 * 1024 * 1024;
        private const int MaxProofBytes = 16 * 1024;
        private readonly int _gameId;
        private readonly PlatformTrust _trust;
        private readonly Launch? _launch;
        private readonly VerifiedManifest? _manifest;

        public Receiver(int gameId, PlatformTrust trust) { _gameId = gameId; _trust = trust; }

        /// <summary>For a Windows launch, whose manifest came verified over the launcher pipe.</summary>
        public Receiver(Launch launch, VerifiedManifest manifest) : this(launch.GameId, null!)
        { _launch = launch; _manifest = manifest; }

        public VerifiedManifest? VerifyInstallation()
        {
            var executable = Environment.ProcessPath
                             ?? throw new CryptographicException("The game cannot locate itself.");
            // The first folder on the way up that holds platform.json decides the result, and any
            // failed check there throws instead of continuing upward. If no folder up to the root
            // has one, the method returns null.
            for (var directory = new DirectoryInfo(Path.GetDirectoryName(executable)!);
                 directory != null; directory = directory.Parent)
            {
                var path = Path.Combine(directory.FullName, "platform.json");
                if (!File.Exists(path)) continue;
                var manifest = ReadBounded(path, MaxManifestBytes);
                // The signature file is read as ASCII and trimmed, so a trailing newline or spaces
                // do not affect it.
                var signature = Encoding.ASCII.GetString(ReadBounded(path + ".sig", MaxProofBytes)).Trim();
                // The signature and manifest bytes go to _trust.VerifyManifest before any field of
                // the manifest is read.
                _trust.VerifyManifest(signature, manifest);
                using var document = JsonDocument.Parse(manifest);
                var root = document.RootElement;
                if (root.GetProperty("gameId").GetInt32() != _gameId)
                    throw new CryptographicException("The manifest belongs to another game.");
                var entryPoint = root.GetProperty("entryPoint").GetString()!;
                // The executable's path relative to the manifest folder, with backslashes turned
                // into slashes, must equal entryPoint regardless of case; an executable at
                // root/bin/Game.exe gives "bin/Game.exe", which matches "BIN/game.exe".
                if (!string.Equals(Path.GetRelativePath(directory.FullName, executable)
                                      .Replace('\\', '/'), entryPoint, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("This executable is not the entry point of the manifest.");
                // The whole executable is hashed into lower-case hex, and the files entry is then
                // matched with exact, case-sensitive equality on both its path and its sha256
                // text.
                var digest = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(executable)));
                if (!root.GetProperty("files").EnumerateArray().Any(file =>
                        file.GetProperty("path").GetString() == entryPoint &&
                        file.GetProperty("sha256").GetString() == digest))
                    throw new CryptographicException("This executable is not the one the manifest declares.");
                return VerifiedManifest.FromClaims(root, root.GetProperty("buildId").GetInt32());
            }
            return null;
        }

        public async Task<bool> ConfirmOwnership(VerifiedManifest manifest, string gatePipe,
            CancellationToken cancellation)
        {
            // 32 random bytes encoded as base64url give a 43-character challenge that must come
            // back in the proof's chl claim, which ties the proof to this one request.
            var challenge = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
            var proof = await LocalPipe.Exchange(gatePipe, challenge, MaxProofBytes, cancellation);
            // The literal reply DENIED means refusal and returns false without reaching the trust
            // check.
            if (proof == "DENIED") return false;
            var now = DateTimeOffset.UtcNow;
            using var document = JsonDocument.Parse(_trust.VerifyOwnershipProof(proof, now));
            var root = document.RootElement;
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64());
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            // The proof is valid only if v is 1, gid and bid match the manifest, chl echoes the
            // challenge, pur is play or preview, and the lifetime is positive and at most five
            // minutes. Now must also lie within ClockSkew of that window. With iat 1000 and exp
            // 1300 the lifetime passes, and exp 1301 fails.
            return root.GetProperty("v").GetInt32() == 1 &&
                   root.GetProperty("gid").GetInt32() == manifest.GameId &&
                   root.GetProperty("bid").GetInt32() == manifest.BuildId &&
                   root.GetProperty("chl").GetString() == challenge &&
                   root.GetProperty("pur").GetString() is "play" or "preview" &&
                   expiresAt > issuedAt && expiresAt - issuedAt <= TimeSpan.FromMinutes(5) &&
                   now - PlatformTrust.ClockSkew <= expiresAt &&
                   issuedAt <= now + PlatformTrust.ClockSkew;
        }

        public async Task<PlayerTicket?> ReadTicket(VerifiedManifest manifest, string? flagValue,
            CancellationToken cancellation)
        {
            // In argument mode the flag value is itself the ticket and is returned unchanged, even
            // if it is null.
            if (manifest.Delivery == "argument")
                return new PlayerTicket(manifest.PublisherKeyId, flagValue);
            // Every other mode, including environment, gives null here; environment delivery is
            // read by TakeEnvironmentTicket.
            if (manifest.Delivery != "named-pipe") return null;
            // The flag value is used as the pipe name, and a null request makes the exchange
            // read-only with a 4096-byte reply limit.
            var reply = await LocalPipe.Exchange(flagValue!, null, 4096, cancellation);
            using var document = JsonDocument.Parse(reply);
            var root = document.RootElement;
            // A version or key mismatch returns null instead of throwing, while malformed JSON or
            // missing properties still throw.
            if (root.GetProperty("version").GetInt32() != 1 ||
                root.GetProperty("keyId").GetString() != manifest.PublisherKeyId)
                return null;
            return new PlayerTicket(manifest.PublisherKeyId, root.GetProperty("ticket").GetString()!);
        }

        /// <summary>Consumes the environment credential, even when it turns out to be unusable.</summary>
        public static string? TakeEnvironmentTicket(VerifiedManifest manifest)
        {
            // Only names of the form BELLARIO_GAME_ plus an upper-case letter and up to 26 more
            // upper-case letters, digits or underscores are read, and BELLARIO_GAME_ID is
            // excluded.
            if (manifest.Delivery == "environment" && manifest.ArgumentName is { } name &&
                name != "BELLARIO_GAME_ID" &&
                Regex.IsMatch(name,
                    @"\ABELLARIO_GAME_[A-Z][A-Z0-9_]{0,26}\z",
                    RegexOptions.CultureInvariant))
            {
                // The variable is removed right after it is read, so later reads in this process
                // and child processes started afterwards no longer see it.
                var value = Environment.GetEnvironmentVariable(name);
                Environment.SetEnvironmentVariable(name, null);
                // A missing variable returns null, and a present value must be 1 to 128 ASCII
                // letters, digits, '-' or '_'.
                if (value != null &&
                    (value.Length > 128 || value.Length == 0 ||
                     !value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')))
                    throw new CryptographicException("The player ticket is malformed.");
                return value;
            }
            // This also throws when the delivery mode is not environment, not only when the name
            // fails the pattern.
            throw new CryptographicException("The credential environment name is not allowed.");
        }

        public async Task<BetaDecision> ReceiveBeta(VerifiedManifest manifest, string? permit,
            string previewPipe, CancellationToken cancellation)
        {
            // The manifest must opt in to beta access, and the permit must be 1 to MaxProofBytes
            // characters.
            if (!manifest.IncludeBetaAccess || string.IsNullOrEmpty(permit) || permit.Length > MaxProofBytes)
                throw new CryptographicException("The beta permit is missing.");
            var now = DateTimeOffset.UtcNow;
            using var document = JsonDocument.Parse(_trust.VerifyLaunchPermit(permit, now));
            var root = document.RootElement;
            var issuedAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("iat").GetInt64());
            var expiresAt = DateTimeOffset.FromUnixTimeSeconds(root.GetProperty("exp").GetInt64());
            var purpose = root.GetProperty("pur").GetString()!;
            // These are the claim rules of ConfirmOwnership, but failing throws instead of
            // returning false. The purpose must also be preview exactly when a preview pipe is
            // given, so "play" with a pipe, or "preview" without one, is rejected.
            if (root.GetProperty("v").GetInt32() != 1 ||
                root.GetProperty("gid").GetInt32() != manifest.GameId ||
                root.GetProperty("bid").GetInt32() != manifest.BuildId ||
                purpose is not ("play" or "preview") || purpose == "preview" != (previewPipe != null) ||
                expiresAt <= issuedAt || expiresAt - issuedAt > TimeSpan.FromMinutes(5) ||
                now - PlatformTrust.ClockSkew > expiresAt || issuedAt > now + PlatformTrust.ClockSkew)
                throw new CryptographicException("The beta permit does not match this launch.");
            var beta = root.GetProperty("beta");
            var state = beta.GetProperty("state").GetString()
                        ?? throw new FormatException("Missing beta state.");
            // programId and expiresAt may hold any non-number value such as null and then become
            // null, but a missing property throws from GetProperty.
            var program = beta.GetProperty("programId").ValueKind == JsonValueKind.Number
                ? beta.GetProperty("programId").GetInt32()
                : (int?)null;
            var until = beta.GetProperty("expiresAt").ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeSeconds(beta.GetProperty("expiresAt").GetInt64())
                : (DateTimeOffset?)null;
            // Only the six listed states are accepted, and an active state also needs a positive
            // program ID and an expiry.
            if (state is not ("active" or "pending" or "awaiting-redemption" or "revoked"
                          or "expired" or "none") ||
                (state == "active" && ((program is null or <= 0) || until is null)))
                throw new CryptographicException("The beta decision is invalid.");
            // An active beta whose expiry is at or before the time captured above becomes expired
            // instead of being rejected.
            if (state == "active" && until <= now) state = "expired";
            // The handoff runs only after every check passes: it sends the permit's nonce and
            // requires the exact reply RECORDED within a 32-byte limit.
            if (previewPipe != null && await LocalPipe.Exchange(previewPipe,
                    root.GetProperty("nonce").GetString()!, 32, cancellation) != "RECORDED")
                throw new CryptographicException("The store did not confirm this build's preview handoff.");
            return new BetaDecision(state, program, until);
        }

        /// <summary>Checks the launch's auth object, with the ticket merged in, against this launch.</summary>
        public PlayerTicket VerifyTicket(Dictionary<string, string?> auth, Dictionary<string, string> origins)
        {
            // A missing key gives null from GetValueOrDefault, and each null then fails the checks
            // below.
            var keyId = auth.GetValueOrDefault("keyId");
            var ticket = auth.GetValueOrDefault("ticket");
            var audience = auth.GetValueOrDefault("audience");
            // With ownership required, only the purposes an ownership proof accepts may launch.
            if (auth.GetValueOrDefault("version") != "1" || keyId == null || keyId != _manifest!.PublisherKeyId ||
                string.IsNullOrEmpty(ticket) || audience == null || !origins.ContainsValue(audience) ||
                _launch!.RequireOwnership && auth.GetValueOrDefault("purpose") is not ("play" or "preview"))
                throw new CryptographicException("The launch credential does not match this game.");
            // The optional programTicket is copied as given and may be null.
            return new PlayerTicket(keyId, ticket)
                { Audience = audience, ProgramTicket = auth.GetValueOrDefault("programTicket") };
        }

        private static byte[] ReadBounded(string path, int limit)
        {
            using var stream = File.OpenRead(path);
            // Empty files and files over the limit are rejected before allocation, and ReadExactly
            // then reads the full length.
            if (stream.Length == 0 || stream.Length > limit)
                throw new CryptographicException(Path.GetFileName(path) + " is empty or too large.");
            var data = new byte[stream.Length];
            stream.ReadExactly(data);
            return data;
        }
    }
}
