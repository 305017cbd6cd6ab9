using System.Numerics;
using Cross_platform.Sim.Core;
using Cross_platform.Sim.World;

namespace Cross_platform.Sim.Combat;

/// <summary>Who may fight whom: the faction, party, private-instance and zone rules.</summary>
public static class Hostility
{
    /// <summary>
    /// Whether b is hostile to a. Entities in different instances never meet; neutrals and party
    /// members never fight; players and monsters always do; two players only when both stand in
    /// an arena and neither in a safe zone.
    /// </summary>
    public static bool Evaluate(Faction aFaction, uint aParty, bool aPrivateInstance, Vector3 aPos,
        Faction bFaction, uint bParty, bool bPrivateInstance, Vector3 bPos, ZoneSet zones)
    {
        if (aPrivateInstance != bPrivateInstance) return false;
        if (aFaction == Faction.Neutral || bFaction == Faction.Neutral) return false;
        if (aParty != 0 && aParty == bParty) return false;
        if (aFaction == Faction.Player && bFaction == Faction.Player)
            return zones.IsIn(aPos, ZoneKind.Arena) && zones.IsIn(bPos, ZoneKind.Arena)
                && !zones.IsIn(aPos, ZoneKind.Safe) && !zones.IsIn(bPos, ZoneKind.Safe);
        return aFaction != bFaction;
    }
}
