/*
 * Finds a hit's skill level: the hit's own finite, nonzero level for the expected skill, clamped
 * to -100..100, else the attacking Player's level from SkillRuntime, else 0.
 */
namespace PellaRen;

internal static class SkillHitUtil
{
    internal static float GetPlayerSkillLevel(HitData hit, Skills.SkillType expectedSkill)
    {
        if (hit == null) return 0f;

        float hitLevel = hit.m_skillLevel;
        if (hit.m_skill == expectedSkill && !float.IsNaN(hitLevel) && !float.IsInfinity(hitLevel) && !Mathf.Approximately(hitLevel, 0f))
        {
            return Mathf.Clamp(hitLevel, -100f, 100f);
        }

        Character attacker = hit.GetAttacker();
        Player player = attacker as Player;
        if (player == null) return 0f;
        return SkillRuntime.GetLevel(player, expectedSkill, true);
    }
}
