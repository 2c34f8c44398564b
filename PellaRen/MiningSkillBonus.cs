using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    // Mining scales direct pickaxe damage with the player's pickaxe skill.

    internal static class MiningSkillBonus
    {
        // Bonus is a percentage of the BASE pickaxe damage, not a flat or cumulative addition:
        //   skill 0   -> +0.0% (no-op)
        //   skill 50  -> +Config.MiningPickaxeBonusAt100% * 0.5
        //   skill 100 -> +Config.MiningPickaxeBonusAt100%
        //   negative  -> a loss at the same proportion
        // The multiplier is clamped so extreme negative skill/config combinations can reduce
        // pickaxe damage, but cannot produce a negative gameplay value.
        private static float GetMiningPickaxeBonusMultiplier(float skillLevel)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // Turning the bonus off makes it a no-op. With settings missing, the defaults apply.
            if (settings != null && !settings.MiningBonusEnabled.Value)
                return 1f;

            // The level is clamped to ±100, so the bonus never exceeds the full fraction. Level 60
            // with 0.25 and a multiplier of 1 gives 1.15.
            float cappedSkillLevel = Mathf.Clamp(skillLevel, -100f, 100f);
            float configuredMultiplier = settings != null ? settings.MiningBonusMultiplier.Value : 1f;
            float fullBonusFraction = settings != null ? settings.MiningPickaxeBonusAt100.Value : ExtraSkillsConfig.DefaultMiningPickaxeBonusAt100;
            float finalBonusFraction = (cappedSkillLevel / 100f)
                                     * Mathf.Max(0f, fullBonusFraction)
                                     * Mathf.Max(0f, configuredMultiplier);

            // The floor keeps at least 5% of pickaxe damage. At level -100 with a full fraction of
            // 1, the result would otherwise be 0.
            return Mathf.Max(0.05f, 1f + finalBonusFraction);
        }

        private static void ApplyMiningPickaxeBonus(HitData hit)
        {
            if (hit == null || hit.m_damage.m_pickaxe <= 0f)
                return;

            float skillLevel = SkillHitUtil.GetPlayerSkillLevel(hit, Skills.SkillType.Pickaxes);
            float multiplier = GetMiningPickaxeBonusMultiplier(skillLevel);

            // An unchanged multiplier leaves the hit untouched.
            if (Mathf.Approximately(multiplier, 1f))
                return;

            // Direct pickaxe damage only.
            // Elemental, slash, pierce, blunt, and chop damage components remain untouched.
            hit.m_damage.m_pickaxe = Mathf.Max(0f, hit.m_damage.m_pickaxe * multiplier);
        }

        // Apply the scaled damage before vanilla handles the hit.

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.RPC_Damage))]
        private static class Destructible_RPC_Damage_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(HitData hit)
            {
                // The hit is changed in place before the game method reads it.
                MiningSkillBonus.ApplyMiningPickaxeBonus(hit);
            }
        }

        [HarmonyPatch(typeof(MineRock), nameof(MineRock.RPC_Hit))]
        private static class MineRock_RPC_Hit_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(HitData hit)
            {
                MiningSkillBonus.ApplyMiningPickaxeBonus(hit);
            }
        }

        [HarmonyPatch(typeof(MineRock5), nameof(MineRock5.RPC_Damage))]
        private static class MineRock5_RPC_Damage_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(HitData hit)
            {
                MiningSkillBonus.ApplyMiningPickaxeBonus(hit);
            }
        }
    }
}
