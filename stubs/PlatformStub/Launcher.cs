// Stand-in for the store's launcher, which can't be had here: it signs an install under a fresh
// root, serves the pipes a launched game reads, starts the game and prints what the game printed.
// It shares the store's state, so it answers unpaid: only a test's own Grant call makes an owner.
using System.Buffers.Text;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ReferenceGame;

namespace PlatformStub;

public sealed record LaunchOptions(int GameId = 1001, string Delivery = "argument", bool Protect = false, string? Beta = null, bool Windows = false);
public sealed record Installation(string Folder, string Executable, SeedGame Game, LaunchOptions Options, byte[] Manifest, string Signature);
public sealed record SigningKey(ECDsa Key, string Id, string Certificate);

/// <summary>The platform's keys: a fresh P-256 root, and signing keys that the root certifies for one use.</summary>
public sealed class PlatformKeys
{
    private readonly ECDsa _root = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    private readonly string _rootId = "root-" + Launcher.Secret(6);

    public string RootSet() => JsonSerializer.Serialize(new { keys = new[] { Jwk(_root, _rootId) } });

    public SigningKey Certify(string use, DateTimeOffset notBefore, DateTimeOffset expires)
    {
        var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var id = use + "-" + Launcher.Secret(6);
        var jwk = Jwk(key, id);
        var claims = new { kid = id, use, nbf = notBefore.ToUnixTimeSeconds(), exp = expires.ToUnixTimeSeconds(), x = jwk["x"], y = jwk["y"] };
        return new(key, id, Jws(_root, new Dictionary<string, object> { ["alg"] = "ES256", ["typ"] = "bellario-gamestore-key+jws", ["kid"] = _rootId },
            JsonSerializer.SerializeToUtf8Bytes(claims)));
    }

    public static Dictionary<string, object> Header(SigningKey key, string type) =>
        new() { ["alg"] = "ES256", ["typ"] = type, ["kid"] = key.Id, ["kcrt"] = key.Certificate };

    /// <summary>An attached JWS of the claims, as the gate's ownership proofs and launch permits are.</summary>
    public static string Sign(SigningKey key, string type, object claims) => Jws(key.Key, Header(key, type), JsonSerializer.SerializeToUtf8Bytes(claims));

    /// <summary>Compact ES256 JWS; a detached one leaves the payload segment empty but signs it all the same.</summary>
    public static string Jws(ECDsa key, Dictionary<string, object> header, byte[] content, bool detached = false)
    {
        var input = Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(header)) + "." + Base64Url.EncodeToString(content);
        var signature = key.SignData(Encoding.ASCII.GetBytes(input), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return (detached ? input[..(input.IndexOf('.') + 1)] : input) + "." + Base64Url.EncodeToString(signature);
    }

    private static Dictionary<string, string> Jwk(ECDsa key, string id)
    {
        var q = key.ExportParameters(false).Q;
        return new() { ["kty"] = "EC", ["crv"] = "P-256", ["kid"] = id, ["x"] = Base64Url.EncodeToString(q.X!), ["y"] = Base64Url.EncodeToString(q.Y!) };
    }
}

public sealed class Launcher(Store store, string origin)
{
    public const string TicketArgument = "--bellario-ticket", TicketVariable = "BELLARIO_GAME_TICKET";
    private readonly PlatformKeys _keys = new();
    private SigningKey LaunchKey => field ??= _keys.Certify("launch", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(1));

    /// <summary>`launch FOLDER [--game ID] [--delivery argument|named-pipe|environment|none] [--protect] [--beta play|preview] [--windows] [--urls URL]`</summary>
    public static async Task<int> RunAsync(Store store, string[] args)
    {
        string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;
        var app = store.Build(["--urls", Option("--urls") ?? "http://127.0.0.1:5080"]);
        await app.StartAsync();
        try
        {
            var launcher = new Launcher(store, app.Urls.First());
            var options = new LaunchOptions(int.Parse(Option("--game") ?? "1001"), Option("--delivery") ?? "argument",
                args.Contains("--protect"), Option("--beta"), args.Contains("--windows"));
            var (exitCode, output) = await launcher.StartAsync(launcher.Install(args[0], options));
            Console.Write(output);
            Console.WriteLine($"The game exited with code {exitCode}.");
            return exitCode;
        }
        finally { await app.StopAsync(); }
    }

