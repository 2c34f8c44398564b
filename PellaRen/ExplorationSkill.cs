/*
 * Grants Exploration XP from three sources: newly revealed minimap pixels, a first-time biome, and
 * a named location not yet recorded for the character. The skill also widens the radius of minimap
 * explore passes centred on the local player. The Explore(Vector3, float) patch opens a tracked
 * pass and enlarges its radius. During that pass, the Explore(int, int) patch counts successful
 * pixel reveals into the shared counters s_trackingDepth and s_newPixelsThisPass, and when the
 * outermost pass closes, the count is converted into capped XP. Biome XP compares the known-biome
 * count around AddKnownBiome, while location XP is deduplicated by hashed keys kept in the
 * player's custom data.
 */
using System;
using System.Globalization;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    // Exploration is the world-knowledge skill.
    public sealed class ExplorationSkill : BaseSkill
    {
        private static ExplorationSkill _instance;
        /// <summary>
        /// Custom-data key under which the pipe-separated list of 8-digit hex location hashes is
        /// stored per player.
        /// </summary>
        private const string KnownLocationsCustomDataKey = "PellaRen.Exploration.KnownLocationHashes";

        /// <summary>
        /// s_trackingDepth counts nested tracked Explore calls; s_newPixelsThisPass counts pixels
        /// revealed since the outermost one began.
        /// </summary>
        private static int s_trackingDepth;
        private static int s_newPixelsThisPass;

        public static ExplorationSkill Instance => _instance ?? (_instance = new ExplorationSkill());

        internal static void ResetRuntimeState()
        {
            s_trackingDepth = 0;
            s_newPixelsThisPass = 0;
        }

        private ExplorationSkill()
            : base(15004, "explorationskill", "exploration")
        {
        }

        /// <summary>
        /// Every XP path and the radius widening pass through this gate, so a disabled skill stops
        /// all of them.
        /// </summary>
        private static bool IsUsableLocalPlayer(Player player)
        {
            return player != null
                && player == Player.m_localPlayer
                && !player.IsDead()
                && !player.InCutscene()
                && !player.InIntro()
                && BrivovelSkillSystem.IsSkillEnabled(Instance.SkillType);
        }

        private static float GetPixelSize(Minimap minimap)
        {
            // Falls back to 64 when the minimap is missing or its pixel size is zero, negative,
            // NaN or infinite.
            if (minimap == null)
                return 64f;

            float pixelSize = minimap.m_pixelSize;
            return pixelSize > 0f && !float.IsNaN(pixelSize) && !float.IsInfinity(pixelSize)
                ? pixelSize
                : 64f;
        }

        // Widens the explore radius around the player. XP is handled
        // separately by pixel/location/biome hooks.
        private static float GetExploreRadiusFor(Player player, Minimap minimap, float callerRadius)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            float baseRadius = Mathf.Max(0f, settings != null ? settings.ExplorationBaseRadius.Value : ExtraSkillsConfig.DefaultExplorationBaseRadius);
            // The starting radius is at least the configured base and at least the caller's
            // radius, with negatives treated as zero.
            float callerLimitedRadius = Mathf.Max(Mathf.Max(0f, callerRadius), baseRadius);

            if (player == null)
                return callerLimitedRadius;

            if (player.GetSkills() == null)
                return callerLimitedRadius;

            float skillLevel = SkillRuntime.GetLevel(player, Instance.SkillType, signed: true);
            float pixelRingsAt100 = Mathf.Max(0f, settings != null ? settings.ExplorationBonusPixelRingsAt100.Value : ExtraSkillsConfig.DefaultExplorationBonusPixelRingsAt100);
            float effect = BrivovelSkillSystem.GetSkillEffectMultiplier(Instance.SkillType);

            // Round to whole map pixels. Level 0 adds nothing; by default level 100
            // adds five pixels to the radius.
            float rawPixels = (skillLevel / 100f) * pixelRingsAt100 * effect;
            // Rounds half away from zero: 2.5 becomes 3 and -2.5 becomes -3. Example: level 50, 5
            // rings at 100, effect 1 gives 2.5, so 3 pixels, or +192 with 64-unit pixels.
            int roundedPixels = rawPixels >= 0f
                ? Mathf.FloorToInt(rawPixels + 0.5f)
                : Mathf.CeilToInt(rawPixels - 0.5f);

            float configuredRadius = callerLimitedRadius + roundedPixels * GetPixelSize(minimap);

            float minimumMultiplier = settings != null ? settings.ExplorationMinimumRadiusMultiplier.Value : 0.5f;
            // Positive results pass unchanged; a negative level can shrink the radius, but only
            // down to the caller-limited radius times the multiplier clamped to 0.1–1 (100 and 0.5
            // give a floor of 50).
            float minimumRadius = Mathf.Max(callerLimitedRadius * Mathf.Clamp(minimumMultiplier, 0.1f, 1f), configuredRadius);
            return minimumRadius;
        }

        private static void Award(Player player, float rawXp)
        {
            if (!IsUsableLocalPlayer(player))
                return;

            // Zero, negative, NaN and infinite amounts never reach the XP router.
            if (rawXp <= 0f || float.IsNaN(rawXp) || float.IsInfinity(rawXp))
                return;

            SkillXpRouter.Raise(player, Instance.SkillType, rawXp, "Exploration");
        }

        private static void AwardPixels(Player player, int newPixels)
        {
            if (!IsUsableLocalPlayer(player) || newPixels <= 0)
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            float perPixel = Mathf.Max(0f, settings != null ? settings.ExplorationXpPerNewPixel.Value : ExtraSkillsConfig.DefaultExplorationXpPerNewPixel);
            float maxPerPass = Mathf.Max(0f, settings != null ? settings.ExplorationMaxPixelXpPerPass.Value : ExtraSkillsConfig.DefaultExplorationMaxPixelXpPerPass);
            // Pixel XP is capped per pass; for example, 40 pixels at 0.05 gives 2, and a cap of 1
            // reduces it to 1.
            float rawXp = Mathf.Min(newPixels * perPixel, maxPerPass);
            Award(player, rawXp);
        }

        private static int GetKnownBiomeCount(Player player)
        {
            if (player == null || player.m_knownBiome == null)
                return 0;

            return player.m_knownBiome.Count;
        }

        private static string BuildLocationKey(object[] args)
        {
            // A null key makes MarkLocationSeenByThisMod return false, so no XP is given.
            if (args == null || args.Length == 0)
                return null;

            // The non-empty string arguments form the discovery key.
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                string text = args[i] as string;
                if (text != null && text.Length > 0)
                {
                    if (builder.Length > 0) builder.Append('|');
                    builder.Append(text);
                }
            }

            // Arguments "a", 5, "b" give "a|b": non-string and empty-string arguments are dropped
            // while any string remains.
            if (builder.Length > 0)
                return builder.ToString();

            // Fallback: format every non-null argument with the invariant culture.
            builder = new StringBuilder();
            for (int i = 0; i < args.Length; i++)
            {
                object arg = args[i];
                if (arg == null)
                    continue;
                if (builder.Length > 0) builder.Append('|');
                IFormattable formattable = arg as IFormattable;
                builder.Append(formattable != null
                    ? formattable.ToString(null, CultureInfo.InvariantCulture)
                    : arg.ToString());
            }

            return builder.Length > 0 ? builder.ToString() : null;
        }

        private static bool MarkLocationSeenByThisMod(Player player, string stableKey)
        {
            if (player == null || string.IsNullOrEmpty(stableKey) || player.m_customData == null)
                return false;

            // Hash the key before storing it to keep the per-character data compact.
            string hash = BrivovelHashCompat.StableHash(stableKey).ToString("X8", CultureInfo.InvariantCulture);
            string existing;
            player.m_customData.TryGetValue(KnownLocationsCustomDataKey, out existing);
            // Wrapping both the list and the hash in pipes matches only whole entries, never a
            // hash that occurs inside a longer neighbour.
            string searchable = "|" + (existing ?? string.Empty) + "|";
            string wanted = "|" + hash + "|";
            // A key seen before returns false, so a location is rewarded at most once per
            // character.
            if (searchable.IndexOf(wanted, StringComparison.Ordinal) >= 0)
                return false;

            player.m_customData[KnownLocationsCustomDataKey] = string.IsNullOrEmpty(existing)
                ? hash
                : existing + "|" + hash;
            return true;
        }

        private static void EndTrackedPass(Player player, bool award)
        {
            // An unmatched end call is ignored rather than driving the depth negative.
            if (s_trackingDepth <= 0)
                return;

            s_trackingDepth -= 1;
            // Inner passes only decrement; only the outermost reads and clears the pixel count.
            if (s_trackingDepth != 0)
                return;

            int newPixels = s_newPixelsThisPass;
            s_newPixelsThisPass = 0;
            // With award false, the pixels counted in the pass are discarded.
            if (award)
                AwardPixels(player, newPixels);
        }

        // Exploration hooks. These live here so the XP/training rules stay together.
        internal static class ExplorationPatches
        {
            // The outer depth prevents nested calls from double-counting and keeps the
            // newly explored pixel count tied to this exact overridden-radius pass.
            // Only passes centred on the local player are widened.
            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(Vector3), typeof(float) })]
            private static class Minimap_Explore_VectorRadius_Patch
            {
                [HarmonyPrefix]
                private static void Prefix(Minimap __instance, Vector3 p, ref float radius, out bool __state)
                {
                    __state = false;
                    Player player = Player.m_localPlayer;
                    if (!IsUsableLocalPlayer(player))
                        return;

                    // Only passes centred within 2 m of the player (squared distance 4) are
                    // tracked and widened.
                    if ((p - player.transform.position).sqrMagnitude > 4f)
                        return;

                    __state = true;
                    // The counter resets only when the outermost pass starts, so nested passes add
                    // into one shared total.
                    if (s_trackingDepth == 0)
                        s_newPixelsThisPass = 0;
                    s_trackingDepth += 1;
                    radius = GetExploreRadiusFor(player, __instance, radius);
                }

                [HarmonyPostfix]
                private static void Postfix(bool __state)
                {
                    if (!__state)
                        return;
                    EndTrackedPass(Player.m_localPlayer, award: true);
                }

                [HarmonyFinalizer]
                private static Exception Finalizer(bool __state, Exception __exception)
                {
                    // When the original throws, Harmony skips the postfix, so the finalizer closes
                    // the pass without XP to keep the depth balanced; returning the exception
                    // rethrows it unchanged.
                    if (__state && __exception != null)
                        EndTrackedPass(Player.m_localPlayer, award: false);
                    return __exception;
                }
            }

            [HarmonyPatch(typeof(Minimap), nameof(Minimap.Explore), new[] { typeof(int), typeof(int) })]
            private static class Minimap_Explore_Pixel_Patch
            {
                [HarmonyPostfix]
                private static void Postfix(bool __result)
                {
                    // Only reveals that return true inside a tracked pass count; pixel reveals
                    // outside a pass give nothing.
                    if (s_trackingDepth > 0 && __result)
                        s_newPixelsThisPass += 1;
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownBiome))]
            private static class Player_AddKnownBiome_Patch
            {
                [HarmonyPrefix]
                private static void Prefix(Player __instance, out int __state)
                {
                    // -1 marks an ineligible call so the postfix does nothing.
                    __state = IsUsableLocalPlayer(__instance) ? GetKnownBiomeCount(__instance) : -1;
                }

                [HarmonyPostfix]
                private static void Postfix(Player __instance, int __state)
                {
                    if (__state < 0 || !IsUsableLocalPlayer(__instance))
                        return;

                    // An unchanged count means the biome was already known, so no XP is given.
                    if (GetKnownBiomeCount(__instance) <= __state)
                        return;

                    ExtraSkillsConfig settings = BesRuntime.Settings;
                    float discoveryXp = settings != null ? settings.ExplorationBiomeDiscoveryXp.Value : ExtraSkillsConfig.DefaultExplorationBiomeDiscoveryXp;
                    Award(__instance, Mathf.Max(0f, discoveryXp));
                }
            }

            [HarmonyPatch(typeof(Player), nameof(Player.AddKnownLocationName))]
            private static class Player_AddKnownLocationName_Patch
            {
                [HarmonyPostfix]
                private static void Postfix(Player __instance, object[] __args)
                {
                    if (!IsUsableLocalPlayer(__instance))
                        return;

                    string locationKey = BuildLocationKey(__args);
                    // Recording happens before the XP award, so a repeat call with the same
                    // arguments stops here.
                    if (!MarkLocationSeenByThisMod(__instance, locationKey))
                        return;

                    ExtraSkillsConfig settings = BesRuntime.Settings;
                    float discoveryXp = settings != null ? settings.ExplorationLocationDiscoveryXp.Value : ExtraSkillsConfig.DefaultExplorationLocationDiscoveryXp;
                    Award(__instance, Mathf.Max(0f, discoveryXp));
                }
            }
        }
    }
}
