/*
 * Exposes the Dual Mastery skill to BES as a skill type made from a fixed integer id, active only
 * while ModPresenceCompat finds the plugin. EnsureSkillVisible asks the player's Skills object for
 * that skill so it can be discovered by skill providers, and it never lets a failure escape.
 */
namespace PellaRen.Compatibility;

internal static class DualMasteryCompat
{
    internal const string PluginGuid = "brivovel.beldevio.BrivovelDualMastery";
    internal const int SkillId = 874298;
    internal const string DisplayName = "Dual Mastery";

    /// <summary>
    /// Casts an id that has no named enum member; it is compared and passed like any built-in skill
    /// type.
    /// </summary>
    internal static readonly Skills.SkillType SkillType = (Skills.SkillType)SkillId;

    internal static bool IsActive => ModPresenceCompat.IsDualMasteryActive;

    internal static void EnsureSkillVisible(Skills skills)
    {
        if (!IsActive || skills == null)
            return;

        try
        {
            // The returned skill is discarded; the call is made only for what GetSkill does to the
            // Skills instance.
            skills.GetSkill(SkillType);
        }
        catch (Exception ex)
        {
            // Failures are logged only when the LogCompatibility setting is on; GetBaseException
            // reports the innermost cause.
            if (BesRuntime.Settings?.LogCompatibility.Value == true)
                BesRuntime.Log?.LogWarning("[BES/DualMastery] Could not seed Dual Mastery skill for provider discovery: " + ex.GetBaseException().Message);
        }
    }
}
