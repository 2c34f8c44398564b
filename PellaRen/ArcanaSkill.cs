/*
 * Defines the Arcana skill, a lazily created singleton registered under id 15002, and ties it to
 * eitr. GetBonusEitr scales a configured maximum by the player's signed factor for the skill. Two
 * Harmony patches on Player grant experience through SkillXpRouter: one when the local player eats
 * food with eitr, one when RPC_UseEitr actually lowers their eitr. Settings come from
 * BesRuntime.Settings, with the ExtraSkillsConfig defaults used while it is null.
 */
namespace PellaRen;

public sealed class ArcanaSkill : BaseSkill
{
    private static ArcanaSkill _instance;
    /// <summary>
    /// The first read runs the private constructor, whose base call registers the skill; before
    /// that SkillType is still None.
    /// </summary>
    public static ArcanaSkill Instance => _instance ??= new ArcanaSkill();
    private ArcanaSkill() : base(15002, "arcanaskill", "arcana") { }

    internal static void ResetRuntimeState()
    {
    }

    internal static float GetBonusEitr(Player p)
    {
        // A null player or a disabled skill gives zero; otherwise, for example, a factor of 0.5
        // with a bonus of 20 at level 100 and a multiplier of 1 gives 10.
        if (p == null || !BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType)) return 0f;
        ExtraSkillsConfig settings = BesRuntime.Settings;
        float maxBonus = settings != null ? settings.ArcanaEitrBonusAt100.Value : ExtraSkillsConfig.DefaultArcanaEitrBonusAt100;
        return SkillRuntime.SignedFactor(p, Instance.SkillType) * maxBonus * BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
    }

    [HarmonyPatch(typeof(Player), nameof(Player.EatFood))]
    private static class EatPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance, ItemDrop.ItemData item, ref bool __result)
        {
            // Only a successful eat by the local player of food with positive eitr counts. XP is
            // that eitr times the per-eitr rate, capped per eat: 40 eitr at a rate of 0.5 gives
            // 20, which a cap of 10 cuts to 10.
            if (!__result || !SkillRuntime.IsLocal(__instance) || item == null || item.m_shared == null || item.m_shared.m_foodEitr <= 0f) return;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float raw = item.m_shared.m_foodEitr * (settings != null ? settings.ArcanaFoodXpPerEitr.Value : ExtraSkillsConfig.DefaultArcanaFoodXpPerEitr);
            raw = Mathf.Min(raw, settings != null ? settings.ArcanaMaxFoodXpPerEat.Value : ExtraSkillsConfig.DefaultArcanaMaxFoodXpPerEat);
            SkillXpRouter.Raise(__instance, ArcanaSkill.Instance.SkillType, raw, "Arcana food");
        }
    }

    [HarmonyPatch(typeof(Player), "RPC_UseEitr", new[]{typeof(long), typeof(float)})]
    private static class SpendPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Player __instance, float v, out float __state)
        {
            // Harmony hands __state from this prefix to Postfix; -1 marks a non-local player so
            // Postfix skips the call.
            __state = SkillRuntime.IsLocal(__instance) ? __instance.GetEitr() : -1f;
        }
        [HarmonyPostfix]
        private static void Postfix(Player __instance, float v, float __state)
        {
            if (__state < 0f || !SkillRuntime.IsLocal(__instance)) return;
            // Only the measured drop counts, clamped at zero, so a call that leaves eitr unchanged
            // or higher grants nothing; 80 before and 65 after is 15 spent.
            float spent = Mathf.Max(0f, __state - __instance.GetEitr());
            if (spent <= 0f) return;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float raw = spent * (settings != null ? settings.ArcanaXpPerEitrSpent.Value : ExtraSkillsConfig.DefaultArcanaXpPerEitrSpent);
            raw = Mathf.Min(raw, settings != null ? settings.ArcanaMaxXpPerSpendEvent.Value : ExtraSkillsConfig.DefaultArcanaMaxXpPerSpendEvent);
            SkillXpRouter.Raise(__instance, ArcanaSkill.Instance.SkillType, raw, "Arcana spend");
        }
    }
}
