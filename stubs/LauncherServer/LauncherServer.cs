// Stand-in for the launcher's server (sign-in and licence server), for local runs and tests: users and sessions in memory,
// a fixed catalogue without licences, and every licence key refused.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace GardeTo.Stubs;

public static class LauncherServer
{
    private static readonly (string Id, string Title)[] Catalogue =
        [("nordwind", "Nordwind"), ("eisenhafen", "Eisenhafen"), ("sternenpfad", "Sternenpfad")];

    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var users = new ConcurrentDictionary<string, string>();
        var sessions = new ConcurrentDictionary<string, string>();

        IResult Refuse(int status, string message) => Results.Json(new { message }, statusCode: status);
        IResult SignIn(string username)
        {
            var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            sessions[token] = username;
            return Results.Json(new { token, username });
        }
        string Token(HttpRequest request) => request.Headers.Authorization.ToString().Replace("Bearer ", "");
        IResult Expired() => Refuse(401, "Die Anmeldung ist abgelaufen. Bitte melde dich erneut an.");

        app.MapPost("api/auth/register", (Credentials body) =>
            string.IsNullOrWhiteSpace(body.Username) || string.IsNullOrWhiteSpace(body.Password)
                ? Refuse(400, "Benutzername und Passwort dürfen nicht leer sein.")
                : users.TryAdd(body.Username, body.Password)
                    ? SignIn(body.Username)
                    : Refuse(409, "Dieser Benutzername ist bereits vergeben."));
        app.MapPost("api/auth/login", (Credentials body) =>
            body.Username is not null && users.TryGetValue(body.Username, out var password) && password == body.Password
                ? SignIn(body.Username)
                : Refuse(401, "Benutzername oder Passwort ist falsch."));
        app.MapGet("api/library", (HttpRequest request) =>
            sessions.TryGetValue(Token(request), out var username)
                ? Results.Json(new
                {
                    username,
                    games = Catalogue.Select(game => new
                    {
                        game.Id, game.Title, Status = "Keine Lizenz", ExpiresAt = (DateTimeOffset?)null,
                        IsLifetime = false, CanPlay = false, LaunchUrl = ""
                    })
                })
                : Expired());
        app.MapPost("api/licenses/redeem", (HttpRequest request) =>
            sessions.ContainsKey(Token(request))
                ? Refuse(400, "Dieser Lizenzschlüssel ist ungültig.")
                : Expired());
        app.MapPost("api/auth/logout", (HttpRequest request) =>
            sessions.TryRemove(Token(request), out _) ? Results.NoContent() : Expired());
        return app;
    }

    private sealed record Credentials(string? Username, string? Password);
}
