/*
 * Adds a skill that raises the player's maximum Eitr and trains from eating Eitr food and from
 * spending Eitr. A postfix on GetTotalFoodValue adds GetBonusEitr to the eitr total. A postfix on
 * EatFood passes the eaten item's Eitr value to RaiseFromFood once the eat succeeds. A prefix and
 * postfix pair on RPC_UseEitr snapshots Eitr before the call and passes the observed drop to
 * RaiseFromActualEitrSpend. Both training paths act only for the local player while the skill is
 * enabled, and every read of Launch.Settings falls back to built-in defaults when it is null.
 */
using HarmonyLib;
using UnityEngine;
using PellaRen;

namespace PellaRen
{
    public sealed class ArcanaSkill : BaseSkill
    {
        private static ArcanaSkill _instance;
        /// <summary>
        /// The single instance is created on first access; the patches and helpers reach the skill
        /// type through it.
        /// </summary>
        public static ArcanaSkill Instance => _instance ?? (_instance = new ArcanaSkill());
        private ArcanaSkill() : base(15002, "arcanaskill", "Arcana",
            "Increases your base maximum Eitr. Improves by eating Eitr food and actually spending Eitr.", "arcana") { }

        internal static float GetBonusEitr(Player player)
        {
            if (player == null) return 0f;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
            Skills skills = player.GetSkills();
            if (skills == null) return 0f;
            // The level is clamped to 0..100, so the bonus tops out at maxBonus times the
            // multiplier. For example, level 50 with maxBonus 10 and multiplier 1 gives 0.5 * 10 *
            // 1 = 5 Eitr.
            float level = Mathf.Clamp(skills.GetSkillLevel(Instance.SkillType), 0f, 100f);
            if (level <= 0f) return 0f;
            ExtraSkillsConfig cfg = Launch.Settings;
            float maxBonus = cfg != null ? cfg.ArcanaEitrBonusAt100.Value : 10f;
            float multiplier = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
            return (level / 100f) * Mathf.Max(0f, maxBonus) * multiplier;
        }

        private static void RaiseFromFood(Player player, float foodEitr)
        {
            if (player == null || player != Player.m_localPlayer) return;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return;
            if (foodEitr <= 0f) return;

            ExtraSkillsConfig cfg = Launch.Settings;
            float perEitr = cfg != null ? cfg.ArcanaFoodXpPerEitr.Value : 0.02f;
            float maxXp = cfg != null ? cfg.ArcanaMaxFoodXpPerEat.Value : 2f;
            // The XP is proportional to the food's Eitr and capped per meal. With the defaults, 40
            // Eitr gives 40 * 0.02 = 0.8 XP, while 150 Eitr would give 3 and is capped to 2.
            float xp = Mathf.Min(foodEitr * Mathf.Max(0f, perEitr), Mathf.Max(0f, maxXp));
            if (xp > 0f) BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, xp);
        }

        private static void RaiseFromActualEitrSpend(Player player, float spent)
        {
            if (player == null || player != Player.m_localPlayer) return;
            if (!BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return;
            // Drops in Eitr while dead, in a cutscene or in the intro give no XP.
            if (spent <= 0f || player.IsDead() || player.InCutscene() || player.InIntro()) return;

            ExtraSkillsConfig cfg = Launch.Settings;
            float perEitr = cfg != null ? cfg.ArcanaXpPerEitrSpent.Value : 0.02f;
            float maxXp = cfg != null ? cfg.ArcanaMaxXpPerSpendEvent.Value : 2f;
            // With the defaults, spending 30 Eitr gives 0.6 XP, and any single spend is capped at
            // 2 XP.
            float xp = Mathf.Min(spent * Mathf.Max(0f, perEitr), Mathf.Max(0f, maxXp));
            if (xp > 0f) BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, xp);
        }

        internal static class ArcanaPatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.GetTotalFoodValue))]
            private static class Player_GetTotalFoodValue_Patch
            {
                static void Postfix(Player __instance, ref float eitr)
                {
                    float bonus = GetBonusEitr(__instance);
                    // The bonus is added to the eitr value the original method computed, so
                    // anything reading the food totals sees the raised maximum.
                    if (bonus > 0f) eitr += bonus;
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
            private static class Player_EatFood_Patch
            {
                static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
                {
                    // A false result means the food was not eaten, so no XP is given.
                    if (!__result || __instance == null || item?.m_shared == null) return;
                    RaiseFromFood(__instance, item.m_shared.m_foodEitr);
                }
            }

            // Compares Eitr before and after the request so only Eitr actually spent is counted.
            [HarmonyPatch(typeof(Player), nameof(Player.RPC_UseEitr), typeof(long), typeof(float))]
            private static class Player_RPC_UseEitr_Patch
            {
                /// <summary>
                /// First priority makes the snapshot come before other prefixes run, and Last
                /// priority on the postfix reads Eitr after other postfixes.
                /// </summary>
                [HarmonyPriority(Priority.First)]
                static void Prefix(Player __instance, out float __state)
                {
                    // -1 marks a non-local player so the postfix skips it.
                    __state = -1f;
                    if (__instance == null || __instance != Player.m_localPlayer) return;
                    __state = __instance.GetEitr();
                }

                [HarmonyPriority(Priority.Last)]
                static void Postfix(Player __instance, float __state)
                {
                    if (__state < 0f || __instance == null) return;
                    // If Eitr was 50 before and 38 after, spent is 12. A request that leaves Eitr
                    // unchanged gives zero and awards nothing.
                    float spent = __state - __instance.GetEitr();
                    if (spent > 0f) RaiseFromActualEitrSpend(__instance, spent);
                }
            }
        }
    }
}
