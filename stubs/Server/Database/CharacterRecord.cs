// Part of the stand-in for the game's server (a plain stand-in, not the real server).
using System.Numerics;
using Cross_platform.Shared.Enums;

namespace Cross_platform.Server.Database;

/// <summary>One saved character: who it is and where it stands. The items, quests and guild
/// are in the other part of the class.</summary>
public sealed partial class CharacterRecord
{
    /// <summary>32 hex digits.</summary>
    public string Id { get; set; } = "";
    /// <summary>The owning account's name, as first signed in.</summary>
    public string Account { get; set; } = "";
    public string Name { get; set; } = "";
    public VocationId Vocation { get; set; }
    public byte Appearance { get; set; }
    public int Level { get; set; } = 1;
    /// <summary>XP into the current level.</summary>
    public int Xp { get; set; }
    public int Gold { get; set; }
    /// <summary>The map the character logged out on; "" before it first entered the world.</summary>
    public string MapName { get; set; } = "";
    /// <summary>Feet, where it logged out.</summary>
    public Vector3 Position { get; set; }
    /// <summary>When it last entered the world; DateTime.MinValue if never.</summary>
    public DateTime LastLogin { get; set; }
}
