/*
 * Adds extra chop damage to hits on trees, logs and tree-type destructibles, scaled by the
 * attacker's woodcutting skill. Three Harmony prefixes run before each target's RPC_Damage and
 * hand the HitData to one shared helper. The helper changes the hit in place, so the game's own
 * damage code then sees the added chop. When Launch.Settings is null, the feature stays on and
 * built-in defaults apply.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class WoodcuttingVirtualChop
    {
        private static void TryAddVirtualChop(HitData hit)
        {
            if (hit == null) return;

            var cfg = Launch.Settings;
            if (cfg != null && !cfg.WoodcuttingVirtualChopEnabled.Value) return;

            var wood = SkillHitUtil.GetPlayerSkillLevel(hit, Skills.SkillType.WoodCutting);
            if (wood <= 0f) return;

            // With this setting on, which is the default, a hit that already carries chop damage
            // is left as it is.
            if ((cfg?.WoodcuttingVirtualChopOnlyIfNoChopDamage.Value ?? true) && hit.m_damage.m_chop > 0f) return;

            float level01 = Mathf.Clamp01(wood / 100f);
            float mul = cfg?.WoodcuttingVirtualChopMultiplier.Value ?? 1f;
            float maxAt100 = cfg?.WoodcuttingVirtualChopMaxConvertAt100.Value ?? 0.12f;

            // Example: skill 50, max 0.12 and multiplier 1 give 0.5 * 0.12 * 1 = 0.06, so a hit
            // with 40 total damage gains 2.4 chop; skill above 100 counts as 100.
            float convert = level01 * Mathf.Max(0f, maxAt100) * Mathf.Max(0f, mul);
            if (convert <= 0f) return;

            // Only these four damage types feed the conversion.
            float total = hit.m_damage.m_damage + hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce;
            if (total <= 0f) return;

            // Virtual chop = scales with ACTUAL damage dealt by tool/weapon.
            hit.m_damage.m_chop += total * convert;
        }

        internal static class Patches
        {
            [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
            private static class TreeBase_RPC_Damage_Patch
            {
                [HarmonyPrefix]
                private static void Prefix(HitData hit) => TryAddVirtualChop(hit);
            }

            [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
            private static class TreeLog_RPC_Damage_Patch
            {
                [HarmonyPrefix]
                private static void Prefix(HitData hit) => TryAddVirtualChop(hit);
            }

            [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
            private static class Destructible_RPC_Damage_Patch
            {
                [HarmonyPrefix]
                private static void Prefix(Destructible __instance, HitData hit)
                {
                    // Other destructible types are skipped, as is a null instance.
                    if (__instance == null || __instance.m_destructibleType != DestructibleType.Tree) return;
                    TryAddVirtualChop(hit);
                }
            }
        }
    }
}
