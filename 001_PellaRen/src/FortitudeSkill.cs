using HarmonyLib;
using UnityEngine;
using PellaRen;

namespace PellaRen
{
    // ══════════════════════════ PASSIVE ARMOR BONUS ══════════════════════════
    public sealed class FortitudeSkill : BaseSkill
    {
        /// <summary>
        /// Adds a skill that raises body armor and trains from HP lost in combat. A postfix on
        /// GetBodyArmor adds GetArmorBonus to the result. OnDamageTaken turns a hit's HP loss into
        /// XP, scaled by where the hit came from and by how much of it is elemental, and capped per
        /// hit.
        /// </summary>
        private static FortitudeSkill _instance;
        public static FortitudeSkill Instance => _instance ?? (_instance = new FortitudeSkill());

        private FortitudeSkill() : base(15005, "fortitudeskill", "Fortitude",
            "Increases your base armor. Improves by surviving real combat damage; self and environmental farming is reduced.", "fortitude") { }

        internal static float GetArmorBonus(Player player)
        {
            if (player == null) return 0f;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
            Skills skills = player.GetSkills();
            if (skills == null) return 0f;
            float level = Mathf.Clamp(skills.GetSkillLevel(Instance.SkillType), 0f, 100f);
            if (level <= 0f) return 0f;
            ExtraSkillsConfig cfg = Launch.Settings;
            float maxBonus = cfg != null ? cfg.FortitudeArmorBonusAt100.Value : 10f;
            float multiplier = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
            // For example, level 30 with maxBonus 10 and multiplier 1 gives 3 armor.
            return (level / 100f) * Mathf.Max(0f, maxBonus) * multiplier;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static class Player_GetBodyArmor_Patch
        {
            /// <summary>
            /// Last priority adds the bonus after other postfixes have changed the armor value.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Postfix(Player __instance, ref float __result)
            {
                __result += GetArmorBonus(__instance);
            }
        }

        private static float GetDamageCompositionMultiplier(HitData hit, float elementalMultiplier)
        {
            if (hit == null) return 1f;
            float elemental = Mathf.Max(0f, hit.m_damage.m_fire) + Mathf.Max(0f, hit.m_damage.m_frost) + Mathf.Max(0f, hit.m_damage.m_lightning);
            if (elemental <= 0f) return 1f;
            float total = Mathf.Max(0f, hit.m_damage.GetTotalDamage());
            if (total <= 0f) return 1f;
            float elementalFraction = Mathf.Clamp01(elemental / total);
            // The multiplier blends 1 for the non-elemental share with the elemental multiplier
            // for the fire, frost and lightning share. For example, 30 fire out of 100 total with
            // multiplier 0.5 gives 0.7 + 0.15 = 0.85. Clamp01 keeps the fraction at most 1.
            return (1f - elementalFraction) + elementalFraction * Mathf.Max(0f, elementalMultiplier);
        }

        private static float GetSourceMultiplier(Player player, HitData hit, ExtraSkillsConfig settings)
        {
            if (hit == null) return 0f;
            float environmental = settings != null ? settings.FortitudeEnvironmentalXpMultiplier.Value : 0.25f;
            float selfOrFall = settings != null ? settings.FortitudeSelfAndFallXpMultiplier.Value : 0f;

            // These hit types use the self and fall multiplier, which defaults to 0, so they give
            // no XP by default.
            if (hit.m_hitType == HitData.HitType.Fall ||
                hit.m_hitType == HitData.HitType.Drowning ||
                hit.m_hitType == HitData.HitType.EdgeOfWorld ||
                hit.m_hitType == HitData.HitType.Self)
            {
                return Mathf.Max(0f, selfOrFall);
            }

            Character attacker = hit.HaveAttacker() ? hit.GetAttacker() : null;
            if (attacker != null)
            {
                // A hit from the player themselves counts as self damage. Any other attacker pays
                // the full rate.
                return attacker == player ? Mathf.Max(0f, selfOrFall) : 1f;
            }

            // Hits without an attacker are treated as environmental.
            return Mathf.Max(0f, environmental);
        }

        internal static void OnDamageTaken(Player player, HitData originalHit, float hpLost)
        {
            if (player == null) return;
            if (player != Player.m_localPlayer) return;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return;
            if (hpLost <= 0f || player.IsDead() || player.InCutscene() || player.InIntro()) return;

            ExtraSkillsConfig cfg = Launch.Settings;
            float per = cfg != null ? cfg.FortitudeXpPerHpLost.Value : 0.016f;
            float maxXp = cfg != null ? cfg.FortitudeMaxXpPerHit.Value : 1f;
            float elemental = cfg != null ? cfg.FortitudeElementalXpMultiplier.Value : 0.5f;
            float source = GetSourceMultiplier(player, originalHit, cfg);
            // A zero source multiplier stops before any XP is computed.
            if (source <= 0f) return;

            float damageType = GetDamageCompositionMultiplier(originalHit, elemental);
            // For example, 40 HP lost at 0.016 per HP with source 1 and damage multiplier 0.85
            // gives 0.544 XP, under the default cap of 1.
            float xp = hpLost * Mathf.Max(0f, per) * source * damageType;
            xp = Mathf.Min(xp, Mathf.Max(0f, maxXp));
            if (xp > 0f) BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, xp);
        }
    }
}
