/*
 * Turns an ability definition into tooltip text. Stats gives one line of numbers, Effects gives
 * one sentence per effect, and Kind gives a short label. Each method reads only the AbilityDef it
 * is given and keeps no state, so they can be called in any order.
 */
using Cross_platform.Sim.Core;

namespace Cross_platform.Sim.Abilities;

/// <summary>The tooltip lines of an ability, written from its definition.</summary>
public static class AbilityText
{
    /// <summary>Range, mana, cooldown and cast time on one line, e.g. "20 m · 12 mana · 2.5 s cooldown · 0.3 s cast".</summary>
    public static string Stats(AbilityDef d)
    {
        var parts = new List<string>();
        // Fields that are zero or negative are left out, and "0.#" keeps at most one decimal, so a
        // range of 20 prints "20 m" and 2.5 prints "2.5 m".
        if (d.Range > 0) parts.Add($"{d.Range:0.#} m");
        if (d.ManaCost > 0) parts.Add($"{d.ManaCost:0} mana");
        if (d.Cooldown > 0) parts.Add($"{d.Cooldown:0.#} s cooldown");
        // The cast part is always present. Ticks are converted to seconds by dividing by the tick
        // rate, so 6 ticks at 20 ticks per second show as "0.3 s cast"; zero ticks give "instant".
        parts.Add(d.CastPointTicks > 0 ? $"{d.CastPointTicks / (float)SimConfig.TickRate:0.##} s cast" : "instant");
        return string.Join(" · ", parts);
    }

    /// <summary>One sentence per thing the ability does.</summary>
    public static IEnumerable<string> Effects(AbilityDef d)
    {
        // A wall projectile takes priority over Radius, and its width is twice the projectile
        // radius, so a radius of 1.5 reads "3 m wide". The ?. check means Projectile is non-null
        // on that branch.
        if (d.Damage > 0)
            yield return d.Projectile?.Kind == ProjectileKind.Wall
                ? $"Deals {d.Damage:0} damage along a {d.Projectile.Radius * 2f:0.#} m wide path"
                : d.Radius > 0
                    ? $"Deals {d.Damage:0} damage in a {d.Radius:0.#} m radius"
                    : $"Deals {d.Damage:0} damage";
        if (d.Delay > 0) yield return $"Lands {d.Delay:0.#} s after the cast";
        if (d.Heal > 0) yield return $"Restores {d.Heal:0} health";
        // A dash on a selected target reads as a rush; any other targeting uses Range as the
        // maximum distance.
        if (d.Effect == AbilityEffect.Dash)
            yield return d.Targeting == Targeting.SelectedTarget ? "Rushes to the target" : $"Dashes up to {d.Range:0.#} m";
        if (d.Effect == AbilityEffect.Cleanse) yield return "Removes stuns, roots and slows";
        string s = $"{d.StatusSeconds:0.#} s";
        // The P0 lines treat StatusValue as a fraction, so 0.3 prints as 30 percent. Shield treats
        // it as a plain damage amount. Any status not listed yields no sentence.
        string? status = d.Status switch
        {
            StatusType.Stun => $"Stuns for {s}",
            StatusType.Root => $"Roots in place for {s}",
            StatusType.Slow => $"Slows by {d.StatusValue:P0} for {s}",
            StatusType.Haste => $"Speeds up by {d.StatusValue:P0} for {s}",
            StatusType.Shield => $"Shields {d.StatusValue:0} damage for {s}",
            StatusType.Guard => $"Cuts damage taken by {d.StatusValue:P0} for {s}",
            StatusType.Lifesteal => $"Heals by {d.StatusValue:P0} of damage dealt for {s}",
            _ => null,
        };
        if (status != null) yield return status;
    }

    /// <summary>A short classification, e.g. "Skillshot · Projectile", "Ground AoE", "Self buff".</summary>
    public static string Kind(AbilityDef d)
    {
        // Basic attacks are classified first, and dashes come before targeting, so a dash with
        // Skillshot targeting is labelled "Movement".
        if (d.IsAttack) return d.Projectile != null ? "Basic attack · Ranged" : "Basic attack · Melee";
        if (d.Effect == AbilityEffect.Dash) return "Movement";
        return d.Targeting switch
        {
            Targeting.Skillshot => d.Projectile != null ? "Skillshot · Projectile" : "Skillshot",
            Targeting.GroundTarget => "Ground AoE",
            Targeting.SelfAoE => "Area around you",
            Targeting.Self => "Self buff",
            _ => d.Filter == TargetFilter.Friendly ? "Targeted · Ally" : "Targeted",
        };
    }
}
