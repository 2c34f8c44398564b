/*
 * Gives non-pickaxe player hits on rocks and destructibles a chance to also deal pickaxe damage,
 * scaled by the attacker's Pickaxes level. Three Harmony prefixes feed the incoming HitData to
 * Apply, which edits it in place before the game's damage handler reads it.
 */
namespace PellaRen;

internal static class ImprovisedMining
{
    [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
    private static class MineRockPatch
    {
        /// <summary>
        /// Priority.Last orders this prefix after other prefixes on the same method, so it sees
        /// hits those prefixes have already changed.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static void Prefix(HitData hit) => Apply(hit);
    }

    [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
    private static class MineRock5Patch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static void Prefix(HitData hit) => Apply(hit);
    }

    [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
    private static class DestructiblePatch
    {
        [HarmonyPriority(Priority.Last)]
        [HarmonyPrefix]
        private static void Prefix(HitData hit) => Apply(hit);
    }

    private static void Apply(HitData hit)
    {
        ExtraSkillsConfig? config = BesRuntime.Settings;
        // Hits that already carry pickaxe damage are left alone, so real pickaxe swings are never
        // boosted.
        if (config is not { ImprovisedMiningEnabled.Value: true } || hit is null || hit.m_damage.m_pickaxe > 0f)
            return;

        Character? attacker = hit.GetAttacker();
        // Bow, crossbow, elemental and blood magic hits are excluded, so only other player attacks
        // qualify.
        if (attacker is not Player player || hit.m_skill is Skills.SkillType.Bows or Skills.SkillType.Crossbows or Skills.SkillType.ElementalMagic or Skills.SkillType.BloodMagic)
            return;

        // Only generic, blunt, slash and pierce damage count; a hit with purely elemental damage
        // is skipped.
        float rawDamage = hit.m_damage.m_damage + hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
        if (rawDamage <= 0f)
            return;

        // Pickaxes level 50 gives 0.5; levels above 100 are capped at 1.
        float mining = Mathf.Clamp01(SkillRuntime.GetLevel(player, Skills.SkillType.Pickaxes, false) / 100f);
        // For example, ChanceAt100 0.4 at level 25 gives 0.1, so about one qualifying hit in ten
        // succeeds.
        float chance = config.ImprovisedMiningChanceAt100.Value * mining;
        if (chance <= 0f || Random.value > chance)
            return;

        // A negative configured damage is treated as zero, so a successful roll never lowers
        // pickaxe damage.
        hit.m_damage.m_pickaxe += Mathf.Max(0f, config.ImprovisedMiningPickaxeDamage.Value);
    }
}
