/*
 * Talks to the launcher's HTTP JSON service and keeps per-user local state for it. GetEndpoint
 * builds the base Uri handed to LauncherApi, and GetDeviceId supplies the deviceId sent by
 * AuthenticateAsync. The token from a successful login is stored by SaveToken, keyed to that
 * endpoint, and LoadToken gives it back only for the same endpoint. Every public LauncherApi call
 * goes through SendAsync, which turns each non-2xx status into a LauncherApiException. Both the
 * device ID and the session are encrypted with DPAPI for the current Windows user.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace GardeTo;

internal sealed record AuthResponse(string Token, string Username);

internal sealed record LibraryResponse(string Username, IReadOnlyList<GameEntry> Games);

internal sealed record GameEntry(
    string Id,
    string Title,
    string Status,
    DateTimeOffset? ExpiresAt,
    bool IsLifetime,
    bool CanPlay,
    string LaunchUrl);

internal sealed record ApiError(string Message);

/// <summary>
/// Keeps the HTTP status next to the message, so callers can tell, for example, 401 from 503. The
/// message is either the server's own text or a fixed fallback.
/// </summary>
internal sealed class LauncherApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}

internal sealed class LauncherApi : IDisposable
{
    /// <summary>
    /// Web defaults use camelCase names and read properties case-insensitively, so a JSON field
    /// "token" fills AuthResponse.Token.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient client;

    public LauncherApi(Uri endpoint)
    {
        // Redirects are not followed and no cookies are kept, so the bearer header set in
        // SendAsync is the only credential. A 3xx answer is not a success and lands in the error
        // path.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false
        };
        // Relative routes resolve against BaseAddress, which GetEndpoint always ends with a slash.
        // With a base path "/base/", "api/library" becomes "/base/api/library"; without that
        // slash, "base" would be replaced. Loopback servers get a 12 s timeout, remote ones 75 s.
        client = new HttpClient(handler)
        {
            BaseAddress = endpoint,
            Timeout = TimeSpan.FromSeconds(endpoint.IsLoopback ? 12 : 75)
        };
    }

    public async Task<AuthResponse> AuthenticateAsync(
        string username,
        string password,
        string deviceId,
        bool remember,
        bool register)
    {
        var route = register ? "api/auth/register" : "api/auth/login";
        // The anonymous object is serialized as username, password, deviceId and rememberMe. No
        // token is sent, because login and registration create one.
        using var response = await SendAsync(HttpMethod.Post, route, null, new
        {
            username,
            password,
            deviceId,
            rememberMe = remember
        });
        var result = await ReadAsync<AuthResponse>(response);

        // ReadAsync rejects only a null body; a record with blank fields is rejected here.
        if (string.IsNullOrWhiteSpace(result.Token) || string.IsNullOrWhiteSpace(result.Username))
            throw new InvalidDataException("Der Server hat keine gültige Anmeldung zurückgegeben.");

        return result;
    }

    public async Task<LibraryResponse> GetLibraryAsync(string token)
    {
        using var response = await SendAsync(HttpMethod.Get, "api/library", token);
        return await ReadAsync<LibraryResponse>(response);
    }

    public async Task RedeemAsync(string token, string key)
    {
        // The response body is ignored. A 2xx status means success, and any failure has already
        // been thrown by SendAsync.
        using var response = await SendAsync(HttpMethod.Post, "api/licenses/redeem", token, new { key });
    }

    public async Task LogoutAsync(string token)
    {
        using var response = await SendAsync(HttpMethod.Post, "api/auth/logout", token);
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpMethod method,
        string path,
        string? token,
        object? data = null)
    {
        // The request is disposed when this method returns. On success the response is handed to
        // the caller, who must dispose it, as each caller does with using.
        using var request = new HttpRequestMessage(method, path);
        if (token is not null)
            request.Headers.Authorization = new("Bearer", token);
        if (data is not null)
            request.Content = JsonContent.Create(data, options: Json);

        var response = await client.SendAsync(request);
        if (response.IsSuccessStatusCode) return response;

        // The failed response is disposed before the exception leaves the block.
        using (response)
        {
            // Gateway and unavailable statuses are read as a server that is still starting, and
            // their body is not read.
            if (response.StatusCode is HttpStatusCode.BadGateway
                or HttpStatusCode.ServiceUnavailable
                or HttpStatusCode.GatewayTimeout)
            {
                throw new LauncherApiException(
                    response.StatusCode,
                    "Der Garvetro-Server ist noch nicht bereit. Warte etwa eine Minute und versuche es erneut.");
            }

            string? message = null;
            // Only the exact media type application/json is parsed, so a type such as
            // application/problem+json gets the fallback text. Malformed JSON or a missing message
            // field also leads to the fallback.
            if (response.Content.Headers.ContentType?.MediaType == "application/json")
            {
                try
                {
                    var error = await response.Content.ReadFromJsonAsync<ApiError>(Json);
                    message = error?.Message;
                }
                catch (JsonException)
                {
                }
            }

            throw new LauncherApiException(
                response.StatusCode,
                message ?? "Der Server hat die Anfrage abgelehnt.");
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        // A JSON literal null yields null and is rejected here. Malformed JSON throws
        // JsonException to the caller.
        var value = await response.Content.ReadFromJsonAsync<T>(Json);
        if (value is null)
            throw new InvalidDataException("Der Server hat keine gültige Antwort zurückgegeben.");

        return value;
    }

    public void Dispose() => client.Dispose();
}

internal static class LocalProfile
{
    private static readonly string DirectoryPath = Path.Combine(
        Environment.GetEnvironmentVariable("LOCALAPPDATA")
        ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "GardeTo");
    private static readonly string DevicePath = Path.Combine(DirectoryPath, "device.dat");
    private static readonly string SessionPath = Path.Combine(DirectoryPath, "session.dat");
    /// <summary>
    /// Each file gets its own entropy, so one blob cannot be unprotected with the other's value.
    /// Changing either string makes existing files unreadable.
    /// </summary>
    private static readonly byte[] DeviceEntropy =
        System.Text.Encoding.UTF8.GetBytes("GardeTo.Device.v1");
    private static readonly byte[] SessionEntropy =
        System.Text.Encoding.UTF8.GetBytes("GardeTo.Session.v1");

    public static Uri GetEndpoint()
    {
        // Lookup order: the environment variable, then server.txt in the user folder, then
        // server.txt beside the app, then the loopback default. A blank user file still wins over
        // the app file and leads to the default.
        var text = Environment.GetEnvironmentVariable("GARVETRO_API_URL");
        if (string.IsNullOrWhiteSpace(text))
        {
            var userFile = Path.Combine(DirectoryPath, "server.txt");
            var appFile = Path.Combine(AppContext.BaseDirectory, "server.txt");
            var file = File.Exists(userFile) ? userFile : appFile;
            if (File.Exists(file)) text = File.ReadAllText(file).Trim();
        }
        // Trailing slashes are trimmed and exactly one is added back, so an input ending in "//"
        // ends in a single "/".
        var value = (string.IsNullOrWhiteSpace(text)
            ? "http://127.0.0.1:5189"
            : text).TrimEnd('/') + "/";
        // Accepted endpoints are HTTPS, or plain HTTP on loopback only, with no user info, query
        // or fragment. Plain HTTP to a LAN address is rejected.
        var valid = Uri.TryCreate(value, UriKind.Absolute, out var endpoint)
                 && (endpoint.Scheme == Uri.UriSchemeHttps
                     || (endpoint.Scheme == Uri.UriSchemeHttp && endpoint.IsLoopback))
                 && endpoint.UserInfo.Length == 0
                 && endpoint.Query.Length == 0
                 && endpoint.Fragment.Length == 0;
        if (!valid)
            throw new InvalidDataException("Die Serveradresse ist ungültig. Ein externer Server benötigt HTTPS.");

        return endpoint;
    }

    public static string GetDeviceId()
    {
        Directory.CreateDirectory(DirectoryPath);
        // On the first run the new GUID is encrypted, written to a temporary file and moved
        // without overwrite. If another process created the file first, the IOException is ignored
        // and both processes read the winner's ID.
        if (!File.Exists(DevicePath))
        {
            var value = Guid.NewGuid();
            var protectedBytes = System.Security.Cryptography.ProtectedData.Protect(
                value.ToByteArray(),
                DeviceEntropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var temporary = WriteTemporary(DevicePath, protectedBytes);
            try
            {
                File.Move(temporary, DevicePath);
            }
            catch (IOException) when (File.Exists(DevicePath))
            {
            }
            finally
            {
                File.Delete(temporary);
            }
        }

        // A corrupt file or one from another user throws CryptographicException here, which is not
        // caught. A GUID is 16 bytes, so any other length is rejected.
        var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
            File.ReadAllBytes(DevicePath),
            DeviceEntropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        if (bytes.Length != 16)
            throw new InvalidDataException("Die Geräte-ID kann nicht gelesen werden.");

        return new Guid(bytes).ToString("D");
    }

    public static string? LoadToken(Uri endpoint)
    {
        // A missing, unreadable, undecryptable or unparsable session returns null, which means
        // logged out.
        if (!File.Exists(SessionPath)) return null;
        try
        {
            var bytes = System.Security.Cryptography.ProtectedData.Unprotect(
                File.ReadAllBytes(SessionPath),
                SessionEntropy,
                System.Security.Cryptography.DataProtectionScope.CurrentUser);
            var session = JsonSerializer.Deserialize<SavedSession>(bytes);
            // A session saved for a different endpoint is ignored but not deleted, so switching
            // back to the first server restores it.
            return session?.Endpoint == endpoint.AbsoluteUri ? session.Token : null;
        }
        catch (Exception exception) when (exception is IOException
            or System.Security.Cryptography.CryptographicException
            or JsonException)
        {
            return null;
        }
    }

    public static void SaveToken(Uri endpoint, string token)
    {
        Directory.CreateDirectory(DirectoryPath);
        var bytes = System.Security.Cryptography.ProtectedData.Protect(
            JsonSerializer.SerializeToUtf8Bytes(new SavedSession(endpoint.AbsoluteUri, token)),
            SessionEntropy,
            System.Security.Cryptography.DataProtectionScope.CurrentUser);
        var temporary = WriteTemporary(SessionPath, bytes);
        try
        {
            // The full payload is written before it takes the session name, and any old session is
            // overwritten. The finally removes the temporary file if the move failed.
            File.Move(temporary, SessionPath, true);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    /// <summary>
    /// Once the file is gone, LoadToken returns null for every endpoint.
    /// </summary>
    public static void ClearToken() => File.Delete(SessionPath);

    private static string WriteTemporary(string path, byte[] payload)
    {
        // The random suffix keeps concurrent writers apart. Placing the file beside the target
        // keeps the move on the same volume.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temporary, payload);
        return temporary;
    }

    private sealed record SavedSession(string Endpoint, string Token);
}
