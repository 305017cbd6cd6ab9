// STAND-IN for the account service (the sign-in website that AccountApi talks to). The real service
// is not part of this project and is not rebuilt: this is a plain in-memory stand-in for tests and
// local play, bound to 127.0.0.1. Nothing survives a restart.
//
//   dotnet run --project stubs/AccountService -- --port P --world NAME=HOST:PORT ... [--account USER=PASSWORD ...]
//
// Routes as src/Net/Client/AccountApi.cs documents them. The plain rules of this stand-in:
// - Accounts: with --account, only those accounts sign in. Without any, an unknown account name is
//   made on its first sign-in with the password it came with; later sign-ins must match it.
// - Refresh tokens never expire and can be used again until /api/logout revokes them; every
//   /api/login and /api/ticket hands out a fresh one-time ticket that /api/redeem spends.
// - World list: each --world is listed as up (the operator's word; it is not probed), with protocol 9.
//   "online" is the number of accounts that redeemed a ticket and have not signed out since; the
//   stand-in cannot tell which world a ticket was redeemed at, so every world shows that count.

using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cross_platform.Accounts;

/// <summary>The in-memory account service: accounts, refresh tokens, one-time tickets, the world list.</summary>
public sealed class AccountService : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpListener _listener = new();
    private readonly List<(string Name, string Host, int Port)> _worlds;
    private readonly bool _openSignUp;
    private readonly Dictionary<string, (string Name, string Password)> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _refresh = new(), _tickets = new();
    private readonly HashSet<string> _inWorld = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _lock = new();

    /// <summary>Starts listening on http://127.0.0.1:port/.</summary>
    /// <param name="worlds">the worlds to list.</param>
    /// <param name="accounts">account and password pairs; none opens sign-up on first sign-in.</param>
    public AccountService(int port, IEnumerable<(string Name, string Host, int Port)> worlds,
                          IEnumerable<(string User, string Password)> accounts)
    {
        _worlds = worlds.ToList();
        foreach (var (user, password) in accounts) _accounts[user] = (user, password);
        _openSignUp = _accounts.Count == 0;
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(Serve);
    }

    /// <summary>The address to give AccountApi and WV_ACCOUNT_SERVICE.</summary>
    public string BaseUrl { get; }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; } // stopped
            try { Answer(ctx); }
            catch (Exception e) { Console.WriteLine("[Accounts] " + e.Message); }
            finally { ctx.Response.Close(); }
        }
    }

    private void Answer(HttpListenerContext ctx)
    {
        var req = ctx.Request;
        var route = req.Url!.AbsolutePath.TrimEnd('/');
        if (req.HttpMethod == "GET" && route is "/register" or "/forgot")
        {
            Html(ctx.Response, route == "/register"
                ? (_openSignUp ? "Sign in from the game with any new account name: the account is made then, with that password."
                               : "This stand-in only knows the accounts it was started with (--account).")
                : "This stand-in keeps passwords in memory only; restart it to start over.");
            return;
        }
        if (req.HttpMethod != "POST" || !route.StartsWith("/api/"))
        {
            Send(ctx.Response, 404, new { error = "No such page." });
            return;
        }
        Dictionary<string, string?>? body;
        try { body = JsonSerializer.Deserialize<Dictionary<string, string?>>(req.InputStream, Json); }
        catch (JsonException) { body = null; }
        string Field(string name) => body?.GetValueOrDefault(name) ?? "";
        var (status, answer) = route switch
        {
            "/api/login" => Login(Field("account").Trim(), Field("password")),
            "/api/ticket" => Ticket(Field("refreshToken")),
            "/api/logout" => Logout(Field("refreshToken")),
            "/api/redeem" => Redeem(Field("ticket")),
            _ => (404, new { error = "No such route." }),
        };
        Send(ctx.Response, status, answer);
    }

    private (int, object) Login(string account, string password)
    {
        lock (_lock)
        {
            if (account.Length > 0 && password.Length > 0 && _openSignUp && !_accounts.ContainsKey(account))
                _accounts[account] = (account, password);
            if (!_accounts.TryGetValue(account, out var known) || known.Password != password)
                return (401, new { error = "Wrong account or password." });
            var refresh = NewToken();
            _refresh[refresh] = known.Name;
            return (200, SignIn(known.Name, refresh));
        }
    }

    private (int, object) Ticket(string refreshToken)
    {
        lock (_lock)
            return _refresh.TryGetValue(refreshToken, out var account)
                ? (200, SignIn(account, refreshToken))
                : (401, new { error = "Your session has ended; sign in again." });
    }

    private (int, object) Logout(string refreshToken)
    {
        lock (_lock)
            if (_refresh.Remove(refreshToken, out var account) && !_refresh.ContainsValue(account))
                _inWorld.Remove(account);
        return (200, new { });
    }

    private (int, object) Redeem(string ticket)
    {
        lock (_lock)
        {
            if (!_tickets.Remove(ticket, out var account))
                return (401, new { error = "Unknown or spent ticket." });
            _inWorld.Add(account);
            return (200, new { account });
        }
    }

    /// <summary>A SignIn answer with a fresh one-time ticket; called under the lock.</summary>
    private object SignIn(string account, string refreshToken)
    {
        var ticket = NewToken();
        _tickets[ticket] = account;
        var worlds = _worlds.Select(w => new
        {
            name = w.Name, host = w.Host, port = w.Port, up = true, online = _inWorld.Count, protocol = 9,
        });
        return new { account, refreshToken, ticket, worlds };
    }

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static void Send(HttpListenerResponse response, int status, object body)
    {
        response.StatusCode = status;
        response.ContentType = "application/json";
        var bytes = JsonSerializer.SerializeToUtf8Bytes(body, Json);
        response.OutputStream.Write(bytes);
    }

    private static void Html(HttpListenerResponse response, string text)
    {
        response.ContentType = "text/html; charset=utf-8";
        response.OutputStream.Write(Encoding.UTF8.GetBytes(
            $"<!doctype html><title>Weather Veins account</title><p>{WebUtility.HtmlEncode(text)}</p>"));
    }

    public void Dispose() => _listener.Close();
}
