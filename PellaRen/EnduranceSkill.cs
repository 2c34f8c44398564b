/*
 * Trains Endurance from stamina spent by the local player, counted in whole depletion cycles
 * rather than per spend. The Harmony patch on Player.RPC_UseStamina reads stamina before and after
 * each call and passes the drop to Observe. Observe arms a cycle when a spend starts at or above
 * the rearm fraction of max stamina. While armed, it adds up every spend, and when stamina ends at
 * or below the trigger fraction it grants one capped XP award and disarms. GetBonusStamina turns
 * the skill into extra stamina, and all cycle state is static and cleared by ResetRuntimeState.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    // Endurance: stamina spender-side training.
    public sealed class EnduranceSkill : BaseSkill
    {
        private static EnduranceSkill _instance;
        /// <summary>
        /// s_armed is set once a cycle has started from high stamina; s_spent is the stamina
        /// drained since that moment.
        /// </summary>
        private static bool s_armed;
        private static float s_spent;

        /// <summary>
        /// Max stamina is cached for one player for 0.2 s of unscaled time, so a burst of spends
        /// reuses one GetMaxStamina call.
        /// </summary>
        private static Player s_maxStaminaPlayer;
        private static float s_cachedMaxStamina;
        private static float s_maxStaminaExpiresAt;
        private const float MaxStaminaCacheSeconds = 0.2f;

        public static EnduranceSkill Instance => _instance ?? (_instance = new EnduranceSkill());

        private EnduranceSkill()
            : base(15003, "enduranceskill", "endurance")
        {
        }

        internal static void ResetRuntimeState()
        {
            s_armed = false;
            s_spent = 0f;
            s_maxStaminaPlayer = null;
            s_cachedMaxStamina = 0f;
            s_maxStaminaExpiresAt = 0f;
        }

        /// <summary>
        /// Result is the signed skill factor times the configured bonus at level 100 times the
        /// global effect multiplier, so the sign from SignedFactor carries through; zero for a null
        /// player or a disabled skill.
        /// </summary>
        internal static float GetBonusStamina(Player p)
        {
            if (p == null || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
                return 0f;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float atOneHundred = settings != null ? settings.EnduranceStaminaBonusAt100.Value : ExtraSkillsConfig.DefaultEnduranceStaminaBonusAt100;
            return SkillRuntime.SignedFactor(p, Instance.SkillType)
                 * atOneHundred
                 * BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
        }

        private static float GetCachedMaxStamina(Player player)
        {
            if (player == null)
                return 1f;

            float now = Time.unscaledTime;
            // A cached value is reused only for the same player, before expiry, and when positive;
            // anything else rereads.
            if (s_maxStaminaPlayer == player
                && now < s_maxStaminaExpiresAt
                && s_cachedMaxStamina > 0f)
                return s_cachedMaxStamina;

            s_maxStaminaPlayer = player;
            // Flooring at 1 keeps the fraction divisions in Observe from dividing by zero.
            s_cachedMaxStamina = Mathf.Max(1f, player.GetMaxStamina());
            s_maxStaminaExpiresAt = now + MaxStaminaCacheSeconds;
            return s_cachedMaxStamina;
        }

        private static void Observe(Player p, float actualSpent, float staminaBeforeSpend)
        {
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
            {
                // Disabling the skill mid-cycle drops the cycle, so re-enabling starts unarmed
                // with nothing counted.
                ResetRuntimeState();
                return;
            }

            if (!SkillRuntime.IsLocal(p) || p.IsDead() || actualSpent < 0f)
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float maxStamina = GetCachedMaxStamina(p);
            float currentFraction = p.GetStamina() / maxStamina;
            // Example: max 100, stamina 75 before and 65 after gives startFraction 0.75 and
            // currentFraction 0.65; with the default 0.70 rearm this spend arms the cycle.
            float startFraction = Mathf.Max(0f, staminaBeforeSpend) / maxStamina;

            float rearmFraction = settings != null ? settings.EnduranceRearmFraction.Value : 0.70f;
            float triggerFraction = settings != null ? settings.EnduranceTriggerFraction.Value : 0.10f;

            // Arming depends only on where a spend starts; once armed, the cycle stays armed
            // through regeneration until the trigger fraction is reached.
            if (!s_armed && startFraction >= rearmFraction)
            {
                s_armed = true;
                s_spent = 0f;
            }

            if (!s_armed)
                return;

            s_spent += actualSpent;

            // Spends that leave stamina above the trigger only add to the running total.
            if (currentFraction > triggerFraction)
                return;

            float minimumSpent = settings != null ? settings.EnduranceMinimumSpent.Value : 25f;
            // With defaults (minimum 25, 0.02 XP per point, cap 5): 80 spent gives 1.6 XP, and 300
            // spent gives 6, which is capped to 5.
            if (s_spent >= minimumSpent)
            {
                float xpPerSpent = settings != null ? settings.EnduranceXpPerStaminaSpent.Value : 0.02f;
                float xp = s_spent * xpPerSpent;
                float cap = settings != null ? settings.EnduranceMaxXpPerCycle.Value : 5f;
                xp = Mathf.Min(xp, cap);

                // One XP grant per depletion cycle, not one per stamina-drain RPC.
                SkillXpRouter.Raise(p, Instance.SkillType, xp, "Endurance cycle");
            }

            // The cycle ends even when below the minimum, so a short drain that bottoms out counts
            // nothing until stamina climbs back to the rearm fraction.
            s_armed = false;
            s_spent = 0f;
        }

        // Observe the direct local stamina spend points too. Comparing stamina BEFORE and AFTER
        // prevents regeneration from creating phantom depletion cycles during stationary waits.
        [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina), new Type[] { typeof(long), typeof(float) })]
        private static class SpendPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance, float v, out float __state)
            {
                // -1 marks a non-local player so the postfix skips it; real stamina is never
                // negative.
                __state = SkillRuntime.IsLocal(__instance) ? __instance.GetStamina() : -1f;
            }

            [HarmonyPostfix]
            private static void Postfix(Player __instance, float v, float __state)
            {
                // A rise in stamina during the call is observed as a zero spend, which can still
                // end an armed cycle if stamina is low.
                if (__state >= 0f)
                    Observe(__instance, Mathf.Max(0f, __state - __instance.GetStamina()), __state);
            }
        }
    }
}
