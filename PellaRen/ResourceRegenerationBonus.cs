/*
 * Scales the local player's health, stamina and eitr regeneration by per-skill multipliers. Each
 * regen postfix first confirms that the status-effect manager belongs to the local player through
 * GetLocalOwner. It then lets RefreshMultipliers recompute the three multipliers at most once per
 * cache window, and multiplies the incoming regen value by the matching cached multiplier. All
 * patches share the cached player, manager, refresh deadline and multipliers, which
 * ResetRuntimeState returns to their neutral values.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class ResourceRegenerationBonus
    {
        /// <summary>
        /// Refresh window in unscaled seconds; within it, all three regen hooks reuse the last
        /// computed multipliers.
        /// </summary>
        private const float CacheSeconds = 0.15f;

        private static readonly Skills.SkillType VitalityType = (Skills.SkillType)15001;
        private static readonly Skills.SkillType ArcanaType = (Skills.SkillType)15002;
        private static readonly Skills.SkillType EnduranceType = (Skills.SkillType)15003;

        /// <summary>
        /// Identity cache: the local player and that player's status-effect manager, used to
        /// recognise the local manager cheaply by reference.
        /// </summary>
        private static Player s_cachedPlayer;
        private static SEMan s_cachedSeMan;
        private static float s_nextRefreshAt;
        /// <summary>
        /// Multipliers start at 1 so regen is unchanged until a refresh has run.
        /// </summary>
        private static float s_healthMultiplier = 1f;
        private static float s_staminaMultiplier = 1f;
        private static float s_eitrMultiplier = 1f;

        /// <summary>
        /// Sets the deadline to 0 so the next regen hook recomputes immediately.
        /// </summary>
        internal static void ResetRuntimeState()
        {
            s_cachedPlayer = null;
            s_cachedSeMan = null;
            s_nextRefreshAt = 0f;
            s_healthMultiplier = 1f;
            s_staminaMultiplier = 1f;
            s_eitrMultiplier = 1f;
        }

        /// <summary>
        /// Returns the local player only when the given manager is that player's own; managers of
        /// other characters yield null and are left unscaled.
        /// </summary>
        private static Player GetLocalOwner(SEMan seman)
        {
            Player player = Player.m_localPlayer;
            if (player == null || seman == null)
                return null;

            // A new local player instance invalidates both the stored manager and the multiplier
            // deadline, so stale values from a previous player are not reused.
            if (!ReferenceEquals(s_cachedPlayer, player))
            {
                s_cachedPlayer = player;
                try { s_cachedSeMan = player.GetSEMan(); }
                catch { s_cachedSeMan = null; }
                s_nextRefreshAt = 0f;
            }

            // Reference comparison is enough because the manager is fetched from the same player
            // object.
            return ReferenceEquals(s_cachedSeMan, seman) ? player : null;
        }

        /// <summary>
        /// Example: a factor of 0.5, an effect of 1 and 40 percent give 1 + 0.5 × 1 × 0.4 = 1.2; a
        /// factor of -1 with 50 percent gives 0.5.
        /// </summary>
        private static float GetMultiplier(Player player, Skills.SkillType type, float percentAt100)
        {
            if (player == null || !BrivovelSkillSystem.IsSkillEnabled(type))
                return 1f;

            float factor = SkillRuntime.SignedFactor(player, type);
            float effect = BrivovelSkillSystem.GetSkillEffectMultiplier(type);
            float percent = Mathf.Max(0f, percentAt100);
            float multiplier = 1f + factor * effect * (percent / 100f);
            // A negative product below -1 would give a negative rate, so the result is floored at
            // 0, and NaN or infinity falls back to neutral.
            return float.IsNaN(multiplier) || float.IsInfinity(multiplier) ? 1f : Mathf.Max(0f, multiplier);
        }

        private static void RefreshMultipliers(Player player)
        {
            float now = Time.unscaledTime;
            // Throttle: within 0.15 s of the last refresh the cached multipliers stay as they are.
            if (now < s_nextRefreshAt)
                return;

            s_nextRefreshAt = now + CacheSeconds;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // When settings are not loaded, the compiled defaults are used so the bonuses still
            // apply.
            float vitalityBonus = settings != null ? settings.VitalityHealthRegenBonusPercentAt100.Value : ExtraSkillsConfig.DefaultVitalityHealthRegenBonusPercentAt100;
            float enduranceBonus = settings != null ? settings.EnduranceStaminaRegenBonusPercentAt100.Value : ExtraSkillsConfig.DefaultEnduranceStaminaRegenBonusPercentAt100;
            float arcanaBonus = settings != null ? settings.ArcanaEitrRegenBonusPercentAt100.Value : ExtraSkillsConfig.DefaultArcanaEitrRegenBonusPercentAt100;

            s_healthMultiplier = GetMultiplier(player, VitalityType, vitalityBonus);
            s_staminaMultiplier = GetMultiplier(player, EnduranceType, enduranceBonus);
            s_eitrMultiplier = GetMultiplier(player, ArcanaType, arcanaBonus);
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyHealthRegen))]
        private static class SEMan_ModifyHealthRegen_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                // Harmony's __0 is the patched method's first argument, the regen value, which is
                // passed by reference and scaled in place.
                Player player = GetLocalOwner(__instance);
                if (player == null) return;
                // Priority.Last runs this postfix after other postfixes, so the multiplier applies
                // to the value as they left it.
                RefreshMultipliers(player);
                __0 *= s_healthMultiplier;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyStaminaRegen))]
        private static class SEMan_ModifyStaminaRegen_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                Player player = GetLocalOwner(__instance);
                if (player == null) return;
                RefreshMultipliers(player);
                __0 *= s_staminaMultiplier;
            }
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.ModifyEitrRegen))]
        private static class SEMan_ModifyEitrRegen_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(SEMan __instance, ref float __0)
            {
                Player player = GetLocalOwner(__instance);
                if (player == null) return;
                RefreshMultipliers(player);
                __0 *= s_eitrMultiplier;
            }
        }
    }
}
