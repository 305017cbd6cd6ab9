namespace Cross_platform.Game.Gameplay;

/// <summary>The animation a character is playing.</summary>
public enum Anim
{
    Idle,
    Walk,
    Run,
    Jump,
    Fall,
    Land,
    Die,
    Melee,
    MeleeHeavy,
    Spin,
    Shoot,
    Cast,
    Summon,
    Hit,
    Cheer,
}

/// <summary>How a character fights, which picks its attack animations.</summary>
public enum CombatStyle
{
    OneHand,
    TwoHand,
    Ranged,
    Caster,
    Unarmed,
    Creature,
}

/// <summary>The marker shown over an NPC's head.</summary>
public enum NpcMarker : byte
{
    None,
    Vendor,
    InProgress,
    Available,
    TurnIn,
}
