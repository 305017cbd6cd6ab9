using System;
using System.Net.Http;
using Cross_platform.Game.UI;
using Cross_platform.Game.UI.Screens;
using Cross_platform.Net.Client;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Game.App;

/// <summary>
/// Drives one full online round trip without human input: talk to the website,
/// pick a world off its server browser, take a character on the world's own
/// roster, step into the world, come back out to the main menu, and back in on
/// the refresh token.
///
/// It is polled by the game loop and defers to the menu's own back action, so it
/// never runs down a different control path than a player's mouse would.
/// </summary>
public sealed class OnlineSelfTest
{
    /// <summary>
    /// Set once the test has finished either way; Update does nothing after that, so a finished run
    /// never restarts on its own.
    /// </summary>
    public bool Done { get; private set; }
    public bool Passed { get; private set; }

    private readonly MenuFlow _menu;
    private readonly Func<bool> _inWorld;
    private readonly AccountApi _api;
    private readonly string _account;
    private readonly string _password;

    private System.Threading.Tasks.Task<AccountApi.Result<AccountApi.SignIn>> _login;
    private AccountApi.SignIn _signIn;
    private AccountApi.World _world;
    /// <summary>
    /// 0 waits for the main menu, 1 waits on the sign-in, 2 picks or makes a character, 3 waits to
    /// be in the world, 4 waits to be back at the main menu.
    /// </summary>
    private int _step;
    private int _entries;
    /// <summary>
    /// _t is the total seconds polled so far; _stepStart is _t when the current step began, so each
    /// step gets its own 30-second budget.
    /// </summary>
    private double _t, _stepStart;

    public OnlineSelfTest(MenuFlow menu, Func<bool> inWorld, string url,
                          string account, string password)
    {
        _menu = menu;
        _inWorld = inWorld;
        _account = account;
        _password = password;
        _api = new AccountApi(url);
    }

    /// <summary>
    /// Moves to the following step and restarts that step's timeout clock.
    /// </summary>
    private void Next()
    {
        _step++;
        _stepStart = _t;
    }

    private void Fail(string why)
    {
        Console.WriteLine("[OnlineTest] FAIL (step " + _step + "): " + why);
        Done = true;
    }

    public void Update(double dt)
    {
        if (Done) return;
        _t += dt;
        // The limit is per step, not for the whole run: a run with five steps of 20 seconds each
        // still passes.
        if (_t - _stepStart > 30)
        {
            Fail("timed out");
            return;
        }

        switch (_step)
        {
            case 0:
                // From the main menu, before anything can move on its own.
                if (_menu.TopScreen is MainMenuScreen)
                {
                    // Only started once; step 1 polls the task rather than awaiting it, so the
                    // game loop is never blocked.
                    _login = _api.LoginAsync(_account, _password);
                    Next();
                }
                break;

            case 1:
                if (_login is { IsCompleted: true })
                {
                    // Reading Result here cannot block, because the task is already known to be
                    // complete.
                    var r = _login.Result;
                    if (r.Value is not { } s)
                    {
                        Fail("website sign-in: " + r.Error);
                        return;
                    }
                    _signIn = s;
                    // Takes the first world on the list that is up; List.Find gives null when none
                    // is, which is caught just below.
                    _world = s.Worlds.Find(w => w.Up);
                    if (_world == null)
                    {
                        Fail("no open world on the list");
                        return;
                    }
                    Console.WriteLine($"[OnlineTest] signed in as {s.Account}; joining {_world.Name} at {_world.Host}:{_world.Port}");
                    // Join sets the step to 2 itself, so Next is not called here.
                    Join(s.Ticket);
                }
                break;

            case 2:
                if (_menu.TopScreen is CharacterSelectScreen or CharacterCreateScreen
                    && _menu.Characters is { } ch)
                {
                    if (ch.Characters.Count == 0)
                    {
                        // The step stays at 2 after asking for a character; the next poll sees it
                        // on the roster and enters with it.
                        ch.Create("Onliner", VocationId.Mystic, 0);
                    }
                    else
                    {
                        _menu.EnterWorld(ch.Characters[0]);
                        Next();
                    }
                }
                break;

            case 3:
                if (_inWorld())
                {
                    _entries++;
                    Console.WriteLine($"[OnlineTest] in the world (entry {_entries})");
                    _menu.RequestBackToMainMenu();
                    Next();
                }
                break;

            case 4:
                if (_menu.TopScreen is MainMenuScreen && !_inWorld())
                {
                    // Two entries are needed: the first on the website's ticket, the second on the
                    // refresh token alone.
                    if (_entries >= 2)
                    {
                        Passed = true;
                        Done = true;
                        Console.WriteLine("[OnlineTest] PASS");
                    }
                    else
                    {
                        // Back in on the refresh token alone.
                        Join(null);
                    }
                }
                break;
        }
    }

    /// <summary>
    /// A null ticket makes the session rely on the refresh token. Setting _step directly lets both
    /// the first join and the rejoin land on step 2.
    /// </summary>
    private void Join(string ticket)
    {
        _menu.RequestJoinOnline(_world.Host, _world.Port, new MenuFlow.OnlineSession
        {
            Api = _api,
            RefreshToken = _signIn.RefreshToken,
            Account = _signIn.Account,
            Ticket = ticket,
        });
        _step = 2;
        _stepStart = _t;
    }
}
