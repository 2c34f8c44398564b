/*
 * Adds a skill-scaled armor bonus to Player.GetBodyArmor and turns HP lost by the local player
 * into Fortitude XP. OnDamageTaken filters out remote, dead, cutscene and intro states. It then
 * weights the hit by its source: self, fall, drowning and edge-of-world hits use one multiplier,
 * another attacker counts in full, and source-less damage uses the environmental multiplier. It
 * also weights by the share of fire, frost and lightning damage before capping the XP per hit. The
 * skill keeps no runtime state.
 */
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    // Fortitude: defensive size and absorbed-damage training.
    public sealed class FortitudeSkill : BaseSkill
    {
        private static FortitudeSkill _instance;

        public static FortitudeSkill Instance => _instance ?? (_instance = new FortitudeSkill());

        internal static void ResetRuntimeState()
        {
            // Fortitude keeps no runtime state.
        }

        private FortitudeSkill()
            : base(15005, "fortitudeskill", "fortitude")
        {
        }

        /// <summary>
        /// Computed as level/100 × max(0, armor at 100) × effect; level 50, 10 armor and effect 1
        /// give +5. A negative level gives a negative bonus, which the body-armor patch clamps at
        /// zero.
        /// </summary>
        internal static float GetArmorBonus(Player player)
        {
            if (player == null)
                return 0f;

            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
                return 0f;

            var skills = player.GetSkills();
            if (skills == null)
                return 0f;

            float skillLevel = SkillRuntime.GetLevel(player, Instance.SkillType, signed: true);
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float armorAt100 = settings != null ? settings.FortitudeArmorBonusAt100.Value : ExtraSkillsConfig.DefaultFortitudeArmorBonusAt100;
            float effect = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);

            return (skillLevel / 100f) * Mathf.Max(0f, armorAt100) * effect;
        }

        /// <summary>
        /// Blends the elemental multiplier by elemental share: 40 total with 10 fire gives a share
        /// of 0.25, and a multiplier of 0.5 gives 0.75 + 0.125 = 0.875. Negative parts are ignored.
        /// </summary>
        private static float GetDamageCompositionMultiplier(HitData hit, float elementalMultiplier)
        {
            if (hit == null)
                return 1f;

            float elementalScalar = Mathf.Max(0f, hit.m_damage.m_fire)
                                  + Mathf.Max(0f, hit.m_damage.m_frost)
                                  + Mathf.Max(0f, hit.m_damage.m_lightning);

            if (elementalScalar <= 0f)
                return 1f;

            float totalScalar = Mathf.Max(0f, hit.m_damage.GetTotalDamage());
            if (totalScalar <= 0f)
                return 1f;

            // Clamp01 keeps the share at most 1 when the elemental sum exceeds the reported total.
            float elementalShare = Mathf.Clamp01(elementalScalar / totalScalar);
            return (1f - elementalShare)
                 + (elementalShare * Mathf.Max(0f, elementalMultiplier));
        }

        private static float GetSourceMultiplier(Player player, HitData hit, ExtraSkillsConfig settings)
        {
            // A null hit returns 0, which makes OnDamageTaken grant nothing.
            if (hit == null)
                return 0f;

            float environmentalMultiplier = settings != null ? settings.FortitudeEnvironmentalXpMultiplier.Value : ExtraSkillsConfig.DefaultFortitudeEnvironmentalXpMultiplier;
            float selfOrFallMultiplier = settings != null ? settings.FortitudeSelfAndFallXpMultiplier.Value : ExtraSkillsConfig.DefaultFortitudeSelfAndFallXpMultiplier;

            // Self-induced pressure and falls are not useful combat defense training.
            if (hit.m_hitType == HitData.HitType.Self
                || hit.m_hitType == HitData.HitType.EdgeOfWorld
                || hit.m_hitType == HitData.HitType.Drowning
                || hit.m_hitType == HitData.HitType.Fall)
                return Mathf.Max(0f, selfOrFallMultiplier);

            bool hasAttacker = hit.HaveAttacker();
            Character attacker = hasAttacker ? hit.GetAttacker() : null;

            // A hit that reports an attacker but cannot resolve one falls through to the
            // environmental multiplier.
            if (attacker != null)
            {
                if (attacker == player)
                    return Mathf.Max(0f, selfOrFallMultiplier);
                return 1f;
            }

            // Source-less damage counts at the environmental multiplier.
            return Mathf.Max(0f, environmentalMultiplier);
        }

        internal static void OnDamageTaken(Player player, HitData originalHit, float hpLost)
        {
            if (player == null)
                return;

            // Local player only.
            if (player != Player.m_localPlayer)
                return;

            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType))
                return;

            if (hpLost <= 0f || player.IsDead() || player.InCutscene() || player.InIntro())
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float xpPerHpLost = settings != null ? settings.FortitudeXpPerHpLost.Value : ExtraSkillsConfig.DefaultFortitudeXpPerHpLost;
            float maxXpPerHit = settings != null ? settings.FortitudeMaxXpPerHit.Value : ExtraSkillsConfig.DefaultFortitudeMaxXpPerHit;
            float elementalMultiplier = settings != null ? settings.FortitudeElementalXpMultiplier.Value : ExtraSkillsConfig.DefaultFortitudeElementalXpMultiplier;

            float sourceMultiplier = GetSourceMultiplier(player, originalHit, settings);
            // A source multiplier configured to zero ends the method before any damage math is
            // done.
            if (sourceMultiplier <= 0f)
                return;

            float damageMultiplier = GetDamageCompositionMultiplier(originalHit, elementalMultiplier);
            // Example: 20 HP lost, 0.1 XP per HP, source 1 and composition 0.875 give 1.75 XP,
            // before the per-hit cap.
            float xp = hpLost * Mathf.Max(0f, xpPerHpLost) * sourceMultiplier * damageMultiplier;
            xp = Mathf.Min(xp, Mathf.Max(0f, maxXpPerHit));

            if (xp > 0f)
                SkillXpRouter.Raise(player, Instance.SkillType, xp, "Fortitude damage");
        }

        [HarmonyPatch(typeof(Player), nameof(Player.GetBodyArmor))]
        private static class Player_GetBodyArmor_Patch
        {
            /// <summary>
            /// Priority.Last runs this postfix after other postfixes, so the bonus and the zero
            /// clamp apply to their combined result.
            /// </summary>
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)] // Add after other stat mods.
            private static void Postfix(Player __instance, ref float __result)
            {
                // The clamp keeps the final value safe even if another mod
                // temporarily produces negative body armor.
                __result = Mathf.Max(0f, __result + GetArmorBonus(__instance));
            }
        }
    }
}
