/*
 * Prefixes Player.Message so skill-up messages that name a registered custom skill show its name.
 * Only messages that start with $msg_skillup are touched. The decimal id after the first $skill_
 * token is read, cast to Skills.SkillType and looked up in BrivovelSkillSystem.Registered.
 * Malformed tokens, unregistered ids and null entries leave msg unchanged.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class BrivovelSkillLevelupMessagePatch
    {
        // Replaces the raw "$skill_<id>" token of a registered custom skill
        // with its name before the HUD tries to localize it as a key.
        [HarmonyPatch(typeof(Player), "Message", new System.Type[] { typeof(MessageHud.MessageType), typeof(string), typeof(int), typeof(Sprite), typeof(bool) })]
        private static class Player_Message_SkillupTokenFix
        {
            [HarmonyPrefix]
            private static void Prefix(ref string msg)
            {
                if (string.IsNullOrEmpty(msg) || !msg.StartsWith("$msg_skillup"))
                    return;

                int tokenStart = msg.IndexOf("$skill_");
                if (tokenStart < 0)
                    return;

                int digitsStart = tokenStart + "$skill_".Length;
                int digitsEnd = digitsStart;
                // Scans only ASCII digits, so "$skill_1234 5" yields the digits 1234.
                while (digitsEnd < msg.Length && msg[digitsEnd] >= '0' && msg[digitsEnd] <= '9')
                    digitsEnd++;

                if (digitsEnd == digitsStart)
                    return;

                int rawId;
                // TryParse rejects digit runs too long for an int.
                if (!int.TryParse(msg.Substring(digitsStart, digitsEnd - digitsStart), out rawId))
                    return;

                Skills.SkillType skillType = (Skills.SkillType)rawId;
                BaseSkill skill;
                if (!BrivovelSkillSystem.Registered.TryGetValue(skillType, out skill) || skill == null)
                    return;

                string skillName = skill.LocalizedName;
                if (string.IsNullOrEmpty(skillName))
                    skillName = skill.SkillNameEnglish;

                // Only the token is replaced, so "$msg_skillup $skill_1234 5" becomes
                // "$msg_skillup <name> 5", keeping the text after it.
                msg = msg.Substring(0, tokenStart) + skillName + msg.Substring(digitsEnd);
            }
        }
    }
}
