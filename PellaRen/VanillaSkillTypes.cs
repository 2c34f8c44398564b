/*
 * Resolves skill types by name when the class initializes, trying each candidate name
 * case-insensitively in turn and falling back to SkillType.None; Fists accepts either "Fists" or
 * "Unarmed".
 */
namespace PellaRen
{
    internal static class VanillaSkillTypes
    {
        private static Skills.SkillType Resolve(params string[] names)
        {
            for (int i = 0; i < names.Length; i++)
            {
                try
                {
                    object value = Enum.Parse(
                        typeof(Skills.SkillType),
                        names[i],
                        true);
                    if (value != null)
                        return (Skills.SkillType)value;
                }
                catch { }
            }
            return Skills.SkillType.None;
        }

        internal static readonly Skills.SkillType Fists =
            Resolve("Fists", "Unarmed");
    }
}
