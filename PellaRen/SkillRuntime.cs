/*
 * Returns a skill's level for any player, clamped to -100..100 when signed or 0..100 when not, and
 * caches local-player reads per skill type for 0.15 seconds of unscaled time. Skills managed by
 * the compatibility layer use its effective level, and all others use Skills.GetSkillLevel.
 * Non-finite results become 0. The factor helpers map a level to -1..1 or 0..1.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PellaRen
{
    internal static class SkillRuntime
    {
        private const float LocalLevelCacheSeconds = 0.15f;
        /// <summary>
        /// Keyed by skill type only; each entry stores its player, so a read for a different player
        /// misses.
        /// </summary>
        private static readonly Dictionary<Skills.SkillType, LocalLevelCacheEntry> LocalLevelCache =
            new Dictionary<Skills.SkillType, LocalLevelCacheEntry>();

        private struct LocalLevelCacheEntry
        {
            internal Player Player;
            internal float ExpiresAt;
            internal float Level;
        }

        internal static float GetLevel(Player player, Skills.SkillType type, bool signed = true)
        {
            // A disabled custom skill always reads as 0.
            if (player == null || type == Skills.SkillType.None) return 0f;
            if (BrivovelSkillSystem.IsCustomSkill(type) && !BrivovelSkillSystem.IsSkillEnabled(type)) return 0f;

            float value;
            bool local = IsLocal(player);
            if (local && TryGetCachedLevel(player, type, out value))
                return signed ? Mathf.Clamp(value, -100f, 100f) : Mathf.Clamp(value, 0f, 100f);

            Skills skills = player.GetSkills();
            if (skills == null) return 0f;
            // The empty block is intended: on success the out parameter already holds the level.
            // If the lookup fails, GetSkillLevel overwrites the value.
            if (Compatibility.SkillsReworkedCompat.IsManaged(type) &&
                Compatibility.SkillsReworkedCompat.TryGetEffectiveSkillLevel(player, type, out value)) { }
            else
            {
                try { value = skills.GetSkillLevel(type); }
                catch { return 0f; }
            }
            value = SafeFinite(value);
            // Only local-player reads are cached; other players are read fresh each time.
            if (local)
                LocalLevelCache[type] = new LocalLevelCacheEntry { Player = player, ExpiresAt = Time.unscaledTime + LocalLevelCacheSeconds, Level = value };
            return signed ? Mathf.Clamp(value, -100f, 100f) : Mathf.Clamp(value, 0f, 100f);
        }
        private static bool TryGetCachedLevel(Player player, Skills.SkillType type, out float level)
        {
            level = 0f;
            LocalLevelCacheEntry entry;
            if (!LocalLevelCache.TryGetValue(type, out entry)) return false;
            // Entries for another player or past their expiry are removed as they are read.
            if (entry.Player != player || Time.unscaledTime >= entry.ExpiresAt)
            {
                LocalLevelCache.Remove(type);
                return false;
            }
            level = entry.Level;
            return true;
        }
        internal static void InvalidateLevelCache(Skills.SkillType type)
        {
            LocalLevelCache.Remove(type);
        }
        internal static void InvalidateAllLevelCache() { LocalLevelCache.Clear(); }
        /// <summary>
        /// A level of -40 gives -0.4, and 150 is capped to 1.
        /// </summary>
        internal static float SignedFactor(Player player, Skills.SkillType type) => Mathf.Clamp(GetLevel(player, type) / 100f, -1f, 1f);
        internal static float SignedFactor(float level) => Mathf.Clamp(level / 100f, -1f, 1f);
        /// <summary>
        /// Negative levels are clamped to 0 before dividing, so the result stays within 0..1.
        /// </summary>
        internal static float PositiveFactor(Player player, Skills.SkillType type) => Mathf.Clamp01(GetLevel(player, type, false) / 100f);
        internal static bool IsLocal(Player player) => player != null && player == Player.m_localPlayer;
        internal static float SafeFinite(float value, float fallback = 0f) => float.IsNaN(value) || float.IsInfinity(value) ? fallback : value;
    }
}
