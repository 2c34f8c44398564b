/*
 * Public entry points through which taming code outside this mod reads the Taming skill's level,
 * factor and time multiplier, and reports taming progress, completions and breeding as skill XP.
 * Every reporting method first checks the TamingEnabled setting and then routes XP through
 * SkillXpRouter under its own reason label.
 */
using UnityEngine;

namespace PellaRen
{
    /// <summary>
    /// Stable integration seam for the BES Taming skill.
    /// </summary>
    public static class TamingIntegrationApi
    {
        /// <summary>
        /// Constants exposed for callers; SkillId matches the value passed for this skill.
        /// </summary>
        public const int IntegrationApiVersion = 1;
        public const int SkillId = 15008;

        public static bool IsEnabled()
        {
            return BrivovelSkillSystem.IsSkillEnabled(TamingSkill.Instance.SkillType);
        }

        public static float GetLevel(Player player)
        {
            return SkillRuntime.GetLevel(player, TamingSkill.Instance.SkillType, false);
        }

        /// <summary>Normalized skill state in the inclusive range [-1, 1].</summary>
        public static float GetSignedFactor(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // Missing settings fall back to an effect of 1, and a negative configured effect is
            // treated as 0.
            float effect = settings != null
                ? Mathf.Max(0f, settings.TamingEffectMultiplier.Value)
                : 1f;
            return Mathf.Clamp(
                SkillRuntime.SignedFactor(player, TamingSkill.Instance.SkillType) * effect,
                -1f, 1f);
        }

        /// <summary>Multiplier against the base tame time. Higher skill gives a multiplier below 1.</summary>
        public static float GetTamingTimeMultiplier(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (player == null || settings == null || !settings.TamingEnabled.Value)
                return 1f;

            float signed = GetSignedFactor(player);
            // The reduction is capped at 0.9. For example, a signed factor of 1 with a reduction
            // of 0.5 gives 0.5× tame time, a factor of -1 gives 1.5×, and the floor of 0.1 is
            // reached only at full skill with the cap.
            float positiveReduction = Mathf.Clamp(
                settings.TamingTimeReductionAt100.Value, 0f, 0.9f);
            return Mathf.Clamp(1f - signed * positiveReduction, 0.1f, 3f);
        }

        public static void ReportProgress(Player player, float normalizedProgressDelta)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null || !settings.TamingEnabled.Value)
                return;
            // The delta is a fraction of one full tame, clamped to [0, 1]. Zero or negative deltas
            // award nothing, and a quarter of a tame at 100 XP per full tame gives 25 XP.
            float progress = Mathf.Clamp01(normalizedProgressDelta);
            if (progress <= 0f)
                return;
            SkillXpRouter.Raise(player, TamingSkill.Instance.SkillType,
                progress * Mathf.Max(0f, settings.TamingProgressXpPerFullTame.Value),
                "Taming progress");
        }

        public static void ReportCompletion(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null || !settings.TamingEnabled.Value)
                return;
            // Completion and breeding award a flat configured amount; negative settings are
            // treated as 0.
            SkillXpRouter.Raise(player, TamingSkill.Instance.SkillType,
                Mathf.Max(0f, settings.TamingCompletionXp.Value), "Taming completion");
        }

        public static void ReportBreeding(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null || !settings.TamingEnabled.Value)
                return;
            SkillXpRouter.Raise(player, TamingSkill.Instance.SkillType,
                Mathf.Max(0f, settings.TamingBreedingXp.Value), "Taming breeding");
        }
    }
}
