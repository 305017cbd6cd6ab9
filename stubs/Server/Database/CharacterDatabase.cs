// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Text.Json;

namespace Cross_platform.Server.Database;

/// <summary>An account: its name as first signed in and its password hash ("" for accounts
/// that only sign in with tickets from the account service).</summary>
public sealed class AccountRecord
{
    public string Name { get; set; } = "";
    public string PasswordHash { get; set; } = "";
}

/// <summary>What the database file holds: accounts (keyed by lower-case name) and characters.</summary>
public sealed partial class DatabaseFile
{
    public Dictionary<string, AccountRecord> Accounts { get; set; } = new();
    public List<CharacterRecord> Characters { get; set; } = new();
}

/// <summary>
/// The accounts and characters of a host, kept in one JSON file in the data directory. It reads
/// the file when made and writes nothing until <see cref="Save"/>.
/// </summary>
public sealed class CharacterDatabase
{
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true, IncludeFields = true };
    private readonly string _path;

    /// <summary>Loads <c>characters.json</c> from <paramref name="dataDirectory"/>, if there is one.</summary>
    public CharacterDatabase(string dataDirectory)
    {
        _path = Path.Combine(dataDirectory, "characters.json");
        if (File.Exists(_path))
            Data = JsonSerializer.Deserialize<DatabaseFile>(File.ReadAllText(_path), Json) ?? new();
    }

    /// <summary>Everything held; change it on the host's thread, then Save.</summary>
    public DatabaseFile Data { get; } = new();

    /// <summary>The account with that name (any case), or null.</summary>
    public AccountRecord? FindAccount(string name) => Data.Accounts.GetValueOrDefault(name.ToLowerInvariant());

    /// <summary>Adds an account; the name must be free.</summary>
    public AccountRecord AddAccount(string name, string passwordHash)
    {
        var a = new AccountRecord { Name = name, PasswordHash = passwordHash };
        Data.Accounts[name.ToLowerInvariant()] = a;
        return a;
    }

    /// <summary>The account's characters, oldest first.</summary>
    public IEnumerable<CharacterRecord> CharactersOf(string account) =>
        Data.Characters.Where(c => string.Equals(c.Account, account, StringComparison.OrdinalIgnoreCase));

    /// <summary>The character with that id, or null.</summary>
    public CharacterRecord? FindCharacter(string id) => Data.Characters.FirstOrDefault(c => c.Id == id);

    /// <summary>The character with that name (any case), or null.</summary>
    public CharacterRecord? FindByName(string name) =>
        Data.Characters.FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes the file whole (through a temporary file, so a crash leaves the old one).</summary>
    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(Data, Json));
        File.Move(tmp, _path, overwrite: true);
    }
}
