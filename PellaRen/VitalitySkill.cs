/*
 * Gives the vitality skill a health bonus and awards it XP from eating and from waking up. Food XP
 * is proportional to the food's health value and capped per meal. Sleep XP is granted when the
 * player goes from sleeping to awake, limited by a cooldown held in a static timestamp that
 * ResetRuntimeState clears.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    public sealed class VitalitySkill : BaseSkill
    {
        private static VitalitySkill _instance;
        public static VitalitySkill Instance => _instance ?? (_instance = new VitalitySkill());
        private VitalitySkill() : base(15001, "vitalityskill", "vitality") { }

        internal static void ResetRuntimeState()
        {
            s_lastSleepAward = float.NegativeInfinity;
        }

        /// <summary>
        /// Returns 0 without a player or when the skill is disabled. Otherwise it multiplies the
        /// skill's signed factor by the configured bonus at level 100 and by the skill effect
        /// multiplier.
        /// </summary>
        internal static float GetBonusHp(Player p)
        {
            if (p == null || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
            ExtraSkillsConfig config = BesRuntime.Settings;
            float maxBonus = config != null ? config.VitalityHealthBonusAt100.Value : ExtraSkillsConfig.DefaultVitalityHealthBonusAt100;
            return SkillRuntime.SignedFactor(p, Instance.SkillType) * maxBonus
                * BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
        }

        private static void AwardFood(Player p, float value)
        {
            if (!SkillRuntime.IsLocal(p) || value <= 0f) return;
            ExtraSkillsConfig config = BesRuntime.Settings;
            // For example, a food health value of 20 with 0.5 XP per health gives 10 XP, which is
            // then capped by the per-eat maximum.
            float xp = value * (config != null ? config.VitalityFoodXpPerHealth.Value : ExtraSkillsConfig.DefaultVitalityFoodXpPerHealth);
            xp = Mathf.Min(xp, config != null ? config.VitalityMaxFoodXpPerEat.Value : ExtraSkillsConfig.DefaultVitalityMaxFoodXpPerEat);
            SkillXpRouter.Raise(p, Instance.SkillType, xp, "Vitality food");
        }

        [HarmonyPatch(typeof(Player), "EatFood")]
        private static class EatPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // XP is given only when EatFood reports success.
                if (__result && item != null && item.m_shared != null)
                    AwardFood(__instance, item.m_shared.m_food);
            }
        }

        /// <summary>
        /// Starts at negative infinity so the first wake passes any finite cooldown.
        /// </summary>
        private static float s_lastSleepAward = float.NegativeInfinity;

        [HarmonyPatch(typeof(Player), "SetSleeping")]
        private static class SleepPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, out bool __state)
            {
                __state = __instance != null && __instance.IsSleeping();
            }

            [HarmonyPostfix]
            private static void Postfix(Player __instance, bool sleep, bool __state)
            {
                // Only counts as a wake if the player was sleeping, the call asked to stop
                // sleeping, and the player is no longer asleep.
                if (!SkillRuntime.IsLocal(__instance) || !__state || sleep || __instance.IsSleeping()) return;

                ExtraSkillsConfig config = BesRuntime.Settings;
                float cooldown = config != null
                    ? config.VitalitySleepAwardCooldownSeconds.Value
                    : ExtraSkillsConfig.DefaultVitalitySleepAwardCooldownSeconds;
                // With a cooldown of 300, a last award at 1000 and a wake at 1200, the gap of 200
                // is too short and no XP is given.
                if (UnityEngine.Time.time - s_lastSleepAward < cooldown) return;
                s_lastSleepAward = UnityEngine.Time.time;
                SkillXpRouter.Raise(__instance, Instance.SkillType,
                    config != null ? config.VitalitySleepXpPerWake.Value : ExtraSkillsConfig.DefaultVitalitySleepXpPerWake,
                    "Vitality sleep");
            }
        }
    }
}
