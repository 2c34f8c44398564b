/*
 * Adjusts chop damage on hits to trees, logs and tree-type destructibles according to the
 * attacker's woodcutting level. The prefixes run at last priority, so
 * ApplyUnifiedWoodcuttingPipeline sees the hit after prefixes of higher priority. It first scales
 * existing chop damage by a level-based multiplier. Then, for a positive skill, it may turn part
 * of the hit's other physical damage into extra chop.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class WoodcuttingSkillBonus
    {
        /// <summary>
        /// Returns 1 when the bonus is disabled; missing settings use a multiplier of 1 and the
        /// default bonus. With level 50, bonus 0.5 and multiplier 1, the result is 1 + 0.5 × 0.5 =
        /// 1.25. Negative levels reduce it down to a floor of 0.05, so level −100 with bonus 2
        /// gives −1, raised to 0.05.
        /// </summary>
        private static float GetDirectChopMultiplier(float skillLevel)
        {
            ExtraSkillsConfig cfg = BesRuntime.Settings;
            if (cfg != null && !cfg.WoodcuttingBonusEnabled.Value) return 1f;
            float norm = Mathf.Clamp(skillLevel / 100f, -1f, 1f);
            float multiplier = cfg != null ? cfg.WoodcuttingBonusMultiplier.Value : 1f;
            float bonusAt100 = cfg != null ? cfg.WoodcuttingChopBonusAt100.Value : ExtraSkillsConfig.DefaultWoodcuttingChopBonusAt100;
            return Mathf.Max(0.05f, 1f + norm * Mathf.Max(0f, bonusAt100) * Mathf.Max(0f, multiplier));
        }

        private static void ApplyUnifiedWoodcuttingPipeline(HitData hit)
        {
            if (hit == null) return;

            ExtraSkillsConfig cfg = BesRuntime.Settings;
            float skill = SkillHitUtil.GetPlayerSkillLevel(hit, Skills.SkillType.WoodCutting);
            float origChop = hit.m_damage.m_chop;

            float minChop = cfg != null ? cfg.WoodcuttingMinChopToConsider.Value : ExtraSkillsConfig.DefaultWoodcuttingMinChopToConsider;
            // Chop at or below the threshold, with a negative threshold treated as 0, is left
            // unscaled.
            bool hadChopDamage = origChop > Mathf.Max(0f, minChop);

            if (hadChopDamage)
            {
                // Actual chop damage is never bypassable by a virtual-chop rule.
                float multiplier = GetDirectChopMultiplier(skill);
                if (!Mathf.Approximately(multiplier, 1f))
                    hit.m_damage.m_chop = Mathf.Max(0f, hit.m_damage.m_chop * multiplier);
            }

            if (skill <= 0f) return;
            if (cfg != null && !cfg.WoodcuttingVirtualChopEnabled.Value) return;
                // Without settings the only-if-no-chop rule applies. The check uses the original
                // chop, so even chop below the scaling threshold blocks conversion.
                if ((cfg == null || cfg.WoodcuttingVirtualChopOnlyIfNoChopDamage.Value) && origChop > 0f) return;

            float maxConvert = cfg != null ? cfg.WoodcuttingVirtualChopMaxConvertAt100.Value : ExtraSkillsConfig.DefaultWoodcuttingVirtualChopMaxConvertAt100;
            float virtualMul = cfg != null ? cfg.WoodcuttingVirtualChopMultiplier.Value : 1f;
            // With level 50, max convert 0.4 and multiplier 1, the factor is 0.2; 30 slash plus 10
            // blunt then adds 8 chop.
            float factor = Mathf.Clamp01(skill / 100f) * Mathf.Max(0f, maxConvert) * Mathf.Max(0f, virtualMul);
            if (factor <= 0f) return;

            float sourceOtherDamage = hit.m_damage.m_damage
                                    + hit.m_damage.m_blunt
                                    + hit.m_damage.m_slash
                                    + hit.m_damage.m_pierce;
            if (sourceOtherDamage <= 0f) return;

            hit.m_damage.m_chop += sourceOtherDamage * factor;
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class TreeBase_RPC_Damage_Patch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit) => ApplyUnifiedWoodcuttingPipeline(hit);
        }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        private static class TreeLog_RPC_Damage_Patch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(HitData hit) => ApplyUnifiedWoodcuttingPipeline(hit);
        }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Destructible_RPC_Damage_Patch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.Last)]
            private static void Prefix(Destructible __instance, HitData hit)
            {
                // Only destructibles of tree type go through the pipeline.
                if (__instance == null || __instance.m_destructibleType != DestructibleType.Tree) return;
                ApplyUnifiedWoodcuttingPipeline(hit);
            }
        }
    }
}
