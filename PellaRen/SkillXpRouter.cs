/*
 * Applies the configured global and per-skill XP multipliers to skill gains. Raise scales the
 * amount for the local player, then calls Skills.RaiseSkill with s_internalRaise set, so the
 * Harmony prefix lets that call through instead of scaling it again. Other positive RaiseSkill
 * calls for non-custom skills are scaled in the prefix when settings are loaded, unless
 * SkillsReworked owns their progression. After each RaiseSkill the postfix clears the level caches
 * of SkillRuntime, TotalLevelService and ResourceCapacityBonus.
 */
namespace PellaRen
{
    internal static class SkillXpRouter
    {
        /// <summary>
        /// True only during Raise's own RaiseSkill call; being per-thread, a RaiseSkill on another
        /// thread never sees it.
        /// </summary>
        [ThreadStatic]
        private static bool s_internalRaise;

        internal static void Raise(Player player, Skills.SkillType type, float amount, string source = null)
        {
            if (!SkillRuntime.IsLocal(player) || amount <= 0f || type == Skills.SkillType.None)
                return;

            if (BrivovelSkillSystem.IsCustomSkill(type) &&
                !BrivovelSkillSystem.IsSkillEnabled(type))
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float global = settings != null
                ? Mathf.Max(0f, settings.GlobalXpMultiplier.Value)
                : 1f;
            float perSkill = settings != null
                ? Mathf.Max(0f, settings.GetXpMultiplier(type))
                : 1f;
            // With a global multiplier of 2 and a per-skill one of 1.5, 10 XP becomes 30; a
            // negative multiplier counts as 0, which ends the call at the next check.
            amount *= global * perSkill;

            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount))
                return;

            Skills skills = player.GetSkills();
            if (skills == null) return;

            s_internalRaise = true;
            try
            {
                skills.RaiseSkill(type, amount);
            }
            finally
            {
                s_internalRaise = false;
            }

            if (settings != null &&
                settings.LogSkillXpEvents.Value &&
                BesRuntime.Log != null)
            {
                bool weapon = Compatibility.SkillsReworkedCompat.IsManaged(type);
                BesRuntime.Log.LogInfo(
                    (weapon ? "[BES XP->SR RaiseSkill] " : "[BES XP] ") +
                    type + " +" + amount.ToString("0.###") +
                    " source=" + (source ?? "unknown"));
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class Skills_RaiseSkill_GlobalMultiplier_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Skills.SkillType skillType, ref float factor)
            {
                if (factor <= 0f) return true;

                // Custom skills are never scaled here: the call goes through when collision is
                // disabled for the skill, otherwise returning false skips RaiseSkill for a
                // disabled skill.
                if (BrivovelSkillSystem.IsCustomSkill(skillType))
                {
                    if (BrivovelSkillSystem.IsCollisionDisabled(skillType)) return true;
                    return BrivovelSkillSystem.IsSkillEnabled(skillType);
                }

                // Raise has already applied both multipliers, so scaling here would apply them
                // twice.
                if (s_internalRaise) return true;

                ExtraSkillsConfig settings = BesRuntime.Settings;
                if (settings == null) return true;

                // SkillsReworked owns progression for its managed skills;
                // leave their factor untouched.
                if (Compatibility.SkillsReworkedCompat.OwnsProgression(skillType))
                    return true;

                factor *=
                    Mathf.Max(0f, settings.GlobalXpMultiplier.Value) *
                    Mathf.Max(0f, settings.GetXpMultiplier(skillType));
                return true;
            }

            [HarmonyPostfix]
            private static void Postfix(Skills.SkillType skillType)
            {
                SkillRuntime.InvalidateLevelCache(skillType);
                TotalLevelService.Invalidate();
                ResourceCapacityBonus.Invalidate();
            }
        }
    }
}
