/*
 * Adds a skill that raises base maximum stamina and trains when the player drains stamina down to
 * exhaustion. A postfix on GetTotalFoodValue adds GetBonusStamina to the stamina total. A prefix
 * and postfix pair on RPC_UseStamina snapshots stamina and hands the before and after values to
 * OnStaminaUsed. Per-player state records the stamina drained since the last recovery and a
 * lockout flag. The use that crosses into exhaustion pays XP in proportion to that whole drain.
 * Training then stays locked until stamina is back above a fraction of the maximum.
 */
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using PellaRen;

namespace PellaRen
{
    public sealed class EnduranceSkill : BaseSkill
    {
        /// <summary>
        /// LockedOut is set once a run reaches exhaustion. SpentSinceRecovery totals every drop
        /// since the last reset.
        /// </summary>
        private sealed class EnduranceState
        {
            internal bool LockedOut;
            internal float SpentSinceRecovery;
        }

        /// <summary>
        /// The weak table holds one state per Player, created on first use, and does not keep a
        /// Player object alive.
        /// </summary>
        private static readonly ConditionalWeakTable<Player, EnduranceState> s_states =
            new ConditionalWeakTable<Player, EnduranceState>();

        private static EnduranceSkill _instance;
        public static EnduranceSkill Instance => _instance ?? (_instance = new EnduranceSkill());

        private EnduranceSkill() : base(15003, "enduranceskill", "Endurance",
            "Increases your base maximum stamina. Improves when you push yourself to exhaustion.", "endurance") { }

        internal static float GetBonusStamina(Player player)
        {
            if (player == null) return 0f;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
            Skills skills = player.GetSkills();
            if (skills == null) return 0f;
            // For example, level 25 with maxBonus 20 and multiplier 1 gives 5 stamina.
            float level = skills.GetSkillLevel(Instance.SkillType);
            if (level <= 0f) return 0f;
            ExtraSkillsConfig cfg = Launch.Settings;
            float maxBonus = cfg != null ? cfg.EnduranceStaminaBonusAt100.Value : 20f;
            float multiplier = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
            return (level / 100f) * Mathf.Max(0f, maxBonus) * multiplier;
        }

        // Called from the Player.RPC_UseStamina postfix with the stamina before and after the use.
        internal static void OnStaminaUsed(Player player, float staminaBefore, float staminaAfter)
        {
            if (player == null || player != Player.m_localPlayer) return;
            EnduranceState state = s_states.GetOrCreateValue(player);
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType) ||
                player.IsDead() || player.InCutscene() || player.InIntro())
            {
                // Resetting here means a drain started before death, a cutscene or disabling
                // cannot carry into a later run.
                state.LockedOut = false;
                state.SpentSinceRecovery = 0f;
                return;
            }

            ExtraSkillsConfig cfg = Launch.Settings;
            float recoverFraction = cfg != null ? cfg.EnduranceRecoverThresholdFraction.Value : 0.25f;
            float exhaustThreshold = cfg != null ? cfg.EnduranceExhaustedStaminaThreshold.Value : 1f;
            float minStamina = cfg != null ? cfg.EnduranceMinStaminaUseToTrigger.Value : 5f;
            float xpFraction = cfg != null ? cfg.EnduranceXpFractionOfLastUse.Value : 0.02f;
            float maxXp = cfg != null ? cfg.EnduranceMaxXpPerExhaust.Value : 5f;

            // Config values are forced into usable ranges: the recovery fraction into 0..1 and the
            // rest to at least 0.
            recoverFraction = Mathf.Clamp01(recoverFraction);
            exhaustThreshold = Mathf.Max(0f, exhaustThreshold);
            minStamina = Mathf.Max(0f, minStamina);
            xpFraction = Mathf.Max(0f, xpFraction);
            maxXp = Mathf.Max(0f, maxXp);

            // After a successful exhaustion, require recovery before another run can train.
            if (state.LockedOut)
            {
                float max = player.GetMaxStamina();
                // For example, with max 100 and fraction 0.25, stamina must be at least 25 before
                // a use to clear the lockout. Uses below that are ignored entirely and are not
                // added to the drain.
                if (max <= 0f || staminaBefore < max * recoverFraction) return;
                state.LockedOut = false;
                state.SpentSinceRecovery = 0f;
            }

            // Regeneration or an unchanged value gives zero here, so only real decrements
            // accumulate.
            float spent = Mathf.Max(0f, staminaBefore - staminaAfter);
            if (spent <= 0f) return;
            state.SpentSinceRecovery += spent;

            // Capture the cumulative drain so repeated small uses are not ignored by
            // comparing only the latest use before and after the threshold.
            if (staminaBefore <= exhaustThreshold || staminaAfter > exhaustThreshold) return;

            // Only the use that crosses from above the threshold to at or below it gets this far.
            // For example, with threshold 1, a use from 6 to 0 qualifies, but a use from 0.5 to 0
            // does not.
            float consumed = state.SpentSinceRecovery;
            state.LockedOut = true;
            // The lockout is set even when the drain is too small to pay. For example, a total
            // drain of 4 against the minimum of 5 gives no XP but still requires recovery before
            // the next attempt.
            if (consumed <= minStamina) return;

            // With the defaults, a total drain of 100 gives 2 XP, and a drain of 300 would give 6
            // and is capped to 5.
            float xp = consumed * xpFraction;
            if (xp > maxXp) xp = maxXp;
            if (xp > 0f) BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, xp);
        }

        internal static class EndurancePatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
            public static class StaminaIncreasePatch
            {
                /// <summary>
                /// Only stamina is changed; hp and eitr are passed through unchanged.
                /// </summary>
                public static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
                {
                    float bonus = GetBonusStamina(__instance);
                    if (bonus > 0f) stamina += bonus;
                }
            }

            // Compares stamina before and after the request so only actual decrements are counted.
            [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseStamina), typeof(long), typeof(float))]
            private static class Player_RPC_UseStamina_Patch
            {
                static void Prefix(Player __instance, out float __state)
                {
                    // 0 is left for non-local players, but the postfix checks for the local player
                    // again and never uses it.
                    __state = 0f;
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    __state = __instance.GetStamina();
                }

                static void Postfix(Player __instance, float __state)
                {
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    OnStaminaUsed(__instance, __state, __instance.GetStamina());
                }
            }
        }
    }
}
