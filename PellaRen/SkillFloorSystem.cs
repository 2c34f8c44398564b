/*
 * Keeps a floor for each of the local player's skills that the skill is pulled back up to after
 * LowerAllSkills. Reaching level 25, 50, 75 or 100 unlocks floor 0, 25, 50 or 75, stored in custom
 * data as an integer string and never lowered. Floors are refreshed after Player.Load, after each
 * RaiseSkill, and inside the LowerAllSkills postfix just before levels are clamped. Skills whose
 * progression the compatibility layer owns are skipped throughout.
 */
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;

namespace PellaRen
{
    internal static class SkillFloorSystem
    {
        private static readonly FieldInfo PlayerCustomDataField =
            AccessTools.Field(typeof(Player), "m_customData");

        private const string Prefix = "BES_FLOOR_";

        internal static int GetUnlockedFloor(Player player, Skills.SkillType type)
        {
            // -100 stands for no floor unlocked; any skill level at or above it is left as it is.
            if (player == null) return -100;
            IDictionary data = GetCustomData(player);
            if (data == null) return -100;

            object raw = data[Prefix + ((int)type).ToString(CultureInfo.InvariantCulture)];
            // An unparsable value also reads as no floor.
            return raw != null && int.TryParse(raw.ToString(), out int parsed) ? parsed : -100;
        }

        internal static void RefreshMilestone(Player player, Skills.SkillType type, float level)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null || !settings.UseSkillFloors || player == null) return;

            int newFloor;
            // Level 63 falls between 50 and 75 and unlocks floor 25; level 24.9 returns without
            // writing anything.
            if (level >= 100f) newFloor = 75;
            else if (level >= 75f) newFloor = 50;
            else if (level >= 50f) newFloor = 25;
            else if (level >= 25f) newFloor = 0;
            else return;

            int current = GetUnlockedFloor(player, type);
            // Floors only rise: a stored 50 stays when the new level would give only 25.
            if (newFloor <= current) return;

            IDictionary data = GetCustomData(player);
            if (data != null)
                data[Prefix + ((int)type).ToString(CultureInfo.InvariantCulture)] =
                    newFloor.ToString(CultureInfo.InvariantCulture);
        }

        internal static void RefreshAllMilestones(Player player)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            if (settings == null || !settings.UseSkillFloors || player == null) return;

            Skills skills = player.GetSkills();
            if (skills == null || skills.m_skillData == null) return;

            foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in skills.m_skillData)
            {
                if (entry.Value == null) continue;
                if (Compatibility.SkillsReworkedCompat.OwnsProgression(entry.Key))
                    continue;
                // m_level is the whole level, so partial progress toward the next milestone does
                // not count.
                RefreshMilestone(player, entry.Key, entry.Value.m_level);
            }
        }

        /// <summary>
        /// Reads the player's CustomData dictionary via reflection.
        /// </summary>
        private static IDictionary GetCustomData(Player player)
        {
            try
            {
                return PlayerCustomDataField != null
                    ? PlayerCustomDataField.GetValue(player) as IDictionary
                    : null;
            }
            catch
            {
                return null;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class Skills_RaiseSkill_Milestone_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Skills __instance, Skills.SkillType skillType)
            {
                Player player = Player.m_localPlayer;
                if (player == null || player.GetSkills() != __instance) return;
                if (Compatibility.SkillsReworkedCompat.OwnsProgression(skillType))
                    return;
                Skills.Skill skill = __instance.GetSkill(skillType);
                // RefreshMilestone checks the UseSkillFloors setting itself, so this postfix needs
                // no settings check.
                if (skill != null) RefreshMilestone(player, skillType, skill.m_level);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load))]
        private static class PlayerLoadMilestonesPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                if (SkillRuntime.IsLocal(__instance))
                    RefreshAllMilestones(__instance);
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.LowerAllSkills), new[] { typeof(float) })]
        private static class Skills_LowerAllSkills_Floors_Patch
        {
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(Skills __instance)
            {
                ExtraSkillsConfig settings = BesRuntime.Settings;
                if (settings == null || !settings.UseSkillFloors) return;

                Player player = Player.m_localPlayer;
                if (player == null || player.GetSkills() != __instance || __instance.m_skillData == null) return;

                foreach (KeyValuePair<Skills.SkillType, Skills.Skill> entry in __instance.m_skillData)
                {
                    Skills.SkillType type = entry.Key;
                    Skills.Skill skill = entry.Value;
                    if (skill == null) continue;
                    if (Compatibility.SkillsReworkedCompat.OwnsProgression(type))
                        continue;

                    // The level here is already lowered, but refreshing can only keep or raise the
                    // stored floor, so a milestone earned but not yet saved still counts.
                    RefreshMilestone(player, type, skill.m_level);

                    int floorToApply = GetUnlockedFloor(player, type);
                    if (settings.MasteredSkillProtection.Value && floorToApply >= 75)
                        floorToApply = 100;

                    if (skill.m_level < floorToApply)
                        skill.m_level = floorToApply;
                }
            }
        }
    }
}
