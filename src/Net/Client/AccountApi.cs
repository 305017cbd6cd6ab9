// The account service's HTTP routes, as AccountApi calls them. Bodies are JSON with camelCase
// names; every error answer may carry {"error": "text for the player"}.
//
//   POST {BaseUrl}/api/login   {"account": "...", "password": "..."}
//        200 -> SignIn: {"account", "refreshToken", "ticket", "worlds": [World...]}
//        401 -> wrong account or password
//   POST {BaseUrl}/api/ticket  {"refreshToken": "..."}
//        200 -> SignIn with a new one-time ticket (and the refresh token to keep, which may be new)
//        401 -> the refresh token is dead (expired, revoked or logged out)
//   POST {BaseUrl}/api/logout  {"refreshToken": "..."}
//        200 or 204 -> the refresh token is revoked
//   POST {BaseUrl}/api/redeem  {"ticket": "..."}        (called by world servers, not by the game)
//        200 -> {"account": "..."}; the ticket is spent
//        401 -> unknown or spent ticket
//   GET  {BaseUrl}/register, {BaseUrl}/forgot           (HTML pages opened in the browser)
//
// World: {"name", "host", "port", "up", "online", "protocol"}: a game server (UDP) and how it is.

using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Cross_platform.Net.Client;

/// <summary>
/// The HTTP client of the account service: sign in, trade a refresh token for a game ticket, log
/// out, and list the worlds. Its tasks never fault: every failure comes back as a Result with an
/// Error for the player, and Unauthorized set when the service refused the credentials (401/403).
/// </summary>
public sealed class AccountApi : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <param name="baseUrl">the service's address; https:// is assumed when no scheme is given.</param>
    public AccountApi(string baseUrl)
    {
        var url = baseUrl.Trim().TrimEnd('/');
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;
        BaseUrl = url;
    }

    /// <summary>The service's address: with a scheme, without a trailing slash.</summary>
    public string BaseUrl { get; }

    /// <summary>The web page where an account is made.</summary>
    public string RegisterUrl => BaseUrl + "/register";

    /// <summary>The web page that resets a forgotten password.</summary>
    public string ForgotUrl => BaseUrl + "/forgot";

    public Task<Result<SignIn>> LoginAsync(string account, string password) =>
        PostAsync<SignIn>("/api/login", new { account, password });

    /// <summary>Redeems the refresh token for a new SignIn with a fresh one-time ticket.</summary>
    public Task<Result<SignIn>> TicketAsync(string refreshToken) =>
        PostAsync<SignIn>("/api/ticket", new { refreshToken });

    /// <summary>Revokes the refresh token; the outcome does not matter to the caller.</summary>
    public Task LogoutAsync(string refreshToken) => PostAsync<object>("/api/logout", new { refreshToken });

    private async Task<Result<T>> PostAsync<T>(string route, object body) where T : class
    {
        try
        {
            using var response = await _http.PostAsJsonAsync(BaseUrl + route, body, Json).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return Result<T>.Fail(await ErrorText(response).ConfigureAwait(false)
                    ?? "The account server refused the sign-in.", unauthorized: true);
            if (!response.IsSuccessStatusCode)
                return Result<T>.Fail(await ErrorText(response).ConfigureAwait(false)
                    ?? $"The account server answered {(int)response.StatusCode} ({response.ReasonPhrase}).");
            if (typeof(T) == typeof(object))
                return Result<T>.Ok((T)new object());
            var value = await response.Content.ReadFromJsonAsync<T>(Json).ConfigureAwait(false);
            return value is null ? Result<T>.Fail("The account server sent an empty answer.") : Result<T>.Ok(value);
        }
        catch (TaskCanceledException)
        {
            return Result<T>.Fail("The account server did not answer in time.");
        }
        catch (HttpRequestException e)
        {
            return Result<T>.Fail("Could not reach the account server (" + e.Message + ").");
        }
        catch (Exception e) when (e is JsonException or NotSupportedException)
        {
            return Result<T>.Fail("The account server sent an answer this game cannot read.");
        }
        catch (Exception e)
        {
            return Result<T>.Fail("Could not reach the account server (" + e.Message + ").");
        }
    }

    /// <summary>The "error" text of an error answer, if it has one.</summary>
    private static async Task<string?> ErrorText(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<ErrorBody>(Json).ConfigureAwait(false);
            return string.IsNullOrWhiteSpace(body?.Error) ? null : body.Error;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public void Dispose() => _http.Dispose();

    private sealed class ErrorBody
    {
        public string? Error { get; set; }
    }

    /// <summary>What a call came to: a Value, or an Error for the player.</summary>
    public sealed class Result<T> where T : class
    {
        private Result(T? value, string error, bool unauthorized)
        {
            Value = value;
            Error = error;
            Unauthorized = unauthorized;
        }

        /// <summary>Null on failure.</summary>
        public T? Value { get; }

        /// <summary>"" on success.</summary>
        public string Error { get; }

        /// <summary>The service refused the credentials: the refresh token (or password) is dead.</summary>
        public bool Unauthorized { get; }

        public static Result<T> Ok(T value) => new(value, "", false);
        public static Result<T> Fail(string error, bool unauthorized = false) => new(null, error, unauthorized);
    }

    /// <summary>A signed-in account: its tokens and the worlds it may join.</summary>
    public sealed class SignIn
    {
        /// <summary>The canonical account name.</summary>
        public string Account { get; set; } = "";
        /// <summary>Trades for new tickets later (TicketAsync); kept when "remember me" is on.</summary>
        public string RefreshToken { get; set; } = "";
        /// <summary>A one-time ticket for GameClient.LoginWithTicket; "" once handed over.</summary>
        public string Ticket { get; set; } = "";
        public List<World> Worlds { get; set; } = new();
    }

    /// <summary>A game server the account may join.</summary>
    public sealed class World
    {
        public string Name { get; set; } = "";
        public string Host { get; set; } = "";
        public int Port { get; set; }
        public bool Up { get; set; }
        /// <summary>Players online now.</summary>
        public int Online { get; set; }
        /// <summary>The wire protocol version it speaks (GameVersion.Protocol).</summary>
        public int Protocol { get; set; }
    }
}