    public static string Secret(int bytes) => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(bytes));

    /// <summary>Copies the build into a fresh folder and signs the manifest that describes it there.</summary>
    public Installation Install(string buildFolder, LaunchOptions options)
    {
        var game = store.Game(options.GameId);
        var folder = Directory.CreateTempSubdirectory("bellario-install-").FullName;
        foreach (var file in Directory.GetFiles(buildFolder, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(folder, Path.GetRelativePath(buildFolder, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // The apphost is named after the build's runtimeconfig.
        var entryPoint = Path.GetFileName(Directory.GetFiles(folder, "*.runtimeconfig.json").Single())[..^".runtimeconfig.json".Length] +
                         (OperatingSystem.IsWindows() ? ".exe" : "");
        var executable = Path.Combine(folder, entryPoint);
        var manifest = JsonSerializer.SerializeToUtf8Bytes(new
        {
            gameId = game.GameId, buildId = game.Build, entryPoint,
            files = new[] { new { path = entryPoint, sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(executable))) } },
            protectAgainstUnauthorizedExecution = options.Protect,
            credentialInjection = options.Delivery == "none" ? null : new
            {
                publisherKeyId = game.PublisherKeyId, delivery = options.Delivery,
                argumentName = options.Delivery == "environment" ? TicketVariable : TicketArgument
            },
            includeBetaAccess = options.Beta != null
        });
        var packageKey = _keys.Certify("package", DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddDays(30));
        var signature = PlatformKeys.Jws(packageKey.Key, PlatformKeys.Header(packageKey, PlatformTrust.ManifestType), manifest, detached: true);
        File.WriteAllBytes(Path.Combine(folder, "platform.json"), manifest);
        File.WriteAllText(Path.Combine(folder, "platform.json.sig"), signature);
        File.WriteAllText(Path.Combine(folder, "platform-roots.json"), _keys.RootSet());
        return new(folder, executable, game, options, manifest, signature);
    }

    /// <summary>Starts the installed game with what this launch hands it, and returns its exit code and everything printed.</summary>
    public async Task<(int ExitCode, string Output)> StartAsync(Installation install)
    {
        var (game, options) = (install.Game, install.Options);
        var subject = store.SignedIn.Subject;
        var beta = store.Beta(subject, game.GameId);
        var purpose = store.Owns(subject, game.GameId) ? "play" : beta.State == "active" ? "preview" : "none";
        var ticket = store.IssueTicket(subject, game.GameId, game.Build, purpose);
        var start = new ProcessStartInfo(install.Executable) { RedirectStandardOutput = true, RedirectStandardError = true };
        var printed = new StringBuilder();
        using var stop = new CancellationTokenSource();
        var pipes = new List<Task>();
        string Pipe(string kind, Func<string?, string> answer, bool reads = true)
        {
            var name = $"bellario-{kind}-{Secret(9)}";
            pipes.Add(Serve(name, reads, answer, stop.Token));
            return name;
        }
        void Pass(params string[] values) { foreach (var value in values) start.ArgumentList.Add(value); }
        long Unix(DateTimeOffset? time) => (time ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds();

        if (options.Windows)
        {
            using var rsa = RSA.Create(2048);
            var startup = RandomNumberGenerator.GetInt32(int.MaxValue).ToString();
            var programTicket = beta.State == "active" ? store.IssueProgramTicket(subject, game.GameId) : null;
            var launch = JsonSerializer.SerializeToUtf8Bytes(new
            {
                gameId = game.GameId, startup, ticket,
                package = Base64(new { buildId = game.Build, manifest = Convert.ToBase64String(install.Manifest), signature = install.Signature }),
                auth = Base64(new { version = 1, keyId = game.PublisherKeyId, audience = origin, purpose, programTicket }),
                reference = @"\\.\pipe\" + Pipe("receipt", receipt =>
                {
                    // The receipt carries only a hash of the ticket; it must be the ticket this launch handed over.
                    var matches = JsonDocument.Parse(receipt!).RootElement.GetProperty("ticketHash").GetString() ==
                                  Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(ticket)));
                    printed.AppendLine($"Launcher: receipt {receipt}; ticketHash {(matches ? "matches" : "does not match")}");
                    return matches ? "ACCEPTED" : "REJECTED";
                })
            });
            var signed = JsonSerializer.Serialize(new { launch = Convert.ToBase64String(launch), signature = Convert.ToBase64String(rsa.SignData(launch, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)) });
            Pass("--file", @"\\.\pipe\" + Pipe("launcher", line => line == startup ? signed : "REFUSED"), "--startup", startup,
                "--establish-key", Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo()), "--publisher-key", game.PublisherKeyId!);
            start.Environment["BELLARIO_GAME_BUILD"] = game.Build.ToString();
            start.Environment["BELLARIO_GAME_SERVICES"] = JsonSerializer.Serialize(new Dictionary<string, string> { ["game-program"] = origin });
        }
        else
        {
            // The gate proves ownership, or active beta access for a preview, to a fresh challenge.
            if (options.Protect)
                Pass(Receiver.GateFlag, Pipe("gate", challenge => purpose == "none" ? "DENIED" : PlatformKeys.Sign(LaunchKey, PlatformTrust.OwnershipType,
                    new { v = 1, gid = game.GameId, bid = game.Build, chl = challenge, pur = purpose, iat = Unix(null), exp = Unix(null) + 300 })));
            if (options.Delivery == "argument") Pass(TicketArgument, ticket);
            if (options.Delivery == "named-pipe")
                Pass(TicketArgument, Pipe("ticket", _ => JsonSerializer.Serialize(new { version = 1, keyId = game.PublisherKeyId, ticket }), reads: false));
            if (options.Delivery == "environment") start.Environment[TicketVariable] = ticket;
            if (options.Beta != null)
            {
                var nonce = Secret(16);
                Pass("--bellario-gamestore-permit", PlatformKeys.Sign(LaunchKey, "bellario-gamestore-launch+jws", new
                {
                    v = 1, gid = game.GameId, bid = game.Build, pur = options.Beta, iat = Unix(null), exp = Unix(null) + 300, nonce,
                    beta = new { state = beta.State, programId = beta.ProgramId, expiresAt = beta.ExpiresAt is { } until ? Unix(until) : (long?)null }
                }));
                if (options.Beta == "preview") Pass("--bellario-gamestore-preview", Pipe("preview", line => line == nonce ? "RECORDED" : "REJECTED"));
            }
        }

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync(new CancellationTokenSource(TimeSpan.FromMinutes(2)).Token);
        await stop.CancelAsync();
        await Task.WhenAll(pipes.Select(p => p.ContinueWith(_ => { })));
        return (process.ExitCode, await output + await errors + printed);
    }

    private static string Base64(object value) => Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(value));

    /// <summary>Serves one exchange: reads a line when the game sends one, and answers one line.</summary>
    public static async Task Serve(string name, bool reads, Func<string?, string> answer, CancellationToken ct)
    {
        await using var pipe = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await pipe.WaitForConnectionAsync(ct);
        string? line = null;
        if (reads)
        {
            var bytes = new List<byte>();
            for (var b = new byte[1]; await pipe.ReadAsync(b, ct) == 1 && b[0] != '\n';) bytes.Add(b[0]);
            line = Encoding.UTF8.GetString([.. bytes]);
        }
        await pipe.WriteAsync(Encoding.UTF8.GetBytes(answer(line) + "\n"), ct);
        await pipe.FlushAsync(ct);
    }
}
