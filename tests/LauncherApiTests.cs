/*
 * Integration tests for LauncherApi against the stub LauncherServer, which xUnit starts fresh for
 * each test on a free loopback port through IAsyncLifetime. InitializeAsync starts the server and
 * a client aimed at it, and DisposeAsync releases the client and then the server. The first tests
 * go through register, sign-in, library, redeem and logout. The last test starts its own app whose
 * endpoints send back error and malformed replies, to fix how the client reports them.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using GardeTo.Stubs;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Xunit;

namespace GardeTo.Tests;

public sealed class LauncherApiTests : IAsyncLifetime
{
    private WebApplication server = null!;
    private LauncherApi api = null!;

    public async Task InitializeAsync() => (server, api) = await StartAsync(LauncherServer.Build([]));

    public async Task DisposeAsync()
    {
        api.Dispose();
        await server.DisposeAsync();
    }

    private static async Task<(WebApplication, LauncherApi)> StartAsync(WebApplication app)
    {
        // Port 0 lets the system pick a free port. After StartAsync, app.Urls holds the address
        // actually bound, and a slash is appended to make the base Uri given to the client.
        app.Urls.Add("http://127.0.0.1:0");
        await app.StartAsync();
        return (app, new LauncherApi(new Uri(app.Urls.First() + "/")));
    }

    /// <summary>
    /// Fixed password and device id; the last two arguments ask for a registration that is not
    /// remembered.
    /// </summary>
    private Task<AuthResponse> RegisterAsync(string username) =>
        api.AuthenticateAsync(username, "geheim", "geraet", false, true);

    [Fact]
    public async Task RegisterSignsTheNewUserIn()
    {
        Assert.Equal("anna", (await RegisterAsync("anna")).Username);
    }

    [Fact]
    public async Task SignInGivesATokenThatTheLibraryAccepts()
    {
        await RegisterAsync("ben");
        // register=false this time, so this is a real login with the password set at registration.
        var signIn = await api.AuthenticateAsync("ben", "geheim", "geraet", true, false);
        Assert.Equal("ben", (await api.GetLibraryAsync(signIn.Token)).Username);
    }

    [Fact]
    public async Task LibraryListsTheCatalogueWithNothingPlayable()
    {
        var library = await api.GetLibraryAsync((await RegisterAsync("carla")).Token);
        Assert.Equal("carla", library.Username);
        Assert.NotEmpty(library.Games);
        // The stub marks every catalogue entry CanPlay=false, so no game may be playable.
        Assert.All(library.Games, game => Assert.False(game.CanPlay));
    }

    [Fact]
    public async Task RedeemIsRefusedWithTheServersMessage()
    {
        var token = (await RegisterAsync("dora")).Token;
        var error = await Assert.ThrowsAsync<LauncherApiException>(() => api.RedeemAsync(token, "ABCD-1234"));
        Assert.Equal(HttpStatusCode.BadRequest, error.StatusCode);
        // The server's JSON message must reach the exception text unchanged, since MainWindow
        // shows error.Message as is.
        Assert.Equal("Dieser Lizenzschlüssel ist ungültig.", error.Message);
    }

    [Fact]
    public async Task SignOutEndsTheSession()
    {
        var token = (await RegisterAsync("emil")).Token;
        await api.LogoutAsync(token);
        // The token ended by logout must now give 401, the status MainWindow treats as a lost
        // session.
        var error = await Assert.ThrowsAsync<LauncherApiException>(() => api.GetLibraryAsync(token));
        Assert.Equal(HttpStatusCode.Unauthorized, error.StatusCode);
    }

    [Fact]
    public async Task GatewayErrorsPlainErrorsAndEmptyAnswersAreReported()
    {
        var app = WebApplication.CreateBuilder().Build();
        // A 503 with a JSON message: the test expects a text containing "noch nicht bereit", not
        // the server's own message.
        app.MapGet("api/library", () => Results.Json(new { message = "Wartung" }, statusCode: 503));
        // A 500 whose body looks like JSON but is sent as text/plain: the test requires the
        // generic refusal text instead of the body's message.
        app.MapPost("api/licenses/redeem", () => Results.Text("{\"message\":\"Wartung\"}", "text/plain", statusCode: 500));
        // A success reply with an empty token must be refused as InvalidDataException, not passed
        // on as a session.
        app.MapPost("api/auth/login", () => Results.Json(new { token = "", username = "anna" }));
        // A JSON null body on register must also give InvalidDataException.
        app.MapPost("api/auth/register", () => Results.Text("null", "application/json"));
        var (crafted, craftedApi) = await StartAsync(app);
        // The using blocks dispose this extra server and client even when an assertion fails.
        await using (crafted)
        using (craftedApi)
        {
            var gateway = await Assert.ThrowsAsync<LauncherApiException>(() => craftedApi.GetLibraryAsync("t"));
            Assert.Contains("noch nicht bereit", gateway.Message);
            var plain = await Assert.ThrowsAsync<LauncherApiException>(() => craftedApi.RedeemAsync("t", "k"));
            Assert.Equal("Der Server hat die Anfrage abgelehnt.", plain.Message);
            await Assert.ThrowsAsync<InvalidDataException>(() => craftedApi.AuthenticateAsync("anna", "pw", "d", false, false));
            await Assert.ThrowsAsync<InvalidDataException>(() => craftedApi.AuthenticateAsync("anna", "pw", "d", false, true));
        }
    }
}
