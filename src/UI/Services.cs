using System;
using System.Collections.Generic;
using Cross_platform.Shared.DTOs;
using Cross_platform.Shared.Enums;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Cross_platform.Game.UI;

/// <summary>Character looks offered on the create screen.</summary>
public static class Appearance
{
    public const int Count = 12;
}

/// <summary>The account's characters, as the select and create screens see them.</summary>
public interface ICharacterService
{
    IReadOnlyList<CharacterSummaryDto> Characters { get; }
    event Action CharactersChanged;
    event Action<string> Error;
    /// <summary>
    /// The byte appearance should be below Appearance.Count.
    /// </summary>
    void Create(string name, VocationId cls, byte appearance);
    void Select(string characterId);
    /// <summary>
    /// Callers should check this before showing or calling Delete.
    /// </summary>
    bool CanDelete { get; }
    void Delete(string characterId);
}

/// <summary>Draws character and model previews for the menus.</summary>
public interface IPreviewRenderer
{
    void DrawPreview(Rectangle area, int appearance, VocationId cls, GameTime t);
    Texture2D RenderModel(string modelKey, Color tint, float dt);
}

/// <summary>What the map window needs from the loaded world.</summary>
public interface IWorldMap
{
    Texture2D MapTexture { get; }
    /// <summary>
    /// Maps a world position to texture coordinates on MapTexture.
    /// </summary>
    Vector2 ToUv(Vector3 world);
    /// <summary>
    /// The world length that the map texture spans.
    /// </summary>
    float MapMetres { get; }
    string ZoneName { get; }
    Vector3 PlayerPosition { get; }
    IReadOnlyList<MapPin> Pins();
}

/// <summary>The kind of a pin on the map.</summary>
public enum MapPinKind : byte
{
    Player,
    Party,
    Npc,
    QuestAvailable,
    QuestTurnIn,
    Vendor,
    Landmark,
    QuestArea,
    Resource,
    Dungeon,
    Loot,
}
