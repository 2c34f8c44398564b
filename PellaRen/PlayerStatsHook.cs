namespace PellaRen
{
    /// <summary>
    /// The one per-frame hook on the player's stats update, handing on to the skills and bonuses
    /// that follow the player's movement and stance.
    /// </summary>
    [HarmonyPatch(typeof(Player), "UpdateStats", typeof(float))]
    internal static class PlayerStatsHook
    {
        [HarmonyPostfix]
        private static void Postfix(Player __instance)
        {
            HaulingSkill.OnPlayerStatsUpdate(__instance);
            SailingSkill.OnPlayerStatsUpdate(__instance);
            SneakSpeedBonus.OnPlayerStatsUpdate(__instance);
        }
    }
}
