/*
 * Defines the plugin's settings. Each option is bound through BepInEx into the plugin's config
 * file, and most are also registered with a ServerSync ConfigSync so a connected server's values
 * take over. The lock flag, total-level provider, HUD layout and debug switches stay per client.
 * The constructor creates every entry in one pass, parses the excluded-ID list, and attaches
 * SettingChanged handlers that re-parse exclusions, relayout the HUD or notify the custom skill
 * system of a toggled skill. Callers then read the typed entries directly or use ID lookups that
 * map eight custom skill IDs to their entries, falling back to per-skill vanilla XP entries or
 * neutral values.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using ServerSync;
using SkillType = Skills.SkillType;

namespace PellaRen
{
    /// <summary>
    /// Holds every ConfigEntry the mod reads. An instance must be built with the plugin and its
    /// ConfigSync before any property is used, because every entry property stays null until the
    /// constructor assigns it. Each property has a private setter, so only this class can swap an
    /// entry. Callers change values through the entries themselves, which fires their
    /// SettingChanged events.
    /// </summary>
    internal sealed class ExtraSkillsConfig
    {
        /// <summary>
        /// Default values for the Vitality entries. Each is passed as the default to its
        /// SyncedRange call and sits inside that entry's range, for example 10 inside 0–100 for the
        /// health bonus. As internal constants they can also be read elsewhere in the assembly
        /// without an instance.
        /// </summary>
        internal const float DefaultVitalityHealthBonusAt100 = 10f;
        internal const float DefaultVitalityHealthRegenBonusPercentAt100 = 10f;
        internal const float DefaultVitalityFoodXpPerHealth = 0.01f;
        internal const float DefaultVitalityMaxFoodXpPerEat = 2f;
        internal const float DefaultVitalitySleepXpPerWake = 0.25f;
        internal const float DefaultVitalitySleepAwardCooldownSeconds = 2f;

        /// <summary>
        /// Arcana defaults mirror the Vitality layout: a resource bonus, a regen percent, and
        /// paired per-unit rates with per-event caps. Each value lies within the 0–1 or 0–100 range
        /// that its entry declares.
        /// </summary>
        internal const float DefaultArcanaEitrBonusAt100 = 10f;
        internal const float DefaultArcanaEitrRegenBonusPercentAt100 = 10f;
        internal const float DefaultArcanaFoodXpPerEitr = 0.02f;
        internal const float DefaultArcanaMaxFoodXpPerEat = 2f;
        internal const float DefaultArcanaXpPerEitrSpent = 0.02f;
        internal const float DefaultArcanaMaxXpPerSpendEvent = 2f;

        /// <summary>
        /// The Endurance stamina bonus default of 20 sits inside that entry's 0–200 range. The
        /// Endurance cycle entries take their defaults as inline literals in the constructor rather
        /// than constants.
        /// </summary>
        internal const float DefaultEnduranceStaminaBonusAt100 = 20f;
        internal const float DefaultEnduranceStaminaRegenBonusPercentAt100 = 10f;

        /// <summary>
        /// Exploration defaults. The base radius of 100 lies in the 1–1000 range of its entry. The
        /// biome discovery value of 1.5 is also reused as the default of the catch-up maximum bonus
        /// entry.
        /// </summary>
        internal const float DefaultExplorationBaseRadius = 100f;
        internal const float DefaultExplorationBonusPixelRingsAt100 = 5f;
        internal const float DefaultExplorationXpPerNewPixel = 0.06f;
        internal const float DefaultExplorationMaxPixelXpPerPass = 1f;
        internal const float DefaultExplorationBiomeDiscoveryXp = 1.5f;
        internal const float DefaultExplorationLocationDiscoveryXp = 0.75f;

        /// <summary>
        /// Fortitude defaults. The three damage-kind multipliers of 0.5, 0.25 and 0 all fall inside
        /// the shared 0–2 range their entries declare.
        /// </summary>
        internal const float DefaultFortitudeArmorBonusAt100 = 10f;
        internal const float DefaultFortitudeXpPerHpLost = 0.016f;
        internal const float DefaultFortitudeMaxXpPerHit = 1f;
        internal const float DefaultFortitudeElementalXpMultiplier = 0.5f;
        internal const float DefaultFortitudeEnvironmentalXpMultiplier = 0.25f;
        /// <summary>
        /// Zero, so the Self And Fall multiplier entry starts at the bottom of its 0–2 range.
        /// </summary>
        internal const float DefaultFortitudeSelfAndFallXpMultiplier = 0f;

        /// <summary>
        /// Hauling defaults. The 0.75 load threshold lies in its 0.10–2 range. The 2 max-load
        /// multiplier lies in its 1–10 range, whose floor of 1 keeps that multiplier from dropping
        /// below one.
        /// </summary>
        internal const float DefaultHaulingCarryWeightBonusAt100 = 50f;
        internal const float DefaultHaulingWeightRatioThreshold = 0.75f;
        internal const float DefaultHaulingXpPerMeter = 0.04f;
        internal const float DefaultHaulingAwardDistance = 5f;
        internal const float DefaultHaulingMaxLoadXpMultiplier = 2f;
        internal const float DefaultHaulingTeleportDistanceCutoff = 5f;
        internal const float DefaultHaulingFallbackMaxCarryWeight = 300f;

        /// <summary>
        /// Defaults for the vanilla-skill tweaks. Most are fractions, so 0.25 here means a quarter,
        /// within ranges such as 0–2 for damage bonuses or 0.05–1 for the pickaxe minimum cost
        /// multiplier.
        /// </summary>
        internal const float DefaultMiningPickaxeBonusAt100 = 0.25f;
        internal const float DefaultWoodcuttingChopBonusAt100 = 0.25f;
        internal const float DefaultWoodcuttingMinChopToConsider = 0.001f;
        internal const float DefaultWoodcuttingVirtualChopMaxConvertAt100 = 0.12f;
        /// <summary>
        /// A bool default, passed to the generic Synced&lt;bool&gt; helper rather than a range
        /// helper, so it has no acceptable-value list.
        /// </summary>
        internal const bool DefaultWoodcuttingVirtualChopOnlyIfNoChopDamage = true;
        internal const float DefaultPickaxeMaxReductionAt100 = 0.25f;
        internal const float DefaultPickaxeMinCostMultiplier = 0.20f;
        internal const float DefaultSneakSpeedBonusAt100 = 0.20f;

        /// <summary>
        /// The top-speed default of 0 sits at the bottom of its 0–1 range.
        /// </summary>
        internal const float DefaultSailingTopSpeedBonusAt100 = 0.0f;
        internal const float DefaultSailingCollisionDamageReductionAt100 = 0.20f;
        /// <summary>
        /// Dead-zone defaults of 0.92 and 0.97 fall inside the separate 0.75–0.99 and 0.80–0.999
        /// ranges of their entries.
        /// </summary>
        internal const float DefaultSailingDeadZoneStartAt100 = 0.92f;
        internal const float DefaultSailingDeadZoneEndAt100 = 0.97f;

        /// <summary>
        /// Farming bonus amount is an int constant because its entry is bound with SyncedInt and
        /// clamped to 0–20.
        /// </summary>
        internal const float DefaultFarmingBonusHarvestChanceAt100 = 0.25f;
        internal const int DefaultFarmingBonusHarvestAmount = 1;
        internal const float DefaultForagingAoeRadiusAtUnlock = 2f;
        internal const float DefaultForagingAoeRadiusAt100 = 5f;
        internal const float DefaultWoodcuttingSeedReturnChanceAt100 = 1.0f;
        /// <summary>
        /// Taming reduction default of 0.30 sits under the 0.9 ceiling of its entry's range.
        /// </summary>
        internal const float DefaultTamingTimeReductionAt100 = 0.30f;

        /// <summary>
        /// Supplies the Config file that every Bind call in the helper methods writes into.
        /// </summary>
        private readonly BaseUnityPlugin _plugin;
        /// <summary>
        /// Every Synced, SyncedRange and SyncedInt entry is registered with this instance. Local
        /// and LocalRange entries never are.
        /// </summary>
        private readonly ConfigSync _sync;
        /// <summary>
        /// Per-skill XP multiplier entries keyed by the integer value of each vanilla SkillType.
        /// The map is filled only by BindVanillaXp. A missing key makes GetXpMultiplier return 1.
        /// </summary>
        private readonly Dictionary<int, ConfigEntry<float>> _xpBySkill = new Dictionary<int, ConfigEntry<float>>();
        /// <summary>
        /// Integer skill IDs parsed from the excluded-IDs string. The set is rebuilt from scratch
        /// on each parse and holds any integer that parsed, whether or not a skill with that ID
        /// exists.
        /// </summary>
        private readonly HashSet<int> _totalExcluded = new HashSet<int>();

        /// <summary>
        /// Bound with Local, so this entry is never registered with the ConfigSync here.
        /// </summary>
        internal ConfigEntry<bool> LockConfiguration { get; private set; }
        /// <summary>
        /// GetXpMultiplier does not include this value, so any caller that wants the global factor
        /// must multiply it in separately.
        /// </summary>
        internal ConfigEntry<float> GlobalXpMultiplier { get; private set; }

        internal ConfigEntry<bool> SkillFloorsEnabled { get; private set; }
        internal ConfigEntry<SkillRecoveryMode> RecoveryMode { get; private set; }
        internal ConfigEntry<float> CatchUpBonusPerLostLevel { get; private set; }
        internal ConfigEntry<float> CatchUpMaximumBonus { get; private set; }
        /// <summary>
        /// While RecoveryMode is missing or Legacy, the result is the old SkillFloorsEnabled
        /// switch, or false if that entry is null. Any other mode decides alone: true only for
        /// SkillFloors. For example, Legacy with the switch on yields true, while CatchUpXp yields
        /// false even with the switch on.
        /// </summary>
        internal bool UseSkillFloors
        {
            get
            {
                return (RecoveryMode == null || RecoveryMode.Value == SkillRecoveryMode.Legacy)
                    ? (SkillFloorsEnabled != null && SkillFloorsEnabled.Value)
                    : RecoveryMode.Value == SkillRecoveryMode.SkillFloors;
            }
        }

        /// <summary>
        /// True only when RecoveryMode is explicitly CatchUpXp. Legacy never enables catch-up, and
        /// a null entry reads as false.
        /// </summary>
        internal bool UseCatchUpXp
        {
            get { return RecoveryMode != null && RecoveryMode.Value == SkillRecoveryMode.CatchUpXp; }
        }

        internal ConfigEntry<bool> MasteredSkillProtection { get; private set; }

        /// <summary>
        /// The raw comma-separated text. Callers should query IsExcludedFromTotalLevel, which reads
        /// the parsed set instead of re-splitting this string.
        /// </summary>
        internal ConfigEntry<string> TotalLevelExcludedSkillIds { get; private set; }
        /// <summary>
        /// Bound with Local, so each client picks its own provider regardless of the server.
        /// </summary>
        internal ConfigEntry<TotalLevelProviderMode> TotalLevelProvider { get; private set; }
        internal ConfigEntry<bool> TotalHudEnabled { get; private set; }
        /// <summary>
        /// Position X and Y are unranged, so any float is accepted. Scale is clamped to 0.5–2.5 by
        /// LocalRange.
        /// </summary>
        internal ConfigEntry<float> TotalHudPositionX { get; private set; }
        internal ConfigEntry<float> TotalHudPositionY { get; private set; }
        internal ConfigEntry<float> TotalHudScale { get; private set; }
        internal ConfigEntry<bool> TotalHudShowPercent { get; private set; }
        internal ConfigEntry<bool> TotalHudShowSkillAverageWithSR { get; private set; }

        /// <summary>
        /// Both debug entries are bound last in the constructor, so they are still null while
        /// earlier constructor steps run.
        /// </summary>
        internal ConfigEntry<bool> LogSkillXpEvents { get; private set; }
        internal ConfigEntry<bool> LogCompatibility { get; private set; }


        /// <summary>
        /// Vitality group. Every custom skill group below follows the same pattern: an Enabled
        /// flag, a gain multiplier read by GetSkillGainMultiplier, an effect multiplier read by
        /// GetSkillEffectMultiplier, then skill-specific tuning entries.
        /// </summary>
        internal ConfigEntry<bool> VitalityEnabled { get; private set; }
        internal ConfigEntry<float> VitalityGainMultiplier { get; private set; }
        internal ConfigEntry<float> VitalityEffectMultiplier { get; private set; }
        internal ConfigEntry<float> VitalityHealthBonusAt100 { get; private set; }
        internal ConfigEntry<float> VitalityHealthRegenBonusPercentAt100 { get; private set; }
        internal ConfigEntry<float> VitalityFoodXpPerHealth { get; private set; }
        internal ConfigEntry<float> VitalityMaxFoodXpPerEat { get; private set; }
        internal ConfigEntry<float> VitalitySleepXpPerWake { get; private set; }
        internal ConfigEntry<float> VitalitySleepAwardCooldownSeconds { get; private set; }

        internal ConfigEntry<bool> ArcanaEnabled { get; private set; }
        internal ConfigEntry<float> ArcanaGainMultiplier { get; private set; }
        internal ConfigEntry<float> ArcanaEffectMultiplier { get; private set; }
        internal ConfigEntry<float> ArcanaEitrBonusAt100 { get; private set; }
        internal ConfigEntry<float> ArcanaEitrRegenBonusPercentAt100 { get; private set; }
        internal ConfigEntry<float> ArcanaFoodXpPerEitr { get; private set; }
        internal ConfigEntry<float> ArcanaMaxFoodXpPerEat { get; private set; }
        internal ConfigEntry<float> ArcanaXpPerEitrSpent { get; private set; }
        internal ConfigEntry<float> ArcanaMaxXpPerSpendEvent { get; private set; }

        /// <summary>
        /// Endurance is a cycle: rearm and trigger fractions of max stamina, a minimum spend, a
        /// per-stamina XP rate and a per-cycle cap.
        /// </summary>
        internal ConfigEntry<bool> EnduranceEnabled { get; private set; }
        internal ConfigEntry<float> EnduranceGainMultiplier { get; private set; }
        internal ConfigEntry<float> EnduranceEffectMultiplier { get; private set; }
        internal ConfigEntry<float> EnduranceStaminaBonusAt100 { get; private set; }
        internal ConfigEntry<float> EnduranceStaminaRegenBonusPercentAt100 { get; private set; }
        internal ConfigEntry<float> EnduranceRearmFraction { get; private set; }
        internal ConfigEntry<float> EnduranceTriggerFraction { get; private set; }
        internal ConfigEntry<float> EnduranceMinimumSpent { get; private set; }
        internal ConfigEntry<float> EnduranceXpPerStaminaSpent { get; private set; }
        internal ConfigEntry<float> EnduranceMaxXpPerCycle { get; private set; }

        // Legacy aliases kept readable by older callers; new UI uses authoritative cycle names above.
        internal ConfigEntry<float> EnduranceMinStaminaUseToTrigger { get { return EnduranceMinimumSpent; } }
        /// <summary>
        /// These getters return the same entry instances as the cycle properties. Reading or
        /// writing through an alias therefore changes the underlying entry and fires that entry's
        /// SettingChanged event.
        /// </summary>
        internal ConfigEntry<float> EnduranceXpFractionOfLastUse { get { return EnduranceXpPerStaminaSpent; } }
        internal ConfigEntry<float> EnduranceMaxXpPerExhaust { get { return EnduranceMaxXpPerCycle; } }
        internal ConfigEntry<float> EnduranceRecoverThresholdFraction { get { return EnduranceRearmFraction; } }
        /// <summary>
        /// Unlike the aliases above, this is a separately bound entry with its own key and value.
        /// </summary>
        internal ConfigEntry<float> EnduranceExhaustedStaminaThreshold { get; private set; }

        internal ConfigEntry<bool> ExplorationEnabled { get; private set; }
        internal ConfigEntry<float> ExplorationGainMultiplier { get; private set; }
        internal ConfigEntry<float> ExplorationEffectMultiplier { get; private set; }
        internal ConfigEntry<float> ExplorationBaseRadius { get; private set; }
        internal ConfigEntry<float> ExplorationBonusPixelRingsAt100 { get; private set; }
        internal ConfigEntry<float> ExplorationXpPerNewPixel { get; private set; }
        internal ConfigEntry<float> ExplorationMaxPixelXpPerPass { get; private set; }
        internal ConfigEntry<float> ExplorationBiomeDiscoveryXp { get; private set; }
        internal ConfigEntry<float> ExplorationLocationDiscoveryXp { get; private set; }
        /// <summary>
        /// Clamped to 0.10–1, so this floor can never be set to zero.
        /// </summary>
        internal ConfigEntry<float> ExplorationMinimumRadiusMultiplier { get; private set; }

        /// <summary>
        /// Fortitude splits XP by damage kind. Each kind multiplier is a separate 0–2 entry, and
        /// the per-hit cap bounds a single event.
        /// </summary>
        internal ConfigEntry<bool> FortitudeEnabled { get; private set; }
        internal ConfigEntry<float> FortitudeGainMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeEffectMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeArmorBonusAt100 { get; private set; }
        internal ConfigEntry<float> FortitudeXpPerHpLost { get; private set; }
        internal ConfigEntry<float> FortitudeMaxXpPerHit { get; private set; }
        internal ConfigEntry<float> FortitudeElementalXpMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeEnvironmentalXpMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeSelfAndFallXpMultiplier { get; private set; }

        /// <summary>
        /// Hauling needs both a load ratio threshold and a fallback carry weight. The fallback is
        /// ranged 1–100000, so it can never be zero.
        /// </summary>
        internal ConfigEntry<bool> HaulingEnabled { get; private set; }
        internal ConfigEntry<float> HaulingGainMultiplier { get; private set; }
        internal ConfigEntry<float> HaulingEffectMultiplier { get; private set; }
        internal ConfigEntry<float> HaulingCarryWeightBonusAt100 { get; private set; }
        internal ConfigEntry<float> HaulingWeightRatioThreshold { get; private set; }
        internal ConfigEntry<float> HaulingXpPerMeter { get; private set; }
        internal ConfigEntry<float> HaulingAwardDistance { get; private set; }
        internal ConfigEntry<float> HaulingMaxLoadXpMultiplier { get; private set; }
        internal ConfigEntry<float> HaulingTeleportDistanceCutoff { get; private set; }
        internal ConfigEntry<float> HaulingFallbackMaxCarryWeight { get; private set; }

        /// <summary>
        /// Sailing keeps both steering and speed layers and dead-zone tuning. The headwind toggle
        /// is a plain bool with no range.
        /// </summary>
        internal ConfigEntry<bool> SailingEnabled { get; private set; }
        internal ConfigEntry<float> SailingGainMultiplier { get; private set; }
        internal ConfigEntry<float> SailingEffectMultiplier { get; private set; }
        internal ConfigEntry<float> SailingXpPerMeter { get; private set; }
        internal ConfigEntry<float> SailingAwardDistance { get; private set; }
        internal ConfigEntry<float> SailingSteeringBonusAt100 { get; private set; }
        internal ConfigEntry<float> SailingAccelerationBonusAt100 { get; private set; }
        internal ConfigEntry<float> SailingTopSpeedBonusAt100 { get; private set; }
        internal ConfigEntry<float> SailingCollisionDamageReductionAt100 { get; private set; }
        internal ConfigEntry<bool> SailingHeadwindAssistEnabled { get; private set; }
        internal ConfigEntry<float> SailingDeadZoneStartAt100 { get; private set; }
        internal ConfigEntry<float> SailingDeadZoneEndAt100 { get; private set; }

        /// <summary>
        /// Taming entries include an influence radius clamped to 1–100, used to pick which player
        /// an event belongs to.
        /// </summary>
        internal ConfigEntry<bool> TamingEnabled { get; private set; }
        internal ConfigEntry<float> TamingGainMultiplier { get; private set; }
        internal ConfigEntry<float> TamingEffectMultiplier { get; private set; }
        internal ConfigEntry<float> TamingTimeReductionAt100 { get; private set; }
        internal ConfigEntry<float> TamingProgressXpPerFullTame { get; private set; }
        internal ConfigEntry<float> TamingCompletionXp { get; private set; }
        internal ConfigEntry<float> TamingBreedingXp { get; private set; }
        internal ConfigEntry<float> TamingInfluenceRadius { get; private set; }

        /// <summary>
        /// Pickaxe entries cover both the damage layer and the improvised-mining chance. The
        /// stamina entries for the same skill are declared further down.
        /// </summary>
        internal ConfigEntry<bool> MiningBonusEnabled { get; private set; }
        internal ConfigEntry<float> MiningBonusMultiplier { get; private set; }
        internal ConfigEntry<float> MiningPickaxeBonusAt100 { get; private set; }
        internal ConfigEntry<bool> ImprovisedMiningEnabled { get; private set; }
        internal ConfigEntry<float> ImprovisedMiningChanceAt100 { get; private set; }
        internal ConfigEntry<float> ImprovisedMiningPickaxeDamage { get; private set; }

        /// <summary>
        /// Wood cutting holds the chop bonus, the virtual chop settings and the seed-return
        /// settings. The seed overrides are a raw string that is not parsed in this class.
        /// </summary>
        internal ConfigEntry<bool> WoodcuttingBonusEnabled { get; private set; }
        internal ConfigEntry<float> WoodcuttingBonusMultiplier { get; private set; }
        internal ConfigEntry<float> WoodcuttingChopBonusAt100 { get; private set; }
        internal ConfigEntry<float> WoodcuttingMinChopToConsider { get; private set; }
        internal ConfigEntry<bool> WoodcuttingVirtualChopEnabled { get; private set; }
        internal ConfigEntry<float> WoodcuttingVirtualChopMultiplier { get; private set; }
        internal ConfigEntry<float> WoodcuttingVirtualChopMaxConvertAt100 { get; private set; }
        internal ConfigEntry<bool> WoodcuttingVirtualChopOnlyIfNoChopDamage { get; private set; }
        internal ConfigEntry<bool> WoodcuttingSeedReturnEnabled { get; private set; }
        internal ConfigEntry<float> WoodcuttingSeedReturnChanceAt100 { get; private set; }
        internal ConfigEntry<int> WoodcuttingSeedReturnMaxExtraSeeds { get; private set; }
        internal ConfigEntry<string> WoodcuttingSeedReturnOverrides { get; private set; }
        /// <summary>
        /// Farming and foraging entries include three int unlock levels, each clamped to 0–100 by
        /// SyncedInt.
        /// </summary>
        internal ConfigEntry<bool> FarmingEnhancementsEnabled { get; private set; }
        internal ConfigEntry<float> FarmingBonusHarvestChanceAt100 { get; private set; }
        internal ConfigEntry<int> FarmingBonusHarvestAmount { get; private set; }
        internal ConfigEntry<bool> ForagingAoeHarvestEnabled { get; private set; }
        internal ConfigEntry<int> ForagingAoeUnlockLevel { get; private set; }
        internal ConfigEntry<float> ForagingAoeRadiusAtUnlock { get; private set; }
        internal ConfigEntry<float> ForagingAoeRadiusAt100 { get; private set; }
        internal ConfigEntry<int> ForagingAoeMaxExtraPickablesAt100 { get; private set; }
        internal ConfigEntry<bool> ForagingAoeRespawningOnly { get; private set; }
        internal ConfigEntry<bool> FarmingGrowthTimeDisplayEnabled { get; private set; }
        internal ConfigEntry<int> FarmingGrowthTimeDisplayUnlockLevel { get; private set; }
        internal ConfigEntry<bool> ForagingRespawnInfoEnabled { get; private set; }
        internal ConfigEntry<int> ForagingRespawnInfoUnlockLevel { get; private set; }

        /// <summary>
        /// Pickaxe stamina entries. The minimum cost multiplier has a 0.05 floor in its range.
        /// </summary>
        internal ConfigEntry<bool> PickaxeStaminaReductionEnabled { get; private set; }
        internal ConfigEntry<float> PickaxeStaminaReductionMultiplier { get; private set; }
        internal ConfigEntry<float> PickaxeMaxReductionAt100 { get; private set; }
        internal ConfigEntry<float> PickaxeMinCostMultiplier { get; private set; }

        internal ConfigEntry<bool> SneakSpeedBonusEnabled { get; private set; }
        internal ConfigEntry<float> SneakSpeedBonusAt100 { get; private set; }

        /// <summary>
        /// A single shared budget entry, capped at 0.20 by its range.
        /// </summary>
        internal ConfigEntry<bool> CombatIdentitiesEnabled { get; private set; }
        internal ConfigEntry<float> CombatIdentityPowerBudgetAt100 { get; private set; }

        internal ConfigEntry<bool> CraftingExtraYieldEligibilityFix { get; private set; }

        /// <summary>
        /// The gear XP multipliers all share the range 1–5. Material mastery has two int limits
        /// bound with SyncedInt.
        /// </summary>
        internal ConfigEntry<bool> GearCraftingXpEnabled { get; private set; }
        internal ConfigEntry<float> GearXpAmmunition { get; private set; }
        internal ConfigEntry<float> GearXpCape { get; private set; }
        internal ConfigEntry<float> GearXpArmor { get; private set; }
        internal ConfigEntry<float> GearXpShield { get; private set; }
        internal ConfigEntry<float> GearXpOneHanded { get; private set; }
        internal ConfigEntry<float> GearXpRanged { get; private set; }
        internal ConfigEntry<float> GearXpTwoHanded { get; private set; }
        internal ConfigEntry<bool> BlacksmithingEnabled { get; private set; }
        internal ConfigEntry<bool> MaterialMasteryEnabled { get; private set; }
        internal ConfigEntry<float> MaterialMasteryMaxChanceAt100 { get; private set; }
        internal ConfigEntry<int> MaterialMasteryMinimumRequirement { get; private set; }
        internal ConfigEntry<int> MaterialMasteryMaxSaved { get; private set; }

        /// <summary>
        /// Cooking entries. The fermenter switch is marked advanced.
        /// </summary>
        internal ConfigEntry<bool> KitchenMasteryEnabled { get; private set; }
        internal ConfigEntry<float> KitchenMasterySpeedAt100 { get; private set; }
        internal ConfigEntry<float> KitchenMasteryBurnGraceAt100 { get; private set; }
        internal ConfigEntry<bool> KitchenMasteryFermenter { get; private set; }

        /// <summary>
        /// Binding order matters here. TotalLevelExcludedSkillIds is assigned before ParseExcluded
        /// reads it. The HUD and Enabled hooks run only after their entries exist. BindVanillaXp
        /// and the debug entries come last, so those entries are null until construction completes.
        /// </summary>
        internal ExtraSkillsConfig(BaseUnityPlugin plugin, ConfigSync sync)
        {
            _plugin = plugin;
            _sync = sync;

            // Bound with Local and defaulting to true, so each client keeps its own copy of this
            // flag.
            LockConfiguration = Local("00 - General", "Lock Configuration", true, "Server owns synchronized gameplay settings while connected.", 1000);
            // The range lets the value reach 0, which turns any product that includes this factor
            // into zero.
            GlobalXpMultiplier = SyncedRange("00 - General", "Global XP Multiplier", 1.0f, 0f, 10f, "Global multiplier applied to skill XP.", 990);

            // Only consulted while RecoveryMode is Legacy, as the UseSkillFloors property shows.
            SkillFloorsEnabled = Synced("01 - Progression", "Skill Floors Enabled", false, "Legacy option: applies while Recovery Mode is Legacy. Permanent milestones 25→0, 50→25, 75→50, 100→75.", 900);
            // A default of Legacy keeps the decision with the Skill Floors Enabled switch until an
            // owner picks another mode.
            RecoveryMode = Synced("01 - Progression", "Recovery Mode", SkillRecoveryMode.Legacy, "Legacy preserves old Skill Floors Enabled behavior. Off: no protection. SkillFloors: use milestone floors. CatchUpXp: bonus use-XP while below the previous record (native skills only).", 895);
            // Clamped to 0–1 per lost level.
            CatchUpBonusPerLostLevel = SyncedRange("01 - Progression", "Catch-Up Bonus Per Lost Level", 0.15f, 0f, 1f, "Extra XP multiplier per lost continuous skill level while catching up. 0.15 = +15% per level.", 894);
            // The default is taken from DefaultExplorationBiomeDiscoveryXp, which is 1.5. Editing
            // that constant therefore also changes this entry's default. The value is clamped to
            // 0–5.
            CatchUpMaximumBonus = SyncedRange("01 - Progression", "Catch-Up Maximum Bonus", DefaultExplorationBiomeDiscoveryXp, 0f, 5f, "Maximum EXTRA catch-up multiplier. 1.5 = total x2.5. Inactive once the former highest whole level is reached.", 893);
            // A synced bool with no range, defaulting to off.
            MasteredSkillProtection = Synced("01 - Progression", "Protect Mastered Skills At 100", false, "If enabled, a skill that unlocked the 100 milestone cannot lose levels on death.", 890);

            // Auto is the default. Being Local, each client can override it without the server.
            TotalLevelProvider = Local("02 - Total Level", "Progression Provider", TotalLevelProviderMode.Auto, "Auto uses SkillsReworked Character Level/XP when available, otherwise native continuous skill average.", 810);
            // An empty default leaves the excluded set empty after the first parse.
            TotalLevelExcludedSkillIds = Synced("02 - Total Level", "Excluded Skill IDs", "", "Comma separated numeric skill IDs excluded from Total Level.", 800);
            // Runs once so the set matches the stored value immediately. The handler below keeps
            // it current when the value changes later, including changes pushed from a server.
            ParseExcluded();
            // The anonymous delegate ignores its event arguments and simply re-parses the whole
            // string.
            TotalLevelExcludedSkillIds.SettingChanged += delegate { ParseExcluded(); };

            // All HUD entries are bound with Local, so server sync never touches layout.
            TotalHudEnabled = Local("03 - Total Level HUD", "Enabled", true, "Show the lightweight Total Level HUD.", 800);
            // These two are passed true for advanced and have no acceptable range.
            TotalHudPositionX = Local("03 - Total Level HUD", "Position X", 30f, "Local HUD X position. Shift+LMB drag also updates it.", 790, true);
            TotalHudPositionY = Local("03 - Total Level HUD", "Position Y", -160f, "Local HUD Y position. Shift+LMB drag also updates it.", 780, true);
            // LocalRange takes no advanced argument, so Scale is always a normal, non-advanced
            // entry.
            TotalHudScale = LocalRange("03 - Total Level HUD", "Scale", 1f, 0.5f, 2.5f, "Local HUD scale. Ctrl+LMB drag also updates it.", 770);
            TotalHudShowPercent = Local("03 - Total Level HUD", "Show Percent", true, "Show progress percentage next to the bar.", 760);
            TotalHudShowSkillAverageWithSR = Local("03 - Total Level HUD", "Show Skill Average With SkillsReworked", true, "When SkillsReworked owns primary level/XP, also show BES skill average.", 750);
            // Only X, Y and Scale are hooked for live relayout. Toggling Enabled, Show Percent or
            // the average switch triggers no handler here.
            HookHudLayout(TotalHudPositionX);
            HookHudLayout(TotalHudPositionY);
            HookHudLayout(TotalHudScale);

            // Each custom skill's Enabled entry is later passed to HookCustomSkillEnablement with
            // its skill ID, at the end of the constructor.
            VitalityEnabled = Synced("10 - BES - Vitality", "Enabled", true, "Enable the Vitality custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            VitalityGainMultiplier = SyncedRange("10 - BES - Vitality", "XP Multiplier", 1.0f, 0f, 10f, "Vitality XP multiplier.", 690);
            VitalityEffectMultiplier = SyncedRange("10 - BES - Vitality", "Effect Multiplier", 1.0f, 0f, 10f, "Vitality effect multiplier.", 680);
            // The range stops at 100 for the configured magnitude. The value itself is always
            // non-negative because of the 0 lower bound.
            VitalityHealthBonusAt100 = SyncedRange("10 - BES - Vitality", "Health Bonus At 100", DefaultVitalityHealthBonusAt100, 0f, 100f, "Signed effect becomes ±this value with NegativeSkills.", 670);
            VitalityHealthRegenBonusPercentAt100 = SyncedRange("10 - BES - Vitality", "Health Regen Bonus % At 100", DefaultVitalityHealthRegenBonusPercentAt100, 0f, 500f, "Health regeneration modifier at skill 100. Default +10%; scales linearly from 0 at skill 0 and mirrors for negative skills.", 665);
            // The true argument marks this and similar tuning entries as advanced in the
            // configuration manager attributes.
            VitalityFoodXpPerHealth = SyncedRange("10 - BES - Vitality", "Food XP Per Health", DefaultVitalityFoodXpPerHealth, 0f, 1f, "XP per food-health value.", 660, true);
            VitalityMaxFoodXpPerEat = SyncedRange("10 - BES - Vitality", "Max Food XP Per Eat", DefaultVitalityMaxFoodXpPerEat, 0f, 100f, "Cap per successful EatFood.", 650, true);
            VitalitySleepXpPerWake = SyncedRange("10 - BES - Vitality", "Sleep XP", DefaultVitalitySleepXpPerWake, 0f, 100f, "XP after a real sleep/wake transition.", 640, true);
            VitalitySleepAwardCooldownSeconds = SyncedRange("10 - BES - Vitality", "Sleep XP Cooldown", DefaultVitalitySleepAwardCooldownSeconds, 0f, 120f, "Anti-duplicate cooldown.", 630, true);

            ArcanaEnabled = Synced("11 - BES - Arcana", "Enabled", true, "Enable the Arcana custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            ArcanaGainMultiplier = SyncedRange("11 - BES - Arcana", "XP Multiplier", 1.0f, 0f, 10f, "Arcana XP multiplier.", 690);
            ArcanaEffectMultiplier = SyncedRange("11 - BES - Arcana", "Effect Multiplier", 1.0f, 0f, 10f, "Arcana effect multiplier.", 680);
            ArcanaEitrBonusAt100 = SyncedRange("11 - BES - Arcana", "Eitr Bonus At 100", DefaultArcanaEitrBonusAt100, 0f, 100f, "Signed effect becomes ±this value with NegativeSkills.", 670);
            // Regen percentages accept up to 500, well above the 100 used by most bonus entries.
            ArcanaEitrRegenBonusPercentAt100 = SyncedRange("11 - BES - Arcana", "Eitr Regen Bonus % At 100", DefaultArcanaEitrRegenBonusPercentAt100, 0f, 500f, "Eitr regeneration modifier at skill 100. Default +10%; scales linearly from 0 at skill 0 and mirrors for negative skills.", 665);
            ArcanaFoodXpPerEitr = SyncedRange("11 - BES - Arcana", "Food XP Per Eitr", DefaultArcanaFoodXpPerEitr, 0f, 1f, "XP per Eitr food value.", 660, true);
            ArcanaMaxFoodXpPerEat = SyncedRange("11 - BES - Arcana", "Max Food XP Per Eat", DefaultArcanaMaxFoodXpPerEat, 0f, 100f, "Cap per successful EatFood.", 650, true);
            ArcanaXpPerEitrSpent = SyncedRange("11 - BES - Arcana", "XP Per Eitr Spent", DefaultArcanaXpPerEitrSpent, 0f, 1f, "XP for actually spent Eitr.", 640, true);
            ArcanaMaxXpPerSpendEvent = SyncedRange("11 - BES - Arcana", "Max XP Per Spend Event", DefaultArcanaMaxXpPerSpendEvent, 0f, 100f, "Cap for one Eitr spend event.", 630, true);

            EnduranceEnabled = Synced("12 - BES - Endurance", "Enabled", true, "Enable the BES Endurance custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            EnduranceGainMultiplier = SyncedRange("12 - BES - Endurance", "XP Multiplier", 1.0f, 0f, 10f, "Endurance XP multiplier.", 690);
            EnduranceEffectMultiplier = SyncedRange("12 - BES - Endurance", "Effect Multiplier", 1.0f, 0f, 10f, "Endurance effect multiplier.", 680);
            EnduranceStaminaBonusAt100 = SyncedRange("12 - BES - Endurance", "Stamina Bonus At 100", DefaultEnduranceStaminaBonusAt100, 0f, 200f, "Signed effect becomes ±this value with NegativeSkills.", 670);
            EnduranceStaminaRegenBonusPercentAt100 = SyncedRange("12 - BES - Endurance", "Stamina Regen Bonus % At 100", DefaultEnduranceStaminaRegenBonusPercentAt100, 0f, 500f, "Stamina regeneration modifier at skill 100. Default +10%; scales linearly from 0 at skill 0 and mirrors for negative skills.", 665);
            // Rearm is clamped to 0.10–1 and Trigger to 0–0.90 separately. Nothing here relates
            // the two, so both can be set to the same value, such as 0.5.
            EnduranceRearmFraction = SyncedRange("12 - BES - Endurance", "Cycle Rearm Fraction", 0.70f, 0.10f, 1f, "Cycle arms at this fraction of max stamina.", 660, true);
            EnduranceTriggerFraction = SyncedRange("12 - BES - Endurance", "Cycle Trigger Fraction", 0.10f, 0f, 0.90f, "Cycle completes below this fraction.", 650, true);
            // Ranged 0–1000, so a minimum of 0 is accepted.
            EnduranceMinimumSpent = SyncedRange("12 - BES - Endurance", "Minimum Stamina Spent", 25f, 0f, 1000f, "Minimum spent stamina before XP can be awarded.", 640, true);
            EnduranceXpPerStaminaSpent = SyncedRange("12 - BES - Endurance", "XP Per Stamina Spent", 0.02f, 0f, 1f, "XP per stamina spent in a valid cycle.", 630, true);
            EnduranceMaxXpPerCycle = SyncedRange("12 - BES - Endurance", "Max XP Per Cycle", 5f, 0f, 100f, "XP cap per exertion cycle.", 620, true);
            // Kept as its own bound key at order 610, the lowest in this section.
            EnduranceExhaustedStaminaThreshold = SyncedRange("12 - BES - Endurance", "Legacy Exhausted Threshold", 1f, 0f, 100f, "Compatibility-only legacy config; cycle fraction is authoritative.", 610, true);

            ExplorationEnabled = Synced("13 - BES - Exploration", "Enabled", true, "Enable the Exploration custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            ExplorationGainMultiplier = SyncedRange("13 - BES - Exploration", "XP Multiplier", 1.0f, 0f, 10f, "Exploration XP multiplier.", 690);
            ExplorationEffectMultiplier = SyncedRange("13 - BES - Exploration", "Effect Multiplier", 1.0f, 0f, 10f, "Exploration effect multiplier.", 680);
            // The 1 minimum keeps the reference radius positive.
            ExplorationBaseRadius = SyncedRange("13 - BES - Exploration", "Base Radius", DefaultExplorationBaseRadius, 1f, 1000f, "Reference minimap reveal radius.", 670, true);
            ExplorationBonusPixelRingsAt100 = SyncedRange("13 - BES - Exploration", "Bonus Pixel Rings At 100", DefaultExplorationBonusPixelRingsAt100, 0f, 100f, "Map reveal bonus at level 100.", 660);
            // The Minimum Radius Multiplier is bound before the XP entries but has a lower order
            // of 650 than the Bonus Pixel Rings entry, which determines its display position, not
            // binding order.
            ExplorationMinimumRadiusMultiplier = SyncedRange("13 - BES - Exploration", "Minimum Radius Multiplier", 0.50f, 0.10f, 1f, "Safety floor for negative Exploration.", 650, true);
            ExplorationXpPerNewPixel = SyncedRange("13 - BES - Exploration", "XP Per New Pixel", DefaultExplorationXpPerNewPixel, 0f, 10f, "XP per newly revealed minimap pixel.", 640, true);
            ExplorationMaxPixelXpPerPass = SyncedRange("13 - BES - Exploration", "Max Pixel XP Per Pass", DefaultExplorationMaxPixelXpPerPass, 0f, 100f, "XP cap per map explore pass.", 630, true);
            ExplorationBiomeDiscoveryXp = SyncedRange("13 - BES - Exploration", "Biome Discovery XP", DefaultExplorationBiomeDiscoveryXp, 0f, 100f, "XP for a new biome.", 620, true);
            ExplorationLocationDiscoveryXp = SyncedRange("13 - BES - Exploration", "Location Discovery XP", DefaultExplorationLocationDiscoveryXp, 0f, 100f, "XP for a new named location.", 610, true);

            FortitudeEnabled = Synced("14 - BES - Fortitude", "Enabled", true, "Enable the Fortitude custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            FortitudeGainMultiplier = SyncedRange("14 - BES - Fortitude", "XP Multiplier", 1.0f, 0f, 10f, "Fortitude XP multiplier.", 690);
            FortitudeEffectMultiplier = SyncedRange("14 - BES - Fortitude", "Effect Multiplier", 1.0f, 0f, 10f, "Fortitude effect multiplier.", 680);
            FortitudeArmorBonusAt100 = SyncedRange("14 - BES - Fortitude", "Armor Bonus At 100", DefaultFortitudeArmorBonusAt100, 0f, 100f, "Signed effect becomes ±this value with NegativeSkills.", 670);
            FortitudeXpPerHpLost = SyncedRange("14 - BES - Fortitude", "XP Per HP Lost", DefaultFortitudeXpPerHpLost, 0f, 1f, "XP per HP actually lost.", 660, true);
            FortitudeMaxXpPerHit = SyncedRange("14 - BES - Fortitude", "Max XP Per Hit", DefaultFortitudeMaxXpPerHit, 0f, 100f, "Cap per damage event.", 650, true);
            FortitudeElementalXpMultiplier = SyncedRange("14 - BES - Fortitude", "Elemental XP Multiplier", DefaultFortitudeElementalXpMultiplier, 0f, 2f, "Multiplier for elemental/environment-like damage.", 640, true);
            FortitudeEnvironmentalXpMultiplier = SyncedRange("14 - BES - Fortitude", "Environmental XP Multiplier", DefaultFortitudeEnvironmentalXpMultiplier, 0f, 2f, "Multiplier for environmental damage.", 630, true);
            FortitudeSelfAndFallXpMultiplier = SyncedRange("14 - BES - Fortitude", "Self And Fall XP Multiplier", DefaultFortitudeSelfAndFallXpMultiplier, 0f, 2f, "Default zero to prevent deliberate self/fall farming.", 620, true);

            HaulingEnabled = Synced("15 - BES - Hauling", "Enabled", true, "Enable the Hauling custom skill. Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            HaulingGainMultiplier = SyncedRange("15 - BES - Hauling", "XP Multiplier", 1.0f, 0f, 10f, "Hauling XP multiplier.", 690);
            HaulingEffectMultiplier = SyncedRange("15 - BES - Hauling", "Effect Multiplier", 1.0f, 0f, 10f, "Hauling effect multiplier.", 680);
            HaulingCarryWeightBonusAt100 = SyncedRange("15 - BES - Hauling", "Carry Weight Bonus At 100", DefaultHaulingCarryWeightBonusAt100, 0f, 1000f, "Signed effect becomes ±this value with NegativeSkills.", 670);
            // The upper bound of 2 lets the threshold exceed a full-capacity ratio of 1.
            HaulingWeightRatioThreshold = SyncedRange("15 - BES - Hauling", "Training Load Threshold", DefaultHaulingWeightRatioThreshold, 0.10f, 2f, "Minimum load/capacity ratio.", 660, true);
            HaulingXpPerMeter = SyncedRange("15 - BES - Hauling", "XP Per Meter", DefaultHaulingXpPerMeter, 0f, 10f, "Base XP per valid meter.", 650, true);
            // Minimum of 0.1, so the batching distance can never be zero.
            HaulingAwardDistance = SyncedRange("15 - BES - Hauling", "Award Distance", DefaultHaulingAwardDistance, 0.1f, 100f, "Batch distance between skill writes.", 640, true);
            HaulingMaxLoadXpMultiplier = SyncedRange("15 - BES - Hauling", "Max Load XP Multiplier", DefaultHaulingMaxLoadXpMultiplier, 1f, 10f, "Maximum overload training multiplier.", 630, true);
            // Ranged 0.1–1000 per update.
            HaulingTeleportDistanceCutoff = SyncedRange("15 - BES - Hauling", "Teleport Distance Cutoff", DefaultHaulingTeleportDistanceCutoff, 0.1f, 1000f, "Movement above this per update is ignored.", 620, true);
            HaulingFallbackMaxCarryWeight = SyncedRange("15 - BES - Hauling", "Fallback Carry Weight", DefaultHaulingFallbackMaxCarryWeight, 1f, 100000f, "Fallback capacity for training threshold.", 610, true);

            // The skill ID in this description matches the one passed for this entry to
            // HookCustomSkillEnablement and the case in IsSkillEnabled.
            SailingEnabled = Synced("16 - BES - Sailing", "Enabled", true, "Enable the Sailing custom skill (15007). Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            SailingGainMultiplier = SyncedRange("16 - BES - Sailing", "XP Multiplier", 1.0f, 0f, 10f, "Sailing XP multiplier.", 690);
            SailingEffectMultiplier = SyncedRange("16 - BES - Sailing", "Effect Multiplier", 1.0f, 0f, 10f, "Sailing effect multiplier.", 680);
            SailingXpPerMeter = SyncedRange("16 - BES - Sailing", "XP Per Meter", 0.02f, 0f, 10f, "Only the helmsman earns this XP.", 670, true);
            // Minimum 1, unlike the Hauling award distance, which allows 0.1.
            SailingAwardDistance = SyncedRange("16 - BES - Sailing", "Award Distance", 25f, 1f, 1000f, "Distance batched before awarding XP.", 660, true);
            SailingSteeringBonusAt100 = SyncedRange("16 - BES - Sailing", "Steering Response At 100", 0.10f, 0f, 1f, "+10% default; signed with NegativeSkills.", 650);
            SailingAccelerationBonusAt100 = SyncedRange("16 - BES - Sailing", "Acceleration At 100", 0.05f, 0f, 1f, "+5% propulsion response at skill 100.", 640);
            SailingTopSpeedBonusAt100 = SyncedRange("16 - BES - Sailing", "Top Speed Bonus At 100", DefaultSailingTopSpeedBonusAt100, 0f, 1f, "Additional sail-force/top-speed layer for the active helmsman. Default 0% to preserve the previous BES balance; server owners can opt in. Signed with NegativeSkills.", 630);
            // Capped at 0.95 by its range, so the configured reduction cannot reach 1.
            SailingCollisionDamageReductionAt100 = SyncedRange("16 - BES - Sailing", "Collision Damage Reduction At 100", DefaultSailingCollisionDamageReductionAt100, 0f, 0.95f, "Reduces ship collision and water-impact damage while this player is the helmsman. Default 20% at skill 100.", 620);
            SailingHeadwindAssistEnabled = Synced("16 - BES - Sailing", "Headwind Assist", true, "Narrow the vanilla dead-headwind zone as Sailing rises. Uses the vanilla 0.75/0.80 wind-dot edge and interpolates toward the configured level-100 thresholds.", 610);
            // Start and End are clamped independently, to 0.75–0.99 and 0.80–0.999. No check here
            // keeps End above Start.
            SailingDeadZoneStartAt100 = SyncedRange("16 - BES - Sailing", "Level 100 Dead Zone Start", DefaultSailingDeadZoneStartAt100, 0.75f, 0.99f, "Vanilla starts losing sail force near wind-dot 0.75. At Sailing 100 this moves toward this value. Default 0.92.", 600);
            SailingDeadZoneEndAt100 = SyncedRange("16 - BES - Sailing", "Level 100 Dead Zone End", DefaultSailingDeadZoneEndAt100, 0.80f, 0.999f, "Vanilla reaches zero sail force near wind-dot 0.80. At Sailing 100 this moves toward this value. Default 0.97.", 590);

            TamingEnabled = Synced("17 - BES - Taming", "Enabled", true, "Enable the Taming custom skill (15008). Disabled removes it from game-facing skill lists, commands, XP and effects while preserving stored progression for safe re-enable.", 700);
            TamingGainMultiplier = SyncedRange("17 - BES - Taming", "XP Multiplier", 1.0f, 0f, 10f, "Taming XP multiplier.", 690);
            TamingEffectMultiplier = SyncedRange("17 - BES - Taming", "Effect Multiplier", 1.0f, 0f, 10f, "Taming effect multiplier.", 680);
            // Capped at 0.9 by its range.
            TamingTimeReductionAt100 = SyncedRange("17 - BES - Taming", "Taming Time Reduction At 100", DefaultTamingTimeReductionAt100, 0f, 0.9f, "Reduces required taming time for the nearby responsible player. Default 30% at skill 100.", 670);
            // Ranged 0–500. This and the completion and breeding XP entries are separate values.
            TamingProgressXpPerFullTame = SyncedRange("17 - BES - Taming", "Progress XP Per Full Tame", 15f, 0f, 500f, "Total XP distributed gradually across 0-100% observed taming progress. Default 15 XP for a complete tame, plus completion XP.", 665, true);
            TamingCompletionXp = SyncedRange("17 - BES - Taming", "Tame Completion XP", 5f, 0f, 100f, "Additional XP awarded when a nearby creature transitions to tamed.", 660, true);
            TamingBreedingXp = SyncedRange("17 - BES - Taming", "Successful Breeding XP", 1f, 0f, 100f, "XP awarded when a nearby tame successfully becomes pregnant.", 650, true);
            // Clamped to 1–100.
            TamingInfluenceRadius = SyncedRange("17 - BES - Taming", "Influence Radius", 30f, 1f, 100f, "Maximum distance used to associate taming and breeding events with the closest player.", 640, true);

            // Pickaxe entries use the literal 1 as the default for both multipliers, and the
            // shared constants for the at-100 values.
            MiningBonusEnabled = Synced("30 - Vanilla - Pickaxes", "Additional Pickaxe Damage", true, "Existing BES extra pickaxe damage layer.", 700);
            MiningBonusMultiplier = SyncedRange("30 - Vanilla - Pickaxes", "Damage Bonus Multiplier", 1f, 0f, 10f, "Multiplier for the BES damage layer.", 690);
            MiningPickaxeBonusAt100 = SyncedRange("30 - Vanilla - Pickaxes", "Damage Bonus At 100", DefaultMiningPickaxeBonusAt100, 0f, 2f, "Default +25%; negative skill mirrors it downward.", 680);
            ImprovisedMiningEnabled = Synced("30 - Vanilla - Pickaxes", "Improvised Mining", true, "Small chance for qualifying non-pickaxe physical hits to add tiny pickaxe damage to mineables.", 670);
            // Inline default 0.08 within 0–1, and advanced.
            ImprovisedMiningChanceAt100 = SyncedRange("30 - Vanilla - Pickaxes", "Improvised Mining Chance At 100", 0.08f, 0f, 1f, "Default 8% at Pickaxes 100.", 660, true);
            ImprovisedMiningPickaxeDamage = SyncedRange("30 - Vanilla - Pickaxes", "Improvised Pickaxe Damage", 5f, 0f, 100f, "Tiny fixed pickaxe component; target drop logic remains untouched.", 650, true);
            PickaxeStaminaReductionEnabled = Synced("30 - Vanilla - Pickaxes", "Additional Stamina Reduction", true, "Existing BES pickaxe stamina effect.", 640);
            PickaxeStaminaReductionMultiplier = SyncedRange("30 - Vanilla - Pickaxes", "Stamina Effect Multiplier", 1f, 0f, 10f, "Multiplier for BES stamina effect.", 630);
            PickaxeMaxReductionAt100 = SyncedRange("30 - Vanilla - Pickaxes", "Stamina Reduction At 100", DefaultPickaxeMaxReductionAt100, 0f, 1f, "Default -25%; negative skill increases cost symmetrically.", 620);
            // The 0.05 lower bound keeps this multiplier above zero.
            PickaxeMinCostMultiplier = SyncedRange("30 - Vanilla - Pickaxes", "Minimum Cost Multiplier", DefaultPickaxeMinCostMultiplier, 0.05f, 1f, "Safety floor for final stamina cost.", 610, true);

            WoodcuttingBonusEnabled = Synced("31 - Vanilla - Wood Cutting", "Additional Chop Damage", true, "Existing BES chop damage layer.", 700);
            WoodcuttingBonusMultiplier = SyncedRange("31 - Vanilla - Wood Cutting", "Chop Bonus Multiplier", 1f, 0f, 10f, "Multiplier for BES chop effect.", 690);
            WoodcuttingChopBonusAt100 = SyncedRange("31 - Vanilla - Wood Cutting", "Chop Bonus At 100", DefaultWoodcuttingChopBonusAt100, 0f, 2f, "Default +25%; negative skill mirrors downward.", 680);
            // Ranged 0–1000, so 0 is allowed.
            WoodcuttingMinChopToConsider = SyncedRange("31 - Vanilla - Wood Cutting", "Minimum Chop To Scale", DefaultWoodcuttingMinChopToConsider, 0f, 1000f, "Minimum existing chop damage.", 670, true);
            WoodcuttingVirtualChopEnabled = Synced("31 - Vanilla - Wood Cutting", "Virtual Chop", true, "Allows physical attacks to gain a small tree-only chop component at non-negative skill.", 660);
            WoodcuttingVirtualChopMultiplier = SyncedRange("31 - Vanilla - Wood Cutting", "Virtual Chop Multiplier", 1f, 0f, 10f, "Multiplier for virtual chop.", 650);
            // Ranged 0–1 as a fraction.
            WoodcuttingVirtualChopMaxConvertAt100 = SyncedRange("31 - Vanilla - Wood Cutting", "Virtual Chop At 100", DefaultWoodcuttingVirtualChopMaxConvertAt100, 0f, 1f, "Up to 12% physical damage converted at 100.", 640);
            // The bool constant becomes the default of a synced, advanced entry.
            WoodcuttingVirtualChopOnlyIfNoChopDamage = Synced("31 - Vanilla - Wood Cutting", "Virtual Chop Only Without Chop Damage", DefaultWoodcuttingVirtualChopOnlyIfNoChopDamage, "Avoid stacking virtual chop onto real axes.", 630, true);
            WoodcuttingSeedReturnEnabled = Synced("31 - Vanilla - Wood Cutting", "Additional Seed Return", true, "Plantable trees felled with Wood Cutting can drop extra matching seed items. Uses plant/cultivator data and does not replace vanilla drops.", 620);
            WoodcuttingSeedReturnChanceAt100 = SyncedRange("31 - Vanilla - Wood Cutting", "Additional Seed Chance At 100", DefaultWoodcuttingSeedReturnChanceAt100, 0f, 1f, "Chance per configured extra-seed roll. Default 100% at Wood Cutting 100, scaling linearly from 0.", 610);
            // An int range of 0–10. A value of 0 permits no extra rolls.
            WoodcuttingSeedReturnMaxExtraSeeds = SyncedInt("31 - Vanilla - Wood Cutting", "Maximum Additional Seeds", 1, 0, 10, "Maximum extra seed rolls when a mapped plantable tree is felled.", 600);
            // Stored as a raw string and not parsed in this class. It is synced and marked
            // advanced.
            WoodcuttingSeedReturnOverrides = Synced("31 - Vanilla - Wood Cutting", "Tree Seed Overrides", "", "Optional comma-separated maturePrefab:seedPrefab mappings for modded trees, e.g. MyTree:MyTreeSeeds. Automatic Plant/Piece discovery is used first.", 590, true);

            SneakSpeedBonusEnabled = Synced("32 - Vanilla - Sneak", "Crouch Speed Identity", true, "Existing BES Sneak speed identity.", 700);
            SneakSpeedBonusAt100 = SyncedRange("32 - Vanilla - Sneak", "Speed Bonus At 100", DefaultSneakSpeedBonusAt100, 0f, 1f, "Default +20%; negative skill mirrors downward.", 690);

            FarmingEnhancementsEnabled = Synced("33 - Vanilla - Farming & Foraging", "Farming Enhancements", true, "Enable BES Farming/Foraging additions. The vanilla Farming skill itself is never disabled.", 700);
            FarmingBonusHarvestChanceAt100 = SyncedRange("33 - Vanilla - Farming & Foraging", "Bonus Harvest Chance At 100", DefaultFarmingBonusHarvestChanceAt100, 0f, 1f, "Exposes the vanilla Pickable max-level Farming bonus chance. Default 25% at Farming 100.", 690);
            // Clamped to 0–20 via SyncedInt.
            FarmingBonusHarvestAmount = SyncedInt("33 - Vanilla - Farming & Foraging", "Bonus Harvest Amount", DefaultFarmingBonusHarvestAmount, 0, 20, "Exposes the vanilla Pickable bonus amount used when the Farming bonus roll succeeds. Default +1.", 680);
            ForagingAoeHarvestEnabled = Synced("33 - Vanilla - Farming & Foraging", "Foraging AOE Harvest", true, "At the configured Farming level, one successful wild pick can harvest a limited number of nearby eligible respawning Pickables through their normal Interact path.", 670);
            // Unlock level is an int clamped to 0–100.
            ForagingAoeUnlockLevel = SyncedInt("33 - Vanilla - Farming & Foraging", "Foraging AOE Unlock Level", 25, 0, 100, "Farming level required to unlock the AOE forage helper.", 660);
            // The unlock radius is ranged 0.5–20 and the at-100 radius 0.5–30. Each is clamped
            // independently of the other.
            ForagingAoeRadiusAtUnlock = SyncedRange("33 - Vanilla - Farming & Foraging", "Foraging AOE Radius At Unlock", DefaultForagingAoeRadiusAtUnlock, 0.5f, 20f, "AOE radius at the unlock level.", 650);
            ForagingAoeRadiusAt100 = SyncedRange("33 - Vanilla - Farming & Foraging", "Foraging AOE Radius At 100", DefaultForagingAoeRadiusAt100, 0.5f, 30f, "AOE radius at Farming 100.", 640);
            // Clamped to 0–50.
            ForagingAoeMaxExtraPickablesAt100 = SyncedInt("33 - Vanilla - Farming & Foraging", "Foraging AOE Max Extra Pickables At 100", 8, 0, 50, "Maximum number of additional nearby Pickables triggered by one interaction at Farming 100.", 630);
            // Defaults to true.
            ForagingAoeRespawningOnly = Synced("33 - Vanilla - Farming & Foraging", "Foraging AOE Respawning Pickables Only", true, "Safety default: AOE only affects Pickables with a positive respawn time, excluding one-off/special pickups and planted crops.", 620);
            FarmingGrowthTimeDisplayEnabled = Synced("33 - Vanilla - Farming & Foraging", "Growth Time Information", true, "Show approximate remaining grow time on Plant hover text once the Farming threshold is reached.", 610);
            // The two info unlock levels default to 12 and 30, each clamped to 0–100.
            FarmingGrowthTimeDisplayUnlockLevel = SyncedInt("33 - Vanilla - Farming & Foraging", "Growth Time Info Unlock Level", 12, 0, 100, "Farming level required for plant growth-time information.", 600);
            ForagingRespawnInfoEnabled = Synced("33 - Vanilla - Farming & Foraging", "Foraging Respawn Information", true, "Show the configured respawn cycle for unavailable respawning Pickables once the Farming threshold is reached.", 590);
            ForagingRespawnInfoUnlockLevel = SyncedInt("33 - Vanilla - Farming & Foraging", "Respawn Info Unlock Level", 30, 0, 100, "Farming level required for Pickable respawn information.", 580);

            CombatIdentitiesEnabled = Synced("40 - Combat Identities", "Enabled", true, "Enable the small BES identity layer for weapon skills.", 700);
            // Ranged 0–0.20, default 0.04.
            CombatIdentityPowerBudgetAt100 = SyncedRange("40 - Combat Identities", "Power Budget At 100", 0.04f, 0f, 0.20f, "Common maximum identity budget; default 4%.", 690);

            // A synced bool at order 700.
            CraftingExtraYieldEligibilityFix = Synced("50 - Crafting", "Safe Extra Yield Eligibility", true, "Extra yield is eligible only when recipe.m_amount >= 2 and output maxStackSize > 1; bonus is always +1 item.", 700);
            GearCraftingXpEnabled = Synced("50 - Crafting", "Gear Crafting XP", true, "Different Crafting XP multipliers for gear categories. Crafting and new items only; no building, repair or upgrades.", 665);
            // Every gear XP entry is clamped to 1–5, so none can be configured below 1.
            GearXpAmmunition = SyncedRange("50 - Crafting", "Gear XP - Ammunition", 1.25f, 1f, 5f, "XP multiplier when crafting ammo.", 664);
            GearXpCape = SyncedRange("50 - Crafting", "Gear XP - Capes", 1.50f, 1f, 5f, "XP multiplier when crafting shoulder equipment/capes.", 663);
            GearXpArmor = SyncedRange("50 - Crafting", "Gear XP - Armor", 1.75f, 1f, 5f, "XP multiplier for helmets, chest and leg armor.", 662);
            GearXpShield = SyncedRange("50 - Crafting", "Gear XP - Shields", 1.75f, 1f, 5f, "XP multiplier for shields.", 661);
            GearXpOneHanded = SyncedRange("50 - Crafting", "Gear XP - One-Handed", 2.00f, 1f, 5f, "XP multiplier for one-handed weapons.", 660);
            GearXpRanged = SyncedRange("50 - Crafting", "Gear XP - Bows", 2.00f, 1f, 5f, "XP multiplier for bows and bows-classed ranged weapons.", 659);
            GearXpTwoHanded = SyncedRange("50 - Crafting", "Gear XP - Two-Handed", 2.25f, 1f, 5f, "XP multiplier for two-handed weapons.", 658);
            // A synced bool whose order of 657 lists it below the gear XP entries in its section.
            BlacksmithingEnabled = Synced("50 - Crafting", "Blacksmithing Material Efficiency", true, "Crafting-level-gated deterministic material savings on NEW gear only. Per-player UI, checks and consumption; incompatible upgrade/only-one recipes stay vanilla. Overrides Material Mastery refund when active.", 657);
            // Order 690, so it lists above the gear entries even though it is bound after them.
            MaterialMasteryEnabled = Synced("50 - Crafting", "Material Mastery", false, "Small chance to save bulk input from the highest-quantity requirement.", 690);
            MaterialMasteryMaxChanceAt100 = SyncedRange("50 - Crafting", "Material Mastery Max Chance At 100", 0.05f, 0f, 0.5f, "Chance caps at 5% by default for 100+ required units.", 680);
            // The int range of 2–1000 keeps this minimum at 2 or more.
            MaterialMasteryMinimumRequirement = SyncedInt("50 - Crafting", "Material Mastery Minimum Requirement", 10, 2, 1000, "Below this quantity the feature does not apply.", 670);
            // The 1–100 range keeps the cap at one unit or more.
            MaterialMasteryMaxSaved = SyncedInt("50 - Crafting", "Material Mastery Max Saved", 10, 1, 100, "Hard cap on saved units.", 660);

            KitchenMasteryEnabled = Synced("51 - Cooking", "Kitchen Mastery", true, "Enable Cooking process improvements.", 700);
            // Speed is ranged 0–0.5 and burn grace 0–2.
            KitchenMasterySpeedAt100 = SyncedRange("51 - Cooking", "Cooking Speed At 100", 0.10f, 0f, 0.5f, "Small maximum cooking speed improvement.", 690);
            KitchenMasteryBurnGraceAt100 = SyncedRange("51 - Cooking", "Burn Grace At 100", 0.20f, 0f, 2f, "Reserved burn-window extension target; applied only where the station implementation exposes a safe timer.", 680);
            // Defaults to false and is marked advanced.
            KitchenMasteryFermenter = Synced("51 - Cooking", "Affect Fermenter", false, "Disabled by default to avoid interfering with BAO alchemy production chains.", 670, true);

            // Each Enabled entry is paired with the same numeric ID that IsSkillEnabled,
            // GetSkillGainMultiplier and GetSkillEffectMultiplier switch on. A mismatch here would
            // notify the wrong skill when the flag changes.
            HookCustomSkillEnablement(VitalityEnabled, 15001);
            HookCustomSkillEnablement(ArcanaEnabled, 15002);
            HookCustomSkillEnablement(EnduranceEnabled, 15003);
            HookCustomSkillEnablement(ExplorationEnabled, 15004);
            HookCustomSkillEnablement(FortitudeEnabled, 15005);
            HookCustomSkillEnablement(HaulingEnabled, 15006);
            HookCustomSkillEnablement(SailingEnabled, 15007);
            HookCustomSkillEnablement(TamingEnabled, 15008);

            // Runs after all named entries are bound, so the per-skill XP keys land in their own
            // section.
            BindVanillaXp();
            // Both debug entries are Local and advanced, bound at the lowest orders.
            LogSkillXpEvents = Local("99 - Debug", "Log Skill XP Events", false, "Verbose XP diagnostics.", 100, true);
            LogCompatibility = Local("99 - Debug", "Log Compatibility", true, "Log compatibility provider detection.", 90, true);
        }




        /// <summary>
        /// Attaches a handler that reapplies the HUD layout whenever this entry changes. Exceptions
        /// are caught and logged as a warning only when a log is available, so a failing relayout
        /// never propagates out of the setting change. A null entry is skipped.
        /// </summary>
        private void HookHudLayout(ConfigEntry<float> entry)
        {
            if (entry == null) return;
            entry.SettingChanged += delegate
            {
                try { TotalLevelHud.ApplyConfigLayout(); }
                catch (Exception ex) { if (BesRuntime.Log != null) BesRuntime.Log.LogWarning("[BES config] Failed to apply live HUD layout change: " + ex.Message); }
            };
        }


        /// <summary>
        /// Each call creates a delegate that captures its own skillId, so the eight hooks stay
        /// independent. The ID is cast to SkillType before notification. Failures are logged as
        /// warnings and swallowed.
        /// </summary>
        private void HookCustomSkillEnablement(ConfigEntry<bool> entry, int skillId)
        {
            if (entry == null) return;
            entry.SettingChanged += delegate
            {
                try { BrivovelSkillSystem.NotifySkillEnablementChanged((SkillType)skillId); }
                catch (Exception ex) { if (BesRuntime.Log != null) BesRuntime.Log.LogWarning("[BES config] Failed to reconcile custom skill " + skillId + " after Enabled changed: " + ex.Message); }
            };
        }

        /// <summary>
        /// Creates one synced XP multiplier entry per SkillType value, in the section reserved for
        /// XP multipliers, with a 0–10 range, a default of 1 and order 0.
        /// </summary>
        private void BindVanillaXp()
        {
            // Enum.GetValues returns one element per declared member, so members sharing an
            // underlying value appear more than once.
            SkillType[] values = (SkillType[])Enum.GetValues(typeof(SkillType));
            foreach (SkillType type in values)
            {
                // Value 0 and All are skipped and get no entry. Their lookups fall back to 1 in
                // GetXpMultiplier.
                if ((int)type == 0 || type == SkillType.All) continue;
                int id = (int)type;
                // Guards against a second bind for a repeated underlying value, so only the first
                // member name seen for an integer is used as its key.
                if (_xpBySkill.ContainsKey(id)) continue;
                // The key is the member name followed by " XP". For a member named Foo, the key
                // would be "Foo XP".
                _xpBySkill[id] = SyncedRange("60 - XP Multipliers", type + " XP", 1f, 0f, 10f, "XP multiplier for " + type + ".", 0, true);
            }
        }

        /// <summary>
        /// Only the eight custom IDs are checked against their Enabled flags. Every other ID,
        /// including any vanilla skill, reads as enabled.
        /// </summary>
        internal bool IsSkillEnabled(int id)
        {
            switch (id)
            {
                case 15001: return VitalityEnabled.Value;
                case 15002: return ArcanaEnabled.Value;
                case 15003: return EnduranceEnabled.Value;
                case 15004: return ExplorationEnabled.Value;
                case 15005: return FortitudeEnabled.Value;
                case 15006: return HaulingEnabled.Value;
                case 15007: return SailingEnabled.Value;
                case 15008: return TamingEnabled.Value;
                default: return true;
            }
        }

        /// <summary>
        /// Returns the matching custom gain entry. Any other ID yields the neutral factor 1.
        /// </summary>
        internal float GetSkillGainMultiplier(int id)
        {
            switch (id)
            {
                case 15001: return VitalityGainMultiplier.Value;
                case 15002: return ArcanaGainMultiplier.Value;
                case 15003: return EnduranceGainMultiplier.Value;
                case 15004: return ExplorationGainMultiplier.Value;
                case 15005: return FortitudeGainMultiplier.Value;
                case 15006: return HaulingGainMultiplier.Value;
                case 15007: return SailingGainMultiplier.Value;
                case 15008: return TamingGainMultiplier.Value;
                default: return 1f;
            }
        }

        /// <summary>
        /// Same mapping as the gain lookup, but for effect multipliers. Unknown IDs yield 1.
        /// </summary>
        internal float GetSkillEffectMultiplier(int id)
        {
            switch (id)
            {
                case 15001: return VitalityEffectMultiplier.Value;
                case 15002: return ArcanaEffectMultiplier.Value;
                case 15003: return EnduranceEffectMultiplier.Value;
                case 15004: return ExplorationEffectMultiplier.Value;
                case 15005: return FortitudeEffectMultiplier.Value;
                case 15006: return HaulingEffectMultiplier.Value;
                case 15007: return SailingEffectMultiplier.Value;
                case 15008: return TamingEffectMultiplier.Value;
                default: return 1f;
            }
        }

        /// <summary>
        /// Custom skills are resolved first through BrivovelSkillSystem, and their FixedSkillId is
        /// routed to GetSkillGainMultiplier. Everything else reads the per-skill entry from
        /// _xpBySkill, or 1 when no entry exists, for example for value 0.
        /// </summary>
        internal float GetXpMultiplier(SkillType type)
        {
            BaseSkill besSkill;
            if (BrivovelSkillSystem.TryGetCustomSkill(type, out besSkill))
                return GetSkillGainMultiplier(besSkill.FixedSkillId);

            ConfigEntry<float> entry;
            return _xpBySkill.TryGetValue((int)type, out entry) ? entry.Value : 1f;
        }

        /// <summary>
        /// A constant-time set lookup against the last parse result. It reflects the string as of
        /// its latest SettingChanged event.
        /// </summary>
        internal bool IsExcludedFromTotalLevel(SkillType type)
        {
            return _totalExcluded.Contains((int)type);
        }

        /// <summary>
        /// Clears the set first, so removed IDs disappear. A null entry or an empty string leaves
        /// the set empty.
        /// </summary>
        private void ParseExcluded()
        {
            _totalExcluded.Clear();
            string value = TotalLevelExcludedSkillIds != null ? TotalLevelExcludedSkillIds.Value : string.Empty;
            if (string.IsNullOrEmpty(value)) return;
            // Splits on commas only. Each piece is trimmed before parsing, so spaces around IDs
            // are tolerated.
            string[] parts = value.Split(new[] { ',' });
            for (int i = 0; i < parts.Length; i++)
            {
                int id;
                // Pieces that fail int parsing are skipped silently, and the HashSet collapses
                // duplicates. For example, "3, 7,x,3" yields {3, 7}.
                if (int.TryParse(parts[i].Trim(), out id)) _totalExcluded.Add(id);
            }
        }

        /// <summary>
        /// Binds without a value range, then registers the entry with the ConfigSync and sets
        /// SynchronizedConfig, so a connected server's value applies. Order and IsAdvanced go into
        /// the ConfigurationManagerAttributes for display.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string group, string name, T value, string description, int order, bool advanced = false)
        {
            ConfigEntry<T> entry = _plugin.Config.Bind(group, name, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced }));
            SyncedConfigEntry<T> sync = _sync.AddConfigEntry(entry);
            // Without this flag the registration would not mark the entry as server-synchronized.
            sync.SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Like Synced, but attaches an AcceptableValueRange, which BepInEx uses to clamp values
        /// into the range from min to max.
        /// </summary>
        private ConfigEntry<float> SyncedRange(string group, string name, float value, float min, float max, string description, int order, bool advanced = false)
        {
            ConfigEntry<float> entry = _plugin.Config.Bind(group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced }));
            SyncedConfigEntry<float> sync = _sync.AddConfigEntry(entry);
            sync.SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// The int counterpart of SyncedRange, used for counts and unlock levels.
        /// </summary>
        private ConfigEntry<int> SyncedInt(string group, string name, int value, int min, int max, string description, int order, bool advanced = false)
        {
            ConfigEntry<int> entry = _plugin.Config.Bind(group, name, value, new ConfigDescription(description, new AcceptableValueRange<int>(min, max), new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced }));
            SyncedConfigEntry<int> sync = _sync.AddConfigEntry(entry);
            sync.SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Binds only into the local config file and skips the ConfigSync entirely, so a server
        /// never overrides these values.
        /// </summary>
        private ConfigEntry<T> Local<T>(string group, string name, T value, string description, int order, bool advanced = false)
        {
            return _plugin.Config.Bind(group, name, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order, IsAdvanced = advanced }));
        }

        /// <summary>
        /// A ranged local bind with no advanced parameter, so its attributes set only Order.
        /// </summary>
        private ConfigEntry<float> LocalRange(string group, string name, float value, float min, float max, string description, int order)
        {
            return _plugin.Config.Bind(group, name, value, new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { Order = order }));
        }
    }
}
