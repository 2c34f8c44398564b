/*
 * Measures how much health the local player really lost in each Character.ApplyDamage call and
 * passes that loss to FortitudeSkill.OnDamageTaken. The prefix stores health in Harmony's __state
 * before the original runs, and the postfix compares it with health afterwards; -1 marks calls
 * that are not tracked.
 */
using HarmonyLib;

namespace PellaRen
{
    // Tracks the local player's health before and after ApplyDamage.
    public static class BrivovelDamageHub
    {
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Character_ApplyDamage_Patch
        {
            [HarmonyPrefix]
            private static void Prefix(Character __instance, out float __state)
            {
                // -1 is the sentinel for an untracked call, because a real health value is never
                // negative.
                __state = -1f;

                Player p = __instance as Player;
                if (p == null) return;
                // Only track the local player to avoid multiplayer spam / wrong attribution.
                if (p != Player.m_localPlayer) return;

                __state = p.GetHealth();
            }

            [HarmonyPostfix]
            private static void Postfix(Character __instance, HitData hit, float __state)
            {
                if (__state < 0f) return;

                Player p = __instance as Player;
                if (p == null) return;
                if (p != Player.m_localPlayer) return;

                float after = p.GetHealth();
                float taken = __state - after;
                // A zero or negative change, such as a fully blocked hit, is not reported; 80
                // before and 65 after reports 15.
                if (taken <= 0f) return;

                // Hook for Fortitude.
                FortitudeSkill.OnDamageTaken(p, hit, taken);
            }
        }
    }
}
