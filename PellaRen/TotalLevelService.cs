/*
 * Builds a player's total level as a snapshot. The native value averages each eligible skill's
 * level plus its in-level progress. When SkillsReworked is selected, or Auto is set and it is
 * active, its character progress is used instead, with the native average kept as
 * SecondarySkillAverage. Get keeps the last snapshot for one player for half a second of unscaled
 * time, and Invalidate, which the RaiseSkill postfix calls, drops it. GetNative never uses the
 * cache and reuses one static Seen set on every call.
 */
namespace PellaRen
{
    internal static class TotalLevelService
    {
        private const float SnapshotCacheSeconds = 0.5f;
        private static Player s_cachedPlayer;
        private static float s_cacheExpiresAt;
        private static TotalLevelSnapshot s_cachedSnapshot;
        private static readonly HashSet<Skills.SkillType> Seen = new HashSet<Skills.SkillType>();

        internal static void Invalidate()
        {
            s_cachedPlayer = null;
            s_cacheExpiresAt = 0f;
        }

        internal static TotalLevelSnapshot Get(Player player)
        {
            // A hit needs the same player and an unexpired time; Invalidate nulls the cached
            // player, so the next Get always rebuilds.
            if (player != null &&
                s_cachedPlayer == player &&
                Time.unscaledTime < s_cacheExpiresAt)
                return s_cachedSnapshot;

            TotalLevelSnapshot native = GetNative(player);
            // A null player gets the default all-zero snapshot, which is never cached.
            if (player == null)
                return native;

            TotalLevelProviderMode selected = BesRuntime.Settings != null
                ? (TotalLevelProviderMode)BesRuntime.Settings.TotalLevelProvider.Value
                : TotalLevelProviderMode.Auto;

            bool useSkillsReworked =
                selected == TotalLevelProviderMode.SkillsReworked ||
                (selected == TotalLevelProviderMode.Auto &&
                 Compatibility.SkillsReworkedCompat.IsActive);

            if (useSkillsReworked &&
                Compatibility.SkillsReworkedCompat.TryGetCharacterProgress(
                    player,
                    out float total,
                    out float currentProgress))
            {
                // Total 12 with progress 0.4 gives ContinuousLevel 12.4, WholeLevel 12 and
                // Progress01 0.4; a progress of 1.7 is clamped to 1, giving 13.
                TotalLevelSnapshot sr = new TotalLevelSnapshot
                {
                    ContinuousLevel = total + Mathf.Clamp01(currentProgress),
                    WholeLevel = Mathf.FloorToInt(total),
                    Progress01 = Mathf.Clamp01(currentProgress),
                    SkillCount = native.SkillCount,
                    SkillsReworkedPrimary = true,
                    SecondarySkillAverage = native.ContinuousLevel
                };
                Cache(player, sr);
                return sr;
            }

            Cache(player, native);
            return native;
        }

        internal static TotalLevelSnapshot GetNative(Player player)
        {
            TotalLevelSnapshot result = default;
            if (player == null)
                return result;

            Skills skills = player.GetSkills();
            if (skills == null || skills.m_skills == null)
                return result;

            // A skill type listed twice in m_skills is counted only once.
            Seen.Clear();
            double sum = 0d;
            int count = 0;

            for (int i = 0; i < skills.m_skills.Count; i++)
            {
                Skills.SkillDef def = skills.m_skills[i];
                if (def == null)
                    continue;

                Skills.SkillType type = def.m_skill;
                if (!IsEligible(type) || !Seen.Add(type))
                    continue;

                Skills.Skill skill;
                // A GetSkill that throws skips that skill rather than aborting the whole total.
                try { skill = skills.GetSkill(type); }
                catch { continue; }
                if (skill == null)
                    continue;

                float effective;
                float progress = 0f;

                if (Compatibility.SkillsReworkedCompat.IsActive &&
                    Compatibility.SkillsReworkedCompat.IsManaged(type) &&
                    Compatibility.SkillsReworkedCompat.TryGetEffectiveSkillLevel(
                        player,
                        type,
                        out float managed))
                {
                    // Use the SkillsReworked level and ignore the native
                    // within-level percentage.
                    effective = Mathf.Clamp(managed, 0f, 100f);
                    progress = 0f;
                }
                else
                {
                    effective = Mathf.Clamp(skill.m_level, -100f, 100f);
                    try { progress = Mathf.Clamp01(skill.GetLevelPercentage()); }
                    catch { progress = 0f; }
                }

                // A skill at 37 with progress 0.5 adds 37.5; a skill at 100 adds exactly 100
                // whatever its progress reads.
                float contribution = effective + progress;
                if (effective >= 100f)
                    contribution = 100f;

                sum += contribution;
                count++;
            }

            // Contributions 20.5, 30 and 100 average to about 50.17, giving WholeLevel 50 and
            // Progress01 about 0.17; with no eligible skills every field stays 0.
            float average = count > 0 ? (float)(sum / count) : 0f;
            int whole = Mathf.FloorToInt(average);
            float fraction = average - whole;

            // FloorToInt rounds down, so a negative average of -2.3 gives whole -3 and fraction
            // 0.7.
            if (fraction < 0f)
                fraction += 1f;

            result.ContinuousLevel = average;
            result.WholeLevel = whole;
            result.Progress01 = Mathf.Clamp01(fraction);
            result.SkillCount = count;
            result.SkillsReworkedPrimary = false;
            result.SecondarySkillAverage = average;
            return result;
        }

        private static void Cache(
            Player player,
            TotalLevelSnapshot snapshot)
        {
            s_cachedPlayer = player;
            s_cachedSnapshot = snapshot;
            // Unscaled time keeps a paused or slowed game from stretching the half-second
            // lifetime.
            s_cacheExpiresAt = Time.unscaledTime + SnapshotCacheSeconds;
        }

        /// <summary>
        /// None, All and SkillsReworked virtual skills never count; disabled custom skills and
        /// skills the config excludes are dropped, and without settings no further exclusion
        /// applies.
        /// </summary>
        private static bool IsEligible(Skills.SkillType type)
        {
            if (type == Skills.SkillType.None ||
                type == Skills.SkillType.All ||
                Compatibility.SkillsReworkedCompat.IsVirtualSkill(type))
                return false;

            if (BrivovelSkillSystem.IsCustomSkill(type) &&
                !BrivovelSkillSystem.IsSkillEnabled(type))
                return false;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            return settings == null ||
                   !settings.IsExcludedFromTotalLevel(type);
        }
    }
}
