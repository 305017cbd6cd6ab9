// STAND-IN for the account service: the command line of the in-memory stand-in (see AccountService.cs).
//   --port P                  listen on http://127.0.0.1:P/ (8080 by default)
//   --world NAME=HOST:PORT    a world to list (repeatable)
//   --account USER=PASSWORD   an account that may sign in (repeatable); none: made on first sign-in

using Cross_platform.Accounts;

var port = 8080;
var worlds = new List<(string, string, int)>();
var accounts = new List<(string, string)>();
for (var i = 0; i < args.Length; i += 2)
{
    var value = i + 1 < args.Length ? args[i + 1] : "";
    switch (args[i])
    {
        case "--port" when int.TryParse(value, out var p):
            port = p;
            break;
        case "--world" when value.Split('=', 2) is [var name, var address]
                            && address.LastIndexOf(':') is > 0 and var colon
                            && int.TryParse(address[(colon + 1)..], out var worldPort):
            worlds.Add((name, address[..colon], worldPort));
            break;
        case "--account" when value.Split('=', 2) is [var user, var password]:
            accounts.Add((user, password));
            break;
        default:
            Console.Error.WriteLine($"unknown or malformed argument: {args[i]} {value}");
            return 2;
    }
}

using var service = new AccountService(port, worlds, accounts);
Console.WriteLine($"[Accounts] stand-in listening on {service.BaseUrl} with {worlds.Count} world(s); "
                  + (accounts.Count > 0 ? $"{accounts.Count} account(s)" : "accounts made on first sign-in"));
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
AppDomain.CurrentDomain.ProcessExit += (_, _) => stop.TrySetResult();
await stop.Task;
return 0;
