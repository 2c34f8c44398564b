/*
 * Widens the radius the minimap reveals around the player and trains from newly explored map
 * pixels, newly known biomes and new named locations. When Explore(Vector3, float) is called near
 * the local player, its prefix opens a tracking pass and enlarges the radius. While a pass is
 * open, the Explore(int, int) postfix counts every call that returns true. The outer postfix
 * closes the pass and turns the count into capped XP, and a finalizer closes it without XP if
 * Explore throws. The depth and counter are static, so nested calls fold into the outermost pass.
 * Biome XP follows growth of the known-biome count, and location XP follows a location hash not
 * yet stored in the player's custom data.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;
using PellaRen;

namespace PellaRen
{
    public sealed class ExplorationSkill : BaseSkill
    {
        /// <summary>
        /// Under this key the player's custom data holds a pipe-separated list of 8-digit hex
        /// hashes.
        /// </summary>
        private const string KnownLocationsCustomDataKey =
            "PellaRen.Exploration.KnownLocationHashes";

        /// <summary>
        /// The depth counts open Explore(Vector3, float) calls being tracked. The pixel count is
        /// reset only when the outermost call opens.
        /// </summary>
        private static int s_trackingDepth;
        private static int s_newPixelsThisPass;

        private static ExplorationSkill _instance;
        public static ExplorationSkill Instance => _instance ?? (_instance = new ExplorationSkill());

        private ExplorationSkill() : base(15004, "explorationskill", "Exploration",
            "Expands map discovery in visible pixel-ring milestones. Improves by uncovering new map pixels, biomes, and named locations.", "exploration") { }

        /// <summary>
        /// Every award path and both Explore hooks gate on this check.
        /// </summary>
        private static bool IsUsableLocalPlayer(Player player)
        {
            return player != null &&
                   player == Player.m_localPlayer &&
                   !player.IsDead() &&
                   !player.InCutscene() &&
                   !player.InIntro() &&
                   BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType);
        }

        private static float GetPixelSize(Minimap minimap)
        {
            if (minimap == null) return 64f;
            float pixelSize = minimap.m_pixelSize;
            // 64 is used when there is no minimap or the pixel size is not a positive finite
            // number.
            return pixelSize > 0f && !float.IsNaN(pixelSize) && !float.IsInfinity(pixelSize) ? pixelSize : 64f;
        }

        private static float GetExploreRadiusFor(Player player, Minimap minimap, float callerRadius)
        {
            ExtraSkillsConfig cfg = Launch.Settings;
            float baseRadius = Mathf.Max(0f, cfg != null ? cfg.ExplorationBaseRadius.Value : 100f);
            // The caller's radius is raised to the configured base and never lowered. For example,
            // a caller radius of 50 with base 100 gives 100.
            float requested = Mathf.Max(Mathf.Max(0f, callerRadius), baseRadius);
            if (player == null) return requested;

            Skills skills = player.GetSkills();
            if (skills == null) return requested;

            float level = Mathf.Clamp(skills.GetSkillLevel(Instance.SkillType), 0f, 100f);
            float maxRings = Mathf.Max(0f, cfg != null ? cfg.ExplorationBonusPixelRingsAt100.Value : 5f);
            float multiplier = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);
            // The ring count is rounded half up. For example, level 60 with 5 rings at 100 and
            // multiplier 1 gives 3 + 0.5, floored to 3 rings. With pixel size 64 that adds 192 to
            // the radius.
            int bonusRings = Mathf.Max(0, Mathf.FloorToInt((level / 100f) * maxRings * multiplier + 0.5f));

            // Add whole-pixel rings on top of the requested radius.
            return requested + bonusRings * GetPixelSize(minimap);
        }

        private static void Award(Player player, float rawXp)
        {
            if (!IsUsableLocalPlayer(player)) return;
            // NaN and infinite amounts are rejected before they reach the skill system.
            if (rawXp <= 0f || float.IsNaN(rawXp) || float.IsInfinity(rawXp)) return;
            BrivovelSkillSystem.RaiseSkill(player, Instance.SkillType, rawXp);
        }

        private static void AwardPixels(Player player, int newPixels)
        {
            if (!IsUsableLocalPlayer(player) || newPixels <= 0) return;

            ExtraSkillsConfig cfg = Launch.Settings;
            float perPixel = Mathf.Max(0f, cfg != null ? cfg.ExplorationXpPerNewPixel.Value : 0.06f);
            float maxPass = Mathf.Max(0f, cfg != null ? cfg.ExplorationMaxPixelXpPerPass.Value : 1f);
            // With the defaults, 10 new pixels give 0.6 XP, and 30 pixels would give 1.8 and are
            // capped to 1 per pass.
            float xp = Mathf.Min(newPixels * perPixel, maxPass);
            Award(player, xp);
        }

        private static int GetKnownBiomeCount(Player player)
        {
            if (player == null || player.m_knownBiome == null) return 0;
            return player.m_knownBiome.Count;
        }

        /// <summary>
        /// Non-empty string arguments are joined with '|', so ("A", "B") gives "A|B". Only if there
        /// are none are all non-null arguments formatted with the invariant culture. Null is
        /// returned when nothing usable remains.
        /// </summary>
        private static string BuildLocationKey(object[] args)
        {
            if (args == null || args.Length == 0) return null;

            StringBuilder strings = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                string value = args[i] as string;
                if (value == null || value.Length == 0) continue;
                if (strings.Length > 0) strings.Append('|');
                strings.Append(value);
            }
            if (strings.Length > 0) return strings.ToString();

            StringBuilder flattened = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                object value = args[i];
                if (value == null) continue;
                if (flattened.Length > 0) flattened.Append('|');
                IFormattable formattable = value as IFormattable;
                if (formattable != null) flattened.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                else flattened.Append(value.ToString());
            }
            return flattened.Length > 0 ? flattened.ToString() : null;
        }

        // Remembers hashes of seen locations in the player's custom data so each
        // location awards experience only once.
        private static bool MarkLocationSeenByThisMod(Player player, string stableKey)
        {
            if (player == null || string.IsNullOrEmpty(stableKey) || player.m_customData == null) return false;

            // The hash is formatted as 8 uppercase hex digits, so each stored token has a fixed
            // width.
            string hashHex = BrivovelHashCompat.StableHash(stableKey).ToString("X8", CultureInfo.InvariantCulture);
            string marker;
            player.m_customData.TryGetValue(KnownLocationsCustomDataKey, out marker);
            // Padding both sides with '|' means only whole tokens match. For example, the marker
            // "AAAA1111|BBBB2222" becomes "|AAAA1111|BBBB2222|".
            string haystack = "|" + (marker ?? string.Empty) + "|";
            string needle = "|" + hashHex + "|";
            if (haystack.IndexOf(needle, StringComparison.Ordinal) >= 0) return false;

            // The first hash is stored bare, and later ones are appended after a '|'.
            player.m_customData[KnownLocationsCustomDataKey] =
                string.IsNullOrEmpty(marker) ? hashHex : marker + "|" + hashHex;
            return true;
        }

        private static void EndTrackedPass(Player player, bool award)
        {
            // Extra closes at depth 0 do nothing. Only the close that brings the depth back to 0
            // reads and clears the pixel count.
            if (s_trackingDepth <= 0) return;
            s_trackingDepth--;
            if (s_trackingDepth != 0) return;

            int newPixels = s_newPixelsThisPass;
            s_newPixelsThisPass = 0;
            if (award) AwardPixels(player, newPixels);
        }

        internal static class ExplorationPatches
        {
            // A finalizer unwinds the tracking depth if Explore throws. The caller's radius is
            // never lowered; it is floored and whole-pixel rings are added.
            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore),
                typeof(Vector3), typeof(float))]
            private static class Minimap_Explore_VectorRadius_Patch
            {
                static void Prefix(Minimap __instance, Vector3 p, ref float radius, out bool __state)
                {
                    __state = false;
                    Player player = Player.m_localPlayer;
                    if (!IsUsableLocalPlayer(player)) return;
                    // Only Explore calls centred within 2 m of the player (squared distance 4) are
                    // treated as the player's own exploration. Other calls run unchanged and
                    // untracked.
                    if ((p - player.transform.position).sqrMagnitude > 4f) return;

                    __state = true;
                    if (s_trackingDepth == 0) s_newPixelsThisPass = 0;
                    s_trackingDepth++;
                    // Radius is passed by ref, so the original Explore runs with the enlarged
                    // value.
                    radius = GetExploreRadiusFor(player, __instance, radius);
                }

                static void Postfix(bool __state)
                {
                    if (!__state) return;
                    EndTrackedPass(Player.m_localPlayer, true);
                }

                /// <summary>
                /// Returning the same exception lets it propagate unchanged after the pass is
                /// closed.
                /// </summary>
                static Exception Finalizer(bool __state, Exception __exception)
                {
                    if (__state && __exception != null) EndTrackedPass(Player.m_localPlayer, false);
                    return __exception;
                }
            }

            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), typeof(int), typeof(int))]
            private static class Minimap_Explore_Pixel_Patch
            {
                static void Postfix(bool __result)
                {
                    // Calls outside a tracked pass, or that return false, are not counted.
                    if (s_trackingDepth > 0 && __result) s_newPixelsThisPass++;
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome))]
            private static class Player_AddKnownBiome_Patch
            {
                static void Prefix(Player __instance, out int __state)
                {
                    // -1 marks an unusable player so the postfix skips it.
                    __state = IsUsableLocalPlayer(__instance) ? GetKnownBiomeCount(__instance) : -1;
                }

                static void Postfix(Player __instance, int __state)
                {
                    if (__state < 0 || !IsUsableLocalPlayer(__instance)) return;
                    // If the count did not grow, the biome was already known and no XP is given.
                    if (GetKnownBiomeCount(__instance) <= __state) return;
                    ExtraSkillsConfig cfg = Launch.Settings;
                    float xp = cfg != null ? cfg.ExplorationBiomeDiscoveryXp.Value : 1.5f;
                    Award(__instance, Mathf.Max(0f, xp));
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownLocationName))]
            private static class Player_AddKnownLocationName_Patch
            {
                static void Postfix(Player __instance, object[] __args)
                {
                    if (!IsUsableLocalPlayer(__instance)) return;
                    string key = BuildLocationKey(__args);
                    // A null or empty key, missing custom data or an already stored hash all
                    // return false, so each location pays once per character.
                    if (!MarkLocationSeenByThisMod(__instance, key)) return;
                    ExtraSkillsConfig cfg = Launch.Settings;
                    float xp = cfg != null ? cfg.ExplorationLocationDiscoveryXp.Value : 0.75f;
                    Award(__instance, Mathf.Max(0f, xp));
                }
            }
        }
    }
}
