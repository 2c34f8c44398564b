namespace PellaRen
{
    /// <summary>
    /// Adds the Vitality, Endurance and Arcana bonuses to the player's max health, stamina and
    /// eitr. The bonuses are cached briefly per player; any skill raise clears the cache.
    /// </summary>
    internal static class ResourceCapacityBonus
    {
        private const float CacheSeconds = 0.5f;

        private static Player s_cachedPlayer;
        private static float s_cacheExpiresAt;
        private static float s_hp;
        private static float s_stamina;
        private static float s_eitr;

        internal static void Invalidate()
        {
            s_cachedPlayer = null;
            s_cacheExpiresAt = 0f;
        }

        private static void Refresh(Player player)
        {
            if (ReferenceEquals(s_cachedPlayer, player) && Time.unscaledTime < s_cacheExpiresAt) return;
            s_hp = VitalitySkill.GetBonusHp(player);
            s_stamina = EnduranceSkill.GetBonusStamina(player);
            s_eitr = ArcanaSkill.GetBonusEitr(player);
            s_cachedPlayer = player;
            s_cacheExpiresAt = Time.unscaledTime + CacheSeconds;
        }

        [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
        private static class Player_GetTotalFoodValue_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance, ref float hp, ref float stamina, ref float eitr)
            {
                if (__instance == null) return;
                Refresh(__instance);
                hp += s_hp;
                stamina += s_stamina;
                eitr += s_eitr;
            }
        }
    }
}
