/*
 * Hosts the PlatformStub store in-process for each test class instance through xUnit's
 * IAsyncLifetime. InitializeAsync wires in a clock the tests move by hand, binds a free port and
 * points a GameService at it; DisposeAsync tears both down. Derived tests use the protected
 * helpers for publisher clients and for a full OAuth sign-in against the store's own endpoints.
 */
using System.Web;
using Microsoft.AspNetCore.Builder;
using PlatformStub;

namespace Bellario.GameSdk.Tests;

/// <summary>A clock the test moves by hand.</summary>
public sealed class ManualClock : TimeProvider
{
    /// <summary>
    /// A public field, so tests can move time simply by assigning it; it starts at construction
    /// time.
    /// </summary>
    public DateTimeOffset Now = DateTimeOffset.UtcNow;
    public override DateTimeOffset GetUtcNow() => Now;
}

/// <summary>The store stand-in, started in-process on a free loopback port, as each test's own.</summary>
public abstract class StoreHost : IAsyncLifetime
{
    /// <summary>
    /// Nothing needs to listen at this address, because AuthorizeAsync reads the redirect instead
    /// of following it.
    /// </summary>
    public static readonly Uri Callback = new("http://127.0.0.1:7890/callback");
    private WebApplication? _app;
    protected Store Store { get; } = Store.Load();
    protected ManualClock Clock { get; } = new();
    protected string Origin { get; private set; } = "";
    protected GameService Service { get; private set; } = null!;
    /// <summary>
    /// A new client on every access, for game 1001 and its publisher key.
    /// </summary>
    protected PublisherClient Publisher => new(Service, 1001, "pub-lantern-cove-key");

    public async Task InitializeAsync()
    {
        // The clock is handed to the store before Build, so the app is built around the manual
        // clock.
        Store.Clock = Clock;
        _app = Store.Build(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        // With port 0 the real address is known only after StartAsync, and it is read from Urls.
        Origin = _app.Urls.First();
        Service = new GameService(new Uri(Origin));
    }

    public async Task DisposeAsync()
    {
        // The SDK's service is disposed first, then the app it was calling.
        Service.Dispose();
        await _app!.DisposeAsync();
    }

    protected GameOAuth NewLogin() => new(Service, "lantern-cove", Callback);

    /// <summary>Follows the authorization URL without redirects, as a browser would, and returns where it was sent.</summary>
    protected static async Task<Uri> AuthorizeAsync(LoginAttempt attempt)
    {
        // Redirects are off, so the Location of the store's answer, which carries the code and
        // state, is returned as it is.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        return (await browser.GetAsync(attempt.AuthorizationUrl)).Headers.Location!;
    }

    protected static string StateOf(LoginAttempt attempt) => HttpUtility.ParseQueryString(attempt.AuthorizationUrl.Query)["state"]!;

    protected async Task<PlayerClient> SignInAsync()
    {
        var login = NewLogin();
        var attempt = login.Begin();
        // Completes an online sign-in, with no refresh token, and wraps the access token in a
        // client for game 1001.
        return new PlayerClient(Service, 1001, (await login.CompleteAsync(attempt, await AuthorizeAsync(attempt))).AccessToken!);
    }
}
