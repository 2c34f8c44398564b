/*
 * Exposes a fixed numeric skill id and its cast to the game's skill enum.
 */
#nullable disable
namespace PellaRen.Compatibility
{
    internal static class RuneforgingCompat
    {
        internal const int SkillId = 16050;
        internal static readonly Skills.SkillType SkillType = (Skills.SkillType)SkillId;
    }
}
