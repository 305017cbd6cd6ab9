using Microsoft.Xna.Framework;

namespace Cross_platform.Game.Capture;

/// <summary>
/// Everything an interaction can reach in the game, and nothing more.
///
/// It is an interface so a scenario is compiled against this file alone and never
/// sees the game class itself.
///
/// Several calls take a world position rather than a unit or a screen control,
/// because that is how a player points at a thing.
/// </summary>
public interface ICaptureContext
{
    /// <summary>Teleport the local player to a world-space point.</summary>
    void PlacePlayer(Vector3 feet);

    /// <summary>Where the local player currently stands.</summary>
    Vector3 PlayerPosition { get; }

    /// <summary>The ground height at a point.</summary>
    float TerrainHeightAt(float x, float z);

    /// <summary>Put a creature of this general kind down at a point.</summary>
    void SpawnUnit(string kind, Vector3 feet);

    /// <summary>Remove every live unit within reach of a place.</summary>
    void ClearUnitsNear(Vector3 center, float radius);

    /// <summary>Target whatever is nearest to a point and set it attacking.</summary>
    void LockAndAttackNearest(Vector3 near);

    /// <summary>Aim an unreleased directional ability at a point, exactly as holding the key with the mouse moving does.</summary>
    void AimAbility(int slot, Vector3 aimPoint);

    /// <summary>Release an ability at a point.</summary>
    void CastAbility(int slot, Vector3 aimPoint);

    /// <summary>Put an item where the player can walk over it.</summary>
    void SpawnLoot(Vector3 at, string itemKey);

    /// <summary>Equip an item.</summary>
    void EquipItem(string itemKey);

    /// <summary>One steady press-and-release: the normal ability, with no aiming.</summary>
    void GamepadTap(int slot, Vector3 lookToward);

    /// <summary>Aim a directional ability with the stick for <paramref name="times"/>
    /// frames, standing still.</summary>
    void GamepadFlick(Vector2 stick, int times);

    /// <summary>Walk to the nearest NPC and converse. <paramref name="chooseOption"/> picks a reply by index; -1 leaves it open.</summary>
    void TalkToNearestNpc(int chooseOption = -1);

    /// <summary>Open a window directly, as the bar and the hotkeys both do.</summary>
    void OpenPanel(int index);

    /// <summary>
    /// Walk to a point with the click-to-move machinery.
    /// </summary>
    void ClickMove(Vector3 at);

    /// <summary>Inject quests exactly as states exist on the wire, and open the log.</summary>
    void PreviewQuests(params (string Id, int[] Progress)[] quests);

    /// <summary>Inject a party, the way the roster answer sends one.</summary>
    void PreviewParty(params (string Name, int Level, float HpFrac, bool Leader)[] members);

    /// <summary>Open the context menu for <paramref name="name"/>.</summary>
    void OpenPlayerMenu(string name);

    /// <summary>
    /// Put a trade straight on the books between the player and another party,
    /// and open the window onto it.
    /// </summary>
    void PreviewTrade();

    /// <summary>
    /// Clears any held keys or buttons so the next interaction starts from nothing pressed.
    /// </summary>
    void ResetInput();
    /// <summary>
    /// distance is the camera's distance, not a 0 to 1 fraction.
    /// </summary>
    void SetZoom(float distance);
    void ShowHelp(bool show);
}
