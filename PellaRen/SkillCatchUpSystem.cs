/*
 * Gives the local player extra skill XP while a skill sits below the highest level it has reached,
 * and keeps that highest level per skill in the player's custom data as an invariant-culture
 * string. Peaks are recorded after Player.Load, just before LowerAllSkills lowers anything, and
 * after every RaiseSkill. The RaiseSkill prefix multiplies the incoming XP factor by
 * BonusMultiplier once a stored peak exists. A thread-static depth counter marks work done inside
 * LowerAllSkills so the ResetSkill postfix keeps peaks there, while a reset outside it deletes the
 * peak.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class SkillCatchUpSystem
    {
        /// <summary>
        /// The numeric skill type is appended to this prefix, giving one dictionary key per skill;
        /// type value 11, for example, becomes BES_CATCHUP_PEAK_V1_11.
        /// </summary>
        private const string PeakPrefix = "BES_CATCHUP_PEAK_V1_";
        /// <summary>
        /// The LowerAllSkills prefix raises this counter, its postfix lowers it without going below
        /// zero, and its finalizer sets it back to zero when the call ends; ResetSkill reads it to
        /// tell a death-penalty reset from any other reset.
        /// </summary>
        [ThreadStatic] private static int s_deathPenaltyDepth;

        /// <summary>
        /// Any non-finite input, a negative current level, or a non-positive rate or cap yields 1,
        /// meaning no bonus.
        /// </summary>
        internal static float BonusMultiplier(float current, float historicalPeak, float perLostLevel, float maximumBonus)
        {
            if (float.IsNaN(current) || float.IsInfinity(current) || current < 0f || float.IsNaN(historicalPeak) || float.IsInfinity(historicalPeak) ||
                float.IsNaN(perLostLevel) || float.IsInfinity(perLostLevel) || float.IsNaN(maximumBonus) || float.IsInfinity(maximumBonus) ||
                perLostLevel <= 0f || maximumBonus <= 0f) return 1f;

            // Compare the true whole skill level, not progress. A lowered peak at 11.1 is the same level as 11.2.
            if (Mathf.FloorToInt(current) >= Mathf.FloorToInt(historicalPeak)) return 1f;
            // Example: current 11.4, peak 14.7, rate 0.1, cap 0.5 gives floors 11 and 14, so the
            // result is 1 + min(3.3 × 0.1, 0.5) = 1.33; with current 14.2 and peak 14.9 the floors
            // match and the result is 1.
            return 1f + Mathf.Clamp((historicalPeak - current) * perLostLevel, 0f, maximumBonus);
        }

        private static IDictionary CustomData(Player player)
        {
            // Returns null when the field was not found, the value is not an IDictionary, or
            // reading throws; every caller stops on null.
            try { return CustomDataField != null ? CustomDataField.GetValue(player) as IDictionary : null; }
            catch { return null; }
        }

        private static string Key(Skills.SkillType type)
        {
            return PeakPrefix + ((int)type).ToString(CultureInfo.InvariantCulture);
        }

        private static bool TryReadPeak(IDictionary data, Skills.SkillType type, out float peak)
        {
            peak = 0f;
            if (data == null) return false;
            object value = data[Key(type)];
            if (value == null) return false;
            if (!float.TryParse(value.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out peak)) return false;
            // A missing, unparsable, non-finite or out-of-range entry counts as no peak, so
            // RecordPeak overwrites it with the current value.
            return !float.IsNaN(peak) && !float.IsInfinity(peak) && peak >= 0f && peak <= 100f;
        }

        private static bool Eligible(Skills.SkillType type)
        {
            // Ineligible skills never get a peak recorded by RecordPeak and never receive a bonus
            // in RaiseSkill.
            if (type == Skills.SkillType.None || type == Skills.SkillType.All) return false;
            if (PellaRen.Compatibility.SkillsReworkedCompat.OwnsProgression(type))
                return false;
            if (PellaRen.Compatibility.SkillsReworkedCompat.IsVirtualSkill(type))
                return false;
            if (BrivovelSkillSystem.IsCustomSkill(type) && (!BrivovelSkillSystem.IsSkillEnabled(type) || BrivovelSkillSystem.IsCollisionDisabled(type))) return false;
            return true;
        }

        // Skill.m_level is the true whole skill. GetLevelPercentage is progress inside that level.
        private static float CurrentProgress(Skills.Skill skill)
        {
            if (skill == null) return float.NaN;
            float level = skill.m_level;
            if (float.IsNaN(level) || float.IsInfinity(level) || level < 0f) return float.NaN;
            // At level 100 the progress fraction is not read, so a mastered skill reports exactly
            // 100.
            if (level >= 100f) return 100f;
            float levelPercentage;
            try { levelPercentage = skill.GetLevelPercentage(); }
            catch { return float.NaN; }
            if (float.IsNaN(levelPercentage) || float.IsInfinity(levelPercentage)) return float.NaN;
            // Level 11 with 40% progress gives 11.4. NaN is the failure signal that callers check.
            return Mathf.Clamp(level + Mathf.Clamp01(levelPercentage), 0f, 100f);
        }

        private static void RecordPeak(Player player, Skills.SkillType type, Skills.Skill skill)
        {
            if (!Eligible(type)) return;
            float current = CurrentProgress(skill);
            if (float.IsNaN(current)) return;
            IDictionary data = CustomData(player);
            if (data == null) return;
            float peak;
            // The peak only rises. The "R" round-trip format with the invariant culture lets
            // TryReadPeak parse back the same float in any locale.
            if (!TryReadPeak(data, type, out peak) || current > peak) data[Key(type)] = current.ToString("R", CultureInfo.InvariantCulture);
        }

        internal static void RecordAll(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            // Only the local player is tracked, and nothing is written while catch-up XP is
            // switched off.
            if (settings == null || !settings.UseCatchUpXp || !SkillRuntime.IsLocal(player)) return;
            Skills skills = player.GetSkills();
            if (skills == null || skills.m_skillData == null) return;
            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in skills.m_skillData)
                if (entry.Value != null) RecordPeak(player, entry.Key, entry.Value);
        }

        /// <summary>
        /// Looked up once; if the field is missing this is null and CustomData returns null.
        /// </summary>
        private static readonly FieldInfo CustomDataField = AccessTools.Field(typeof(Player), "m_customData");

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class Player_Load_CatchUp_Patch
        {
            /// <summary>
            /// Last priority runs this after other Load postfixes, so peaks come from the skill
            /// values they leave behind.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            private static void Postfix(Player __instance) { RecordAll(__instance); }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills), new[] { typeof(float) })]
        private static class Skills_LowerAllSkills_Peak_Patch
        {
            // First priority records peaks before other prefixes and before any skill is lowered,
            // so the stored peak is the pre-penalty level.
            [HarmonyPrefix, HarmonyPriority(Priority.First)]
            private static void Prefix(Skills __instance)
            {
                Player player = Player.m_localPlayer;
                // The counter is raised even for a non-local instance so the postfix and finalizer
                // stay balanced.
                s_deathPenaltyDepth++;
                if (SkillRuntime.IsLocal(player) && player.GetSkills() == __instance)
                    RecordAll(player);
            }

            [HarmonyPostfix]
            private static void Postfix()
            {
                if (s_deathPenaltyDepth > 0) --s_deathPenaltyDepth;
            }

            [HarmonyFinalizer]
            private static Exception Finalizer(Exception __exception)
            {
                s_deathPenaltyDepth = 0;
                // Returning the exception unchanged keeps whatever LowerAllSkills threw, or null
                // when it succeeded.
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class Skills_RaiseSkill_CatchUp_Patch
        {
            /// <summary>
            /// Last priority applies the multiplier to the factor as earlier prefixes have already
            /// adjusted it.
            /// </summary>
            [HarmonyPrefix, HarmonyPriority(Priority.Last)]
            private static void Prefix(Skills __instance, Skills.SkillType skillType, ref float factor)
            {
                ExtraSkillsConfig settings = BesRuntime.Settings;
                if (settings == null || !settings.UseCatchUpXp || factor <= 0f || !Eligible(skillType)) return;
                Player player = Player.m_localPlayer;
                if (!SkillRuntime.IsLocal(player) || player.GetSkills() != __instance) return;
                Skills.Skill skill;
                try { skill = __instance.GetSkill(skillType); }
                catch { return; }
                float current = CurrentProgress(skill);
                if (float.IsNaN(current)) return;
                IDictionary data = CustomData(player);
                if (data == null) return;
                float peak;
                // When a skill has no stored peak yet, its current progress becomes the peak and
                // this gain gets no bonus.
                if (!TryReadPeak(data, skillType, out peak))
                {
                    RecordPeak(player, skillType, skill);
                    return;
                }
                float bonus = BonusMultiplier(current, peak, settings.CatchUpBonusPerLostLevel.Value, settings.CatchUpMaximumBonus.Value);
                // A bonus of 1.33 turns a factor of 2 into 2.66.
                factor *= bonus;
            }

            [HarmonyPostfix]
            private static void Postfix(Skills __instance, Skills.SkillType skillType)
            {
                ExtraSkillsConfig settings = BesRuntime.Settings;
                if (settings == null || !settings.UseCatchUpXp || !Eligible(skillType)) return;
                Player player = Player.m_localPlayer;
                if (!SkillRuntime.IsLocal(player) || player.GetSkills() != __instance) return;
                Skills.Skill skill;
                try { skill = __instance.GetSkill(skillType); }
                catch { return; }
                // Recording after the XP is applied lets the peak follow the skill as it climbs
                // past its old best.
                RecordPeak(player, skillType, skill);
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.ResetSkill), new[] { typeof(Skills.SkillType) })]
        private static class Skills_ResetSkill_CatchUp_Patch
        {
            // Remove the historic peak unless the reset happens inside LowerAllSkills.
            [HarmonyPostfix]
            private static void Postfix(Skills __instance, Skills.SkillType skillType)
            {
                if (s_deathPenaltyDepth > 0) return;
                Player player = Player.m_localPlayer;
                if (!SkillRuntime.IsLocal(player) || player.GetSkills() != __instance) return;
                IDictionary data = CustomData(player);
                if (data == null) return;
                // With the key gone, the next RaiseSkill stores the reset level as a fresh peak,
                // so an explicit reset brings no catch-up bonus.
                data.Remove(Key(skillType));
            }
        }
    }
}
