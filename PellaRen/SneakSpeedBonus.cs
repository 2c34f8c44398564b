/*
 * Speeds up crouch movement for the local player according to the Sneak skill by scaling
 * Player.m_crouchSpeed. It puts back the unscaled value whenever the player is not eligible.
 * OnPlayerStatsUpdate keeps a baseline and the applied value: if something else changes
 * m_crouchSpeed while the bonus is applied, that value becomes the new baseline. The multiplier is
 * recomputed at most every 0.15 seconds of unscaled time.
 */
using UnityEngine;

namespace PellaRen;

internal static class SneakSpeedBonus
{
    private const float MultiplierRefreshSeconds = 0.15f;
    private static Player? s_player;
    private static bool s_applied;
    private static float s_baselineCrouchSpeed;
    private static float s_appliedCrouchSpeed;
    private static float s_nextMultiplierRefreshAt;
    private static float s_cachedMultiplier = 1f;

    private static float GetSpeedMultiplier(Player player)
    {
        if (player == null)
            return 1f;

        ExtraSkillsConfig? settings = BesRuntime.Settings;
        if (settings is not null && !settings.SneakSpeedBonusEnabled.Value)
            return 1f;

        // For example, a level of 50 gives 0.5, and a bonus of 0.3 gives 1.15. Levels clamp to the
        // range -1..1, a negative bonus counts as 0, and the result never drops below 0.25.
        float normalizedLevel = Mathf.Clamp(SkillRuntime.GetLevel(player, Skills.SkillType.Sneak, true) / 100f, -1f, 1f);
        float bonusAt100 = settings?.SneakSpeedBonusAt100.Value ?? ExtraSkillsConfig.DefaultSneakSpeedBonusAt100;
        return Mathf.Max(0.25f, 1f + (Mathf.Max(0f, bonusAt100) * normalizedLevel));
    }

    internal static void OnPlayerStatsUpdate(Player player)
    {
        if (player == null || player != Player.m_localPlayer)
            return;

        // When the player changes, the previous player's speed is put back before tracking
        // switches to the new one.
        if (s_player != player)
        {
            Restore();
            s_player = player;
            s_nextMultiplierRefreshAt = 0f;
            s_cachedMultiplier = 1f;
        }

        ExtraSkillsConfig? settings = BesRuntime.Settings;
        bool eligible = (settings?.SneakSpeedBonusEnabled.Value ?? true)
            && player.IsCrouching()
            && !player.IsDead()
            && !player.InCutscene()
            && !player.InIntro();

        if (!eligible)
        {
            Restore();
            return;
        }

        // A mismatch means another writer changed the speed, so that value becomes the baseline
        // rather than being overwritten with a stale product.
        if (s_applied && !Mathf.Approximately(player.m_crouchSpeed, s_appliedCrouchSpeed))
        {
            s_baselineCrouchSpeed = player.m_crouchSpeed;
            s_applied = false;
        }

        float now = Time.unscaledTime;
        if (now >= s_nextMultiplierRefreshAt)
        {
            s_nextMultiplierRefreshAt = now + MultiplierRefreshSeconds;
            s_cachedMultiplier = GetSpeedMultiplier(player);
        }

        // A multiplier of 1 has no effect, so any earlier change is undone.
        if (Mathf.Approximately(s_cachedMultiplier, 1f))
        {
            Restore();
            return;
        }

        // The baseline is captured only while unapplied, so the multiplier scales the unmodified
        // speed instead of compounding each frame.
        if (!s_applied)
            s_baselineCrouchSpeed = player.m_crouchSpeed;

        s_appliedCrouchSpeed = s_baselineCrouchSpeed * s_cachedMultiplier;
        if (!Mathf.Approximately(player.m_crouchSpeed, s_appliedCrouchSpeed))
            player.m_crouchSpeed = s_appliedCrouchSpeed;
        s_applied = true;
    }

    internal static void ResetRuntimeState()
    {
        Restore();
        s_player = null;
        s_nextMultiplierRefreshAt = 0f;
        s_cachedMultiplier = 1f;
    }

    private static void Restore()
    {
        // The field is written only if this class changed it, so an unapplied state never
        // overwrites the game's value.
        if (s_applied && s_player != null)
            s_player.m_crouchSpeed = s_baselineCrouchSpeed;

        s_applied = false;
        s_appliedCrouchSpeed = 0f;
    }
}
