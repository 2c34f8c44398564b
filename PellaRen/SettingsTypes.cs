namespace PellaRen
{
    /// <summary>The total level at one moment: the skill average, or SkillsReworked's level.</summary>
    internal struct TotalLevelSnapshot
    {
        internal float ContinuousLevel;
        internal int WholeLevel;
        internal float Progress01;
        internal int SkillCount;
        internal bool SkillsReworkedPrimary;
        internal float SecondarySkillAverage;
    }

    internal enum TotalLevelProviderMode
    {
        Auto,
        Native,
        SkillsReworked
    }

    internal enum SkillRecoveryMode
    {
        Legacy,
        Off,
        SkillFloors,
        CatchUpXp
    }

    /// <summary>
    /// Read by the configuration manager plug-in from a setting's tags; it only holds values.
    /// </summary>
    internal sealed class ConfigurationManagerAttributes
    {
        public int? Order;
        public bool? IsAdvanced;
    }
}
