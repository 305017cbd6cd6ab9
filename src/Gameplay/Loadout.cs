using Cross_platform.Sim.Content;

namespace Cross_platform.Game.Gameplay;

/// <summary>equipment per model: the mesh parts to hide, the models to attach to
/// named slots, and the CombatStyle that picks the model's attack clip family</summary>
public sealed record Loadout(string[] Hide, (string slot, string model)[] Attach, CombatStyle Style)
{
    /// <summary>the plain look: hides nothing, attaches nothing.  a model missing
    /// from the table falls to this</summary>
    public static readonly Loadout None = new([], [], CombatStyle.Creature);
}

/// <summary>
/// Looks are matched case-insensitively, so a model key differing only in case still finds its
/// entry; a key missing from the table gets the creature style and an empty look.
/// </summary>
public static class Loadouts
{
    /// <summary>model path → look.  the adventurers hide the pack's loose props,
    /// the skeletons attach their weapons to the hand slots</summary>
    static readonly Dictionary<string, Loadout> Table = new(StringComparer.OrdinalIgnoreCase)
    {
        ["adventurers/Knight"]         = new(["1H_Sword_Offhand", "Badge_Shield", "Rectangle_Shield", "Spike_Shield", "2H_Sword"], [], CombatStyle.OneHand),
        ["adventurers/Barbarian"]      = new(["1H_Axe_Offhand", "Barbarian_Round_Shield", "1H_Axe", "Mug"], [], CombatStyle.TwoHand),
        ["adventurers/Rogue"]          = new(["Knife_Offhand", "1H_Crossbow", "Knife", "Throwable"], [], CombatStyle.Ranged),
        ["adventurers/Rogue_Hooded"]   = new(["Knife_Offhand", "1H_Crossbow", "Knife", "Throwable"], [], CombatStyle.Ranged),
        ["adventurers/Mage"]           = new(["Spellbook", "Spellbook_open", "1H_Wand"], [], CombatStyle.Caster),
        ["adventurers/Mage@mystic"]    = new(["Spellbook", "2H_Staff", "Mage_Hat"], [], CombatStyle.Caster),
        ["skeletons/Skeleton_Minion"]  = new([], [("handslot.r", "skeletons/Skeleton_Blade")], CombatStyle.OneHand),
        ["skeletons/Skeleton_Warrior"] = new([], [("handslot.r", "skeletons/Skeleton_Axe"), ("handslot.l", "skeletons/Skeleton_Shield_Small_A")], CombatStyle.OneHand),
        ["skeletons/Skeleton_Rogue"]   = new([], [("handslot.r", "skeletons/Skeleton_Crossbow")], CombatStyle.Ranged),
        ["skeletons/Skeleton_Mage"]    = new([], [("handslot.r", "skeletons/Skeleton_Staff")], CombatStyle.Caster),
    };

    /// <summary>the look for a model; a model missing from the table gets
    /// <see cref="Loadout.None"/></summary>
    public static Loadout For(string model)
        => Table.TryGetValue(model, out Loadout look) ? look : Loadout.None;

    /// <summary>the weapon model a WeaponKind fits.  null for the kinds that have none</summary>
    public static string WeaponModel(WeaponKind kind) => kind switch
    {
        WeaponKind.SwordOneHand => "adventurers/sword_1handed",
        WeaponKind.SwordTwoHand => "adventurers/sword_2handed",
        WeaponKind.AxeTwoHand   => "adventurers/axe_2handed",
        WeaponKind.Dagger       => "adventurers/dagger",
        WeaponKind.BowOneHand   => "adventurers/crossbow_1handed",
        WeaponKind.Staff        => "adventurers/staff",
        WeaponKind.Wand         => "adventurers/wand",
        _ => null,
    };

    /// <summary>every weapon model any WeaponKind maps to</summary>
    public static IEnumerable<string> WeaponModels
    {
        // Kinds that map to no model (null) are skipped, so callers get only real paths; the order
        // follows the enum's declared values.
        get { foreach (WeaponKind kind in Enum.GetValues<WeaponKind>()) { var m = WeaponModel(kind); if (m != null) yield return m; } }
    }

    /// <summary>the clip family a weapon is swung with — two-handers chop, the
    /// crossbow shoots, staff and wand cast, everything else is one-handed</summary>
    static CombatStyle StyleFor(WeaponKind kind) => kind switch
    {
        WeaponKind.SwordTwoHand or WeaponKind.AxeTwoHand => CombatStyle.TwoHand,
        WeaponKind.BowOneHand                            => CombatStyle.Ranged,
        WeaponKind.Staff or WeaponKind.Wand              => CombatStyle.Caster,
        _ => CombatStyle.OneHand,
    };

    /// <summary>the model's look with the equipped weapon item in hand (0 barehanded).
    /// an adventurer holding a weapon hides every bundled prop and attaches the
    /// weapon model to the right hand slot; anything else keeps its plain look</summary>
    public static Loadout For(string model, ushort weaponItem)
    {
        // The plain look is the fallback for every early return below, so barehanded, unknown
        // items and non-adventurers all keep their table entry unchanged.
        Loadout baseline = For(model);
        if (weaponItem == 0) return baseline;
        // Items.Get may yield null for an unknown id; the test below turns that into the
        // barehanded case rather than a failure.
        ItemDef def = Items.Get(weaponItem);
        string weapon = def != null && def.Weapon != WeaponKind.None
            ? WeaponModel(def.Weapon) : null;
        if (weapon == null) return baseline;
        // Only models under the adventurers folder carry the bundled props listed below, so any
        // other model keeps its own attached weapons.
        if (!model.StartsWith("adventurers/", StringComparison.OrdinalIgnoreCase))
            return baseline;                       // enemies don't take gear
        // A set merges the baseline hides with the bundled list without duplicates, e.g. the
        // Knight's "2H_Sword" appears in both but is hidden once.
        HashSet<string> hide = new(baseline.Hide, StringComparer.OrdinalIgnoreCase);
        foreach (string m in BundledWeapons) hide.Add(m);
        // The table's attachments are dropped: the equipped weapon is the only attachment, and the
        // style comes from the weapon, not from the model entry.
        return new Loadout([.. hide], [("handslot.r", weapon)], StyleFor(def.Weapon));
    }

    /// <summary>the weapon and prop meshes the adventurer models carry built in —
    /// all hidden once an equipped weapon is attached instead</summary>
    static readonly string[] BundledWeapons =
    [
        "1H_Sword", "1H_Sword_Offhand", "2H_Sword",
        "1H_Axe", "1H_Axe_Offhand", "2H_Axe",
        "1H_Crossbow", "2H_Crossbow",
        "Knife", "Knife_Offhand", "Throwable",
        "1H_Wand", "2H_Staff", "Spellbook", "Spellbook_open", "Mug",
    ];
}
