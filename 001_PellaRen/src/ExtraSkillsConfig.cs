/*
 * Defines every gameplay setting of the mod: one toggle and two multipliers for each of six custom
 * skills, plus tuning values for several vanilla-skill bonuses. The constructor binds each setting
 * to the plugin's BepInEx config file and passes all but the lock switch through helpers that also
 * register the entry with a ServerSync channel. Other code reads the exposed ConfigEntry
 * properties, and three lookup methods map a fixed integer skill id to that skill's toggle, XP
 * gain multiplier or effect multiplier. The object has to be built after the plugin's Config and
 * the ConfigSync instance exist, because every binding uses both.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Reflection.Emit;
using UnityEngine;
using ServerSync;


namespace PellaRen
{
    // ---------------------------------------------------------------------
    //  CENTRALISED CONFIGURATION AND SERVER SYNCHRONIZATION
    // ---------------------------------------------------------------------
    // BepInEx owns the local configuration file; gameplay entries are
    // registered with the ServerSync channel so the server value is
    // authoritative while connected.
    internal sealed class ExtraSkillsConfig
    {
        /// <summary>
        /// The default constants are internal, so other code can use the same numbers the
        /// constructor passes to Bind as defaults. Names ending in At100 give the amount at skill
        /// level 100.
        /// </summary>
        internal const float DefaultVitalityHealthBonusAt100 = 10f;
        internal const float DefaultVitalityFoodXpPerHealth = 0.010f;
        internal const float DefaultVitalityMaxFoodXpPerEat = 2.00f;
        internal const float DefaultVitalitySleepXpPerWake = 0.25f;
        internal const float DefaultVitalitySleepAwardCooldownSeconds = 2.00f;

        /// <summary>
        /// Arcana defaults. Food XP and per-spend XP each have their own per-event cap, so one
        /// large food or one large Eitr spend cannot exceed 2 raw XP with these values.
        /// </summary>
        internal const float DefaultArcanaEitrBonusAt100 = 10f;
        internal const float DefaultArcanaFoodXpPerEitr = 0.020f;
        internal const float DefaultArcanaMaxFoodXpPerEat = 2.00f;
        internal const float DefaultArcanaXpPerEitrSpent = 0.020f;
        internal const float DefaultArcanaMaxXpPerSpendEvent = 2.00f;

        /// <summary>
        /// Endurance defaults. The recovery fraction, 0.25, is a share of maximum stamina. The
        /// exhausted threshold, 1, is an absolute stamina value, so the two use different units.
        /// </summary>
        internal const float DefaultEnduranceStaminaBonusAt100 = 20f;
        internal const float DefaultEnduranceMinStaminaUseToTrigger = 5f;
        internal const float DefaultEnduranceXpFractionOfLastUse = 0.020f;
        internal const float DefaultEnduranceMaxXpPerExhaust = 5f;
        internal const float DefaultEnduranceRecoverThresholdFraction = 0.25f;
        internal const float DefaultEnduranceExhaustedStaminaThreshold = 1f;

        /// <summary>
        /// Exploration defaults. The base radius is in world meters, while the bonus is counted in
        /// whole minimap pixel rings.
        /// </summary>
        internal const float DefaultExplorationBaseRadius = 100f;
        internal const float DefaultExplorationBonusPixelRingsAt100 = 5f;
        internal const float DefaultExplorationXpPerNewPixel = 0.06f;
        internal const float DefaultExplorationMaxPixelXpPerPass = 1.00f;
        internal const float DefaultExplorationBiomeDiscoveryXp = 1.50f;
        internal const float DefaultExplorationLocationDiscoveryXp = 0.75f;

        /// <summary>
        /// Fortitude defaults. The three damage-source multipliers scale XP per hit, and the
        /// self-and-fall default of 0 gives no XP for those sources.
        /// </summary>
        internal const float DefaultFortitudeArmorBonusAt100 = 10f;
        internal const float DefaultFortitudeXpPerHpLost = 0.016f;
        internal const float DefaultFortitudeMaxXpPerHit = 1f;
        internal const float DefaultFortitudeElementalXpMultiplier = 0.50f;
        internal const float DefaultFortitudeEnvironmentalXpMultiplier = 0.25f;
        internal const float DefaultFortitudeSelfAndFallXpMultiplier = 0.00f;

        /// <summary>
        /// Hauling defaults. The fallback carry weight, 300, is a substitute value, used only when
        /// the real maximum carry weight cannot be read or is invalid.
        /// </summary>
        internal const float DefaultHaulingCarryWeightBonusAt100 = 50f;
        internal const float DefaultHaulingWeightRatioThreshold = 0.75f;
        internal const float DefaultHaulingXpPerMeter = 0.04f;
        internal const float DefaultHaulingAwardDistance = 5f;
        internal const float DefaultHaulingMaxLoadXpMultiplier = 2f;
        internal const float DefaultHaulingTeleportDistanceCutoff = 5f;
        internal const float DefaultHaulingFallbackMaxCarryWeight = 300f;

        /// <summary>
        /// Bonuses driven by vanilla skills. Mining and woodcutting values are damage fractions, so
        /// 0.25 means +25% at level 100.
        /// </summary>
        internal const float DefaultMiningPickaxeBonusAt100 = 0.25f;
        internal const float DefaultWoodcuttingChopBonusAt100 = 0.25f;
        internal const float DefaultWoodcuttingMinChopToConsider = 0.001f;
        internal const float DefaultWoodcuttingVirtualChopMaxConvertAt100 = 0.12f;
        internal const bool DefaultWoodcuttingVirtualChopOnlyIfNoChopDamage = true;

        /// <summary>
        /// Pickaxe stamina defaults. Both are fractions of base cost: up to 25% reduction, with the
        /// final cost never below 20% of base.
        /// </summary>
        internal const float DefaultPickaxeMaxReductionAt100 = 0.25f;
        internal const float DefaultPickaxeMinCostMultiplier = 0.20f;

        /// <summary>
        /// Crouch speed fraction at Sneak 100; 0.20 means +20%.
        /// </summary>
        internal const float DefaultSneakSpeedBonusAt100 = 0.20f;

        /// <summary>
        /// Provides the Config file that every Bind call uses. It is assigned first in the
        /// constructor because all the helpers dereference it.
        /// </summary>
        private readonly BaseUnityPlugin _plugin;
        /// <summary>
        /// The sync channel that every Synced and SyncedRange entry is added to. It must be set
        /// before any helper runs, or AddConfigEntry would hit a null reference.
        /// </summary>
        private readonly ConfigSync _configSync;

        // 1 - General
        internal ConfigEntry<bool> LockConfiguration { get; private set; }

        // 2 - Vitality
        internal ConfigEntry<bool> VitalityEnabled { get; private set; }
        /// <summary>
        /// The Gain and Effect multipliers in every skill group are bound through SyncedMultiplier,
        /// so they are limited to 0–10 and default to 1. The lookup methods at the end return them
        /// by skill id.
        /// </summary>
        internal ConfigEntry<float> VitalityGainMultiplier { get; private set; }
        internal ConfigEntry<float> VitalityEffectMultiplier { get; private set; }
        /// <summary>
        /// Bound with a range of 0–10000. The Effect Multiplier scales this base value, so 10 × 1.5
        /// gives +15 health at level 100.
        /// </summary>
        internal ConfigEntry<float> VitalityHealthBonusAt100 { get; private set; }
        /// <summary>
        /// The range 0–100 applies per health point. At the default 0.01, a food worth 60 health
        /// gives 0.6 raw XP, well under the 2-per-eat cap below.
        /// </summary>
        internal ConfigEntry<float> VitalityFoodXpPerHealth { get; private set; }
        internal ConfigEntry<float> VitalityMaxFoodXpPerEat { get; private set; }
        /// <summary>
        /// A flat raw XP amount per wake; it does not scale with sleep length.
        /// </summary>
        internal ConfigEntry<float> VitalitySleepXpPerWake { get; private set; }
        /// <summary>
        /// Cooldown in seconds, limited to 0–3600. At 0, wake awards are not rate-limited.
        /// </summary>
        internal ConfigEntry<float> VitalitySleepAwardCooldownSeconds { get; private set; }

        // 3 - Arcana
        internal ConfigEntry<bool> ArcanaEnabled { get; private set; }
        internal ConfigEntry<float> ArcanaGainMultiplier { get; private set; }
        internal ConfigEntry<float> ArcanaEffectMultiplier { get; private set; }
        /// <summary>
        /// The Arcana Effect Multiplier scales this value. At 10 × 2, maximum Eitr at level 100
        /// rises by 20.
        /// </summary>
        internal ConfigEntry<float> ArcanaEitrBonusAt100 { get; private set; }
        internal ConfigEntry<float> ArcanaFoodXpPerEitr { get; private set; }
        internal ConfigEntry<float> ArcanaMaxFoodXpPerEat { get; private set; }
        /// <summary>
        /// Per Eitr point actually consumed. Spending 50 Eitr at 0.02 gives 1.0 raw XP, under the
        /// per-event cap of 2.
        /// </summary>
        internal ConfigEntry<float> ArcanaXpPerEitrSpent { get; private set; }
        internal ConfigEntry<float> ArcanaMaxXpPerSpendEvent { get; private set; }

        // 4 - Endurance
        internal ConfigEntry<bool> EnduranceEnabled { get; private set; }
        internal ConfigEntry<float> EnduranceGainMultiplier { get; private set; }
        internal ConfigEntry<float> EnduranceEffectMultiplier { get; private set; }
        /// <summary>
        /// The Endurance Effect Multiplier scales this value, bound with a range of 0–10000.
        /// </summary>
        internal ConfigEntry<float> EnduranceStaminaBonusAt100 { get; private set; }
        internal ConfigEntry<float> EnduranceMinStaminaUseToTrigger { get; private set; }
        /// <summary>
        /// The award is this fraction of stamina spent in the cycle, limited by the per-exhaustion
        /// cap. Spending 100 stamina at 0.02 gives 2 raw XP. Spending 400 would give 8, which is
        /// capped to 5.
        /// </summary>
        internal ConfigEntry<float> EnduranceXpFractionOfLastUse { get; private set; }
        internal ConfigEntry<float> EnduranceMaxXpPerExhaust { get; private set; }
        /// <summary>
        /// Limited to 0–1 because it is a fraction of maximum stamina. With 100 maximum stamina, 25
        /// must be regained before the next award.
        /// </summary>
        internal ConfigEntry<float> EnduranceRecoverThresholdFraction { get; private set; }
        internal ConfigEntry<float> EnduranceExhaustedStaminaThreshold { get; private set; }

        // 5 - Exploration
        internal ConfigEntry<bool> ExplorationEnabled { get; private set; }
        internal ConfigEntry<float> ExplorationGainMultiplier { get; private set; }
        internal ConfigEntry<float> ExplorationEffectMultiplier { get; private set; }
        /// <summary>
        /// A minimum radius; a larger radius from elsewhere is kept rather than reduced to this
        /// value.
        /// </summary>
        internal ConfigEntry<float> ExplorationBaseRadius { get; private set; }
        /// <summary>
        /// Limited to 0–32 rings. The Exploration Effect Multiplier scales the ring count rather
        /// than a radius.
        /// </summary>
        internal ConfigEntry<float> ExplorationBonusPixelRingsAt100 { get; private set; }
        internal ConfigEntry<float> ExplorationXpPerNewPixel { get; private set; }
        /// <summary>
        /// Caps the pixel XP of one explore pass. 30 new pixels at 0.06 would give 1.8 raw XP,
        /// which is capped to 1.0.
        /// </summary>
        internal ConfigEntry<float> ExplorationMaxPixelXpPerPass { get; private set; }
        internal ConfigEntry<float> ExplorationBiomeDiscoveryXp { get; private set; }
        internal ConfigEntry<float> ExplorationLocationDiscoveryXp { get; private set; }

        // 6 - Fortitude
        internal ConfigEntry<bool> FortitudeEnabled { get; private set; }
        internal ConfigEntry<float> FortitudeGainMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeEffectMultiplier { get; private set; }
        /// <summary>
        /// The Fortitude Effect Multiplier scales this base armor bonus.
        /// </summary>
        internal ConfigEntry<float> FortitudeArmorBonusAt100 { get; private set; }
        internal ConfigEntry<float> FortitudeXpPerHpLost { get; private set; }
        internal ConfigEntry<float> FortitudeMaxXpPerHit { get; private set; }
        /// <summary>
        /// Applies only to the elemental share of a mixed hit, so a hit that is half fire at 0.5
        /// keeps 75% of its XP.
        /// </summary>
        internal ConfigEntry<float> FortitudeElementalXpMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeEnvironmentalXpMultiplier { get; private set; }
        internal ConfigEntry<float> FortitudeSelfAndFallXpMultiplier { get; private set; }

        // 7 - Hauling
        internal ConfigEntry<bool> HaulingEnabled { get; private set; }
        internal ConfigEntry<float> HaulingGainMultiplier { get; private set; }
        internal ConfigEntry<float> HaulingEffectMultiplier { get; private set; }
        /// <summary>
        /// The Hauling Effect Multiplier scales this carry-weight bonus.
        /// </summary>
        internal ConfigEntry<float> HaulingCarryWeightBonusAt100 { get; private set; }
        /// <summary>
        /// Its minimum is 0.01, so the threshold never reaches zero, since it is the divisor of the
        /// load multiplier. At 0.75, a load ratio of 1.2 gives 1.2 / 0.75 = 1.6. A ratio of 1.8
        /// gives 2.4, which is clamped to the default maximum of 2.
        /// </summary>
        internal ConfigEntry<float> HaulingWeightRatioThreshold { get; private set; }
        internal ConfigEntry<float> HaulingXpPerMeter { get; private set; }
        /// <summary>
        /// Its minimum is 0.1 meters, which keeps batching meaningful. At 5 m and 0.04 XP per
        /// meter, each batch carries 0.2 raw XP before load scaling.
        /// </summary>
        internal ConfigEntry<float> HaulingAwardDistance { get; private set; }
        internal ConfigEntry<float> HaulingMaxLoadXpMultiplier { get; private set; }
        /// <summary>
        /// Any horizontal step per update longer than this is discarded as a relocation and adds no
        /// hauling distance.
        /// </summary>
        internal ConfigEntry<float> HaulingTeleportDistanceCutoff { get; private set; }
        internal ConfigEntry<float> HaulingFallbackMaxCarryWeight { get; private set; }

        // 8 - Vanilla Skill Bonuses
        internal ConfigEntry<bool> MiningBonusEnabled { get; private set; }
        /// <summary>
        /// Each vanilla-skill bonus pairs an enabled flag with a multiplier that scales its own
        /// At100 value.
        /// </summary>
        internal ConfigEntry<float> MiningBonusMultiplier { get; private set; }
        internal ConfigEntry<float> MiningPickaxeBonusAt100 { get; private set; }

        internal ConfigEntry<bool> WoodcuttingBonusEnabled { get; private set; }
        internal ConfigEntry<float> WoodcuttingBonusMultiplier { get; private set; }
        internal ConfigEntry<float> WoodcuttingChopBonusAt100 { get; private set; }
        /// <summary>
        /// Hits whose chop damage is below this minimum are left unscaled by the direct chop bonus.
        /// </summary>
        internal ConfigEntry<float> WoodcuttingMinChopToConsider { get; private set; }

        internal ConfigEntry<bool> WoodcuttingVirtualChopEnabled { get; private set; }
        /// <summary>
        /// Scales the virtual-chop conversion fraction: 0.12 × 1.5 converts 18% of qualifying
        /// physical damage at level 100.
        /// </summary>
        internal ConfigEntry<float> WoodcuttingVirtualChopMultiplier { get; private set; }
        internal ConfigEntry<float> WoodcuttingVirtualChopMaxConvertAt100 { get; private set; }
        /// <summary>
        /// When true, virtual chop is added only to hits that carry no chop damage of their own.
        /// </summary>
        internal ConfigEntry<bool> WoodcuttingVirtualChopOnlyIfNoChopDamage { get; private set; }

        internal ConfigEntry<bool> PickaxeStaminaReductionEnabled { get; private set; }
        internal ConfigEntry<float> PickaxeStaminaReductionMultiplier { get; private set; }
        /// <summary>
        /// Limited to 0–1 because it is a share of the stamina cost.
        /// </summary>
        internal ConfigEntry<float> PickaxeMaxReductionAt100 { get; private set; }
        /// <summary>
        /// The floor on the final cost multiplier, also limited to 0–1.
        /// </summary>
        internal ConfigEntry<float> PickaxeMinCostMultiplier { get; private set; }

        internal ConfigEntry<bool> SneakSpeedBonusEnabled { get; private set; }
        /// <summary>
        /// Sneak has an enabled flag and an At100 amount but no separate multiplier entry.
        /// </summary>
        internal ConfigEntry<float> SneakSpeedBonusAt100 { get; private set; }

        /// <summary>
        /// Stores the two dependencies, then binds every entry in group order. Bind loads the value
        /// saved in the file under the same section and key if there is one, otherwise it writes
        /// the default. Renaming any section or key string therefore drops the user's saved value.
        /// </summary>
        internal ExtraSkillsConfig(BaseUnityPlugin plugin, ConfigSync configSync)
        {
            _plugin = plugin;
            _configSync = configSync;

            // Bound directly rather than through Synced, so this class does not add it to the sync
            // channel. Its value stays local to the file here.
            LockConfiguration = _plugin.Config.Bind(
                "1 - General",
                "Lock Configuration",
                true,
                new ConfigDescription("If enabled, synchronized settings are controlled by the server while connected. Client-side edits are overridden by the server; change gameplay values on the server/host config.")
            );

            // Enabled toggles go through Synced<bool>, which attaches no value range.
            VitalityEnabled = Synced("2 - Vitality", "Enabled", true, "Enable Vitality gameplay effects and XP gain. The skill remains registered so existing save data is preserved.");
            VitalityGainMultiplier = SyncedMultiplier("2 - Vitality", "XP Gain Multiplier", 1f, "Global multiplier applied after Vitality's event-specific XP calculation. 1 = original rate, 0 = no XP gain.");
            VitalityEffectMultiplier = SyncedMultiplier("2 - Vitality", "Effect Multiplier", 1f, "Multiplier applied to Vitality's configured health bonus. 1 = configured base bonus.");
            // SyncedRange attaches the given bounds, so a file value outside 0–10000 is clamped
            // when loaded.
            VitalityHealthBonusAt100 = SyncedRange("2 - Vitality", "Health Bonus At Skill 100", DefaultVitalityHealthBonusAt100, 0f, 10000f, "Base maximum-health bonus at Vitality 100 before Effect Multiplier. Original value: 10.");
            VitalityFoodXpPerHealth = SyncedRange("2 - Vitality", "Food XP Per Health", DefaultVitalityFoodXpPerHealth, 0f, 100f, "Vitality XP factor per point of health on successfully eaten food, before XP Gain Multiplier. Original value: 0.01.");
            VitalityMaxFoodXpPerEat = SyncedRange("2 - Vitality", "Max Food XP Per Eat", DefaultVitalityMaxFoodXpPerEat, 0f, 10000f, "Maximum raw Vitality XP awarded by one food consumption before XP Gain Multiplier. Original value: 2.");
            VitalitySleepXpPerWake = SyncedRange("2 - Vitality", "Sleep XP Per Wake", DefaultVitalitySleepXpPerWake, 0f, 10000f, "Raw Vitality XP awarded after waking, before XP Gain Multiplier. Original value: 0.25.");
            VitalitySleepAwardCooldownSeconds = SyncedRange("2 - Vitality", "Sleep Award Cooldown Seconds", DefaultVitalitySleepAwardCooldownSeconds, 0f, 3600f, "Minimum time between wake XP awards. Original value: 2 seconds.");

            ArcanaEnabled = Synced("3 - Arcana", "Enabled", true, "Enable Arcana gameplay effects and XP gain. The skill remains registered so existing save data is preserved.");
            ArcanaGainMultiplier = SyncedMultiplier("3 - Arcana", "XP Gain Multiplier", 1f, "Global multiplier applied after Arcana's event-specific XP calculation. 1 = configured rate, 0 = no XP gain.");
            ArcanaEffectMultiplier = SyncedMultiplier("3 - Arcana", "Effect Multiplier", 1f, "Multiplier applied to Arcana's configured Eitr bonus. 1 = configured base bonus.");
            ArcanaEitrBonusAt100 = SyncedRange("3 - Arcana", "Eitr Bonus At Skill 100", DefaultArcanaEitrBonusAt100, 0f, 10000f, "Maximum-Eitr bonus at Arcana 100 before Effect Multiplier. The bonus scales continuously with skill level.");
            ArcanaFoodXpPerEitr = SyncedRange("3 - Arcana", "Food XP Per Eitr", DefaultArcanaFoodXpPerEitr, 0f, 100f, "Raw Arcana XP per point of Eitr on successfully eaten food, before XP Gain Multiplier.");
            ArcanaMaxFoodXpPerEat = SyncedRange("3 - Arcana", "Max Food XP Per Eat", DefaultArcanaMaxFoodXpPerEat, 0f, 10000f, "Maximum raw Arcana XP from one Eitr food before XP Gain Multiplier.");
            ArcanaXpPerEitrSpent = SyncedRange("3 - Arcana", "XP Per Eitr Spent", DefaultArcanaXpPerEitrSpent, 0f, 100f, "Raw Arcana XP per point of Eitr actually consumed by Player.RPC_UseEitr, before XP Gain Multiplier. Spending no Eitr gives no XP.");
            ArcanaMaxXpPerSpendEvent = SyncedRange("3 - Arcana", "Max XP Per Eitr Spend Event", DefaultArcanaMaxXpPerSpendEvent, 0f, 10000f, "Safety cap on raw Arcana XP from one actual Eitr-consumption event before XP Gain Multiplier.");

            EnduranceEnabled = Synced("4 - Endurance", "Enabled", true, "Enable Endurance gameplay effects and XP gain. The skill remains registered so existing save data is preserved.");
            EnduranceGainMultiplier = SyncedMultiplier("4 - Endurance", "XP Gain Multiplier", 1f, "Global multiplier applied after Endurance's exhaustion XP calculation. 1 = original rate, 0 = no XP gain.");
            EnduranceEffectMultiplier = SyncedMultiplier("4 - Endurance", "Effect Multiplier", 1f, "Multiplier applied to Endurance's configured stamina bonus. 1 = configured base bonus.");
            EnduranceStaminaBonusAt100 = SyncedRange("4 - Endurance", "Stamina Bonus At Skill 100", DefaultEnduranceStaminaBonusAt100, 0f, 10000f, "Base maximum-stamina bonus at Endurance 100 before Effect Multiplier. Original value: 20.");
            EnduranceMinStaminaUseToTrigger = SyncedRange("4 - Endurance", "Minimum Stamina Use To Trigger", DefaultEnduranceMinStaminaUseToTrigger, 0f, 10000f, "Minimum total actual stamina spent during the current exertion cycle before an exhaustion event can award Endurance XP. Original value: 5.");
            // The key string must stay as written. Bind matches by section and key, so a new name
            // would ignore existing files and fall back to the default.
            EnduranceXpFractionOfLastUse = SyncedRange("4 - Endurance", "XP Fraction Of Last Use", DefaultEnduranceXpFractionOfLastUse, 0f, 10f, "Legacy key name retained for config compatibility. Fraction of total actual stamina spent since the last recovery unlock converted to raw Endurance XP. Original value: 0.02.");
            EnduranceMaxXpPerExhaust = SyncedRange("4 - Endurance", "Max XP Per Exhaustion", DefaultEnduranceMaxXpPerExhaust, 0f, 10000f, "Maximum raw Endurance XP per exhaustion event before XP Gain Multiplier. Original value: 5.");
            // Bounds of 0–1 keep the threshold a valid fraction of maximum stamina.
            EnduranceRecoverThresholdFraction = SyncedRange("4 - Endurance", "Recovery Threshold Fraction", DefaultEnduranceRecoverThresholdFraction, 0f, 1f, "Fraction of maximum stamina that must be recovered before another exhaustion award can occur. Original value: 0.25.");
            EnduranceExhaustedStaminaThreshold = SyncedRange("4 - Endurance", "Exhausted Stamina Threshold", DefaultEnduranceExhaustedStaminaThreshold, 0f, 100f, "Stamina at or below this value counts as exhaustion when crossing down from a positive value. Original value: 1.");

            ExplorationEnabled = Synced("5 - Exploration", "Enabled", true, "Enable Exploration gameplay effects and XP gain. Disabled leaves ordinary minimap exploration untouched by this mod.");
            ExplorationGainMultiplier = SyncedMultiplier("5 - Exploration", "XP Gain Multiplier", 1f, "Global multiplier applied after pixel/biome/location Exploration XP is calculated. 1 = configured rate, 0 = no XP gain.");
            ExplorationEffectMultiplier = SyncedMultiplier("5 - Exploration", "Effect Multiplier", 1f, "Multiplier applied to the number of bonus minimap pixel rings granted by Exploration.");
            ExplorationBaseRadius = SyncedRange("5 - Exploration", "Base Explore Radius", DefaultExplorationBaseRadius, 0f, 10000f, "Minimum world-space radius used as the baseline for the local player's ordinary exploration pass. A larger radius supplied by vanilla/another mod is preserved.");
            // A maximum of 32 limits how many bonus rings the exploration pass can add.
            ExplorationBonusPixelRingsAt100 = SyncedRange("5 - Exploration", "Bonus Map Pixel Rings At Skill 100", DefaultExplorationBonusPixelRingsAt100, 0f, 32f, "Extra minimap-pixel rings added at Exploration 100. Rings scale in visible milestones because the vanilla minimap explores whole pixels. Default 5 gives meaningful steps instead of two hidden radius thresholds.");
            ExplorationXpPerNewPixel = SyncedRange("5 - Exploration", "XP Per New Map Pixel", DefaultExplorationXpPerNewPixel, 0f, 100f, "Raw Exploration XP per newly revealed minimap pixel during the local player's ordinary exploration pass.");
            ExplorationMaxPixelXpPerPass = SyncedRange("5 - Exploration", "Max Pixel XP Per Explore Pass", DefaultExplorationMaxPixelXpPerPass, 0f, 10000f, "Cap on raw pixel-based Exploration XP from one Minimap.Explore pass. Prevents radius milestones/teleports from causing runaway XP.");
            ExplorationBiomeDiscoveryXp = SyncedRange("5 - Exploration", "New Biome XP", DefaultExplorationBiomeDiscoveryXp, 0f, 10000f, "Raw Exploration XP awarded when Player.AddKnownBiome actually increases the local player's known-biome collection.");
            ExplorationLocationDiscoveryXp = SyncedRange("5 - Exploration", "New Location Name XP", DefaultExplorationLocationDiscoveryXp, 0f, 10000f, "Raw Exploration XP awarded once per stable AddKnownLocationName key. PellaRen stores its own persistent de-duplication set in player custom data.");

            FortitudeEnabled = Synced("6 - Fortitude", "Enabled", true, "Enable Fortitude gameplay effects and XP gain. The skill remains registered so existing save data is preserved.");
            FortitudeGainMultiplier = SyncedMultiplier("6 - Fortitude", "XP Gain Multiplier", 1f, "Global multiplier applied after Fortitude's damage XP calculation. 1 = original rate, 0 = no XP gain.");
            FortitudeEffectMultiplier = SyncedMultiplier("6 - Fortitude", "Effect Multiplier", 1f, "Multiplier applied to Fortitude's configured armor bonus. 1 = configured base bonus.");
            FortitudeArmorBonusAt100 = SyncedRange("6 - Fortitude", "Armor Bonus At Skill 100", DefaultFortitudeArmorBonusAt100, 0f, 10000f, "Base armor bonus at Fortitude 100 before Effect Multiplier. Original value: 10.");
            FortitudeXpPerHpLost = SyncedRange("6 - Fortitude", "XP Per HP Lost", DefaultFortitudeXpPerHpLost, 0f, 100f, "Raw Fortitude XP per point of actual post-mitigation HP lost, before other multipliers. Original value: 0.016.");
            FortitudeMaxXpPerHit = SyncedRange("6 - Fortitude", "Max XP Per Hit", DefaultFortitudeMaxXpPerHit, 0f, 10000f, "Maximum raw Fortitude XP from one damage event before global XP Gain Multiplier. Original value: 1.");
            FortitudeElementalXpMultiplier = SyncedRange("6 - Fortitude", "Elemental Damage XP Multiplier", DefaultFortitudeElementalXpMultiplier, 0f, 10f, "Multiplier applied only to the fire/frost/lightning share of a mixed hit. Physical/non-elemental damage in the same hit retains its normal share.");
            FortitudeEnvironmentalXpMultiplier = SyncedRange("6 - Fortitude", "Environmental Damage XP Multiplier", DefaultFortitudeEnvironmentalXpMultiplier, 0f, 10f, "Multiplier for qualifying damage with no attacker and environmental/DoT hit types. Default 0.25 reduces passive farming.");
            FortitudeSelfAndFallXpMultiplier = SyncedRange("6 - Fortitude", "Self And Fall Damage XP Multiplier", DefaultFortitudeSelfAndFallXpMultiplier, 0f, 10f, "Multiplier for self, fall, drowning and edge-of-world damage. Default 0 disables the easiest intentional farming paths.");

            HaulingEnabled = Synced("7 - Hauling", "Enabled", true, "Enable Hauling gameplay effects and XP gain. The skill remains registered so existing save data is preserved.");
            HaulingGainMultiplier = SyncedMultiplier("7 - Hauling", "XP Gain Multiplier", 1f, "Global multiplier applied after Hauling's distance-and-load XP calculation. 1 = configured rate, 0 = no XP gain.");
            HaulingEffectMultiplier = SyncedMultiplier("7 - Hauling", "Effect Multiplier", 1f, "Multiplier applied to Hauling's configured carry-weight bonus. 1 = configured base bonus.");
            HaulingCarryWeightBonusAt100 = SyncedRange("7 - Hauling", "Carry Weight Bonus At Skill 100", DefaultHaulingCarryWeightBonusAt100, 0f, 10000f, "Base carry-weight bonus at Hauling 100 before Effect Multiplier. Original behavior equals 50 at skill 100.");
            // The lower bound, 0.01, rather than 0, prevents division by zero in the load ratio
            // described for the next entry.
            HaulingWeightRatioThreshold = SyncedRange("7 - Hauling", "Weight Ratio Threshold", DefaultHaulingWeightRatioThreshold, 0.01f, 10f, "Current inventory weight / effective carry weight required before traveled distance trains Hauling. The Hauling skill's own carry bonus is excluded from this threshold so leveling does not make training harder.");
            HaulingXpPerMeter = SyncedRange("7 - Hauling", "XP Per Meter", DefaultHaulingXpPerMeter, 0f, 100f, "Raw Hauling XP per qualifying horizontal meter traveled, before load scaling and XP Gain Multiplier.");
            // The 0.1 lower bound stops a zero award distance.
            HaulingAwardDistance = SyncedRange("7 - Hauling", "Award Distance", DefaultHaulingAwardDistance, 0.1f, 1000f, "Qualifying distance accumulated before one batched Hauling RaiseSkill call. Batching avoids per-frame skill writes.");
            HaulingMaxLoadXpMultiplier = SyncedRange("7 - Hauling", "Max Load XP Multiplier", DefaultHaulingMaxLoadXpMultiplier, 1f, 10f, "Maximum multiplier from carrying above the training threshold. Load multiplier is current weight ratio / threshold, clamped from 1 to this value.");
            HaulingTeleportDistanceCutoff = SyncedRange("7 - Hauling", "Teleport Distance Cutoff Per Update", DefaultHaulingTeleportDistanceCutoff, 0.1f, 1000f, "Horizontal movement above this many meters in one Player.UpdateStats call is treated as teleport/network relocation and gives no Hauling distance.");
            // Its minimum of 1 ensures the fallback is always a positive divisor-sized carry
            // weight.
            HaulingFallbackMaxCarryWeight = SyncedRange("7 - Hauling", "Fallback Max Carry Weight", DefaultHaulingFallbackMaxCarryWeight, 1f, 100000f, "Synchronized fallback used if Player.GetMaxCarryWeight cannot be obtained or returns an invalid value.");

            MiningBonusEnabled = Synced("8 - Vanilla Skill Bonuses", "Mining Damage Bonus Enabled", true, "Enable the extra pickaxe damage scaling based on the vanilla Pickaxes skill.");
            MiningBonusMultiplier = SyncedMultiplier("8 - Vanilla Skill Bonuses", "Mining Damage Bonus Multiplier", 1f, "Multiplier applied to the configured Mining damage bonus. 1 = configured base bonus.");
            MiningPickaxeBonusAt100 = SyncedRange("8 - Vanilla Skill Bonuses", "Mining Pickaxe Bonus At Skill 100", DefaultMiningPickaxeBonusAt100, 0f, 10f, "Additional pickaxe damage fraction at Pickaxes 100 before the bonus multiplier. Original value: 0.25 (+25%).");

            WoodcuttingBonusEnabled = Synced("8 - Vanilla Skill Bonuses", "Woodcutting Chop Bonus Enabled", true, "Enable the extra chop damage scaling based on the vanilla WoodCutting skill.");
            WoodcuttingBonusMultiplier = SyncedMultiplier("8 - Vanilla Skill Bonuses", "Woodcutting Chop Bonus Multiplier", 1f, "Multiplier applied to the configured Woodcutting chop bonus. 1 = configured base bonus.");
            WoodcuttingChopBonusAt100 = SyncedRange("8 - Vanilla Skill Bonuses", "Woodcutting Chop Bonus At Skill 100", DefaultWoodcuttingChopBonusAt100, 0f, 10f, "Additional chop damage fraction at WoodCutting 100 before the bonus multiplier. Original value: 0.25 (+25%).");
            WoodcuttingMinChopToConsider = SyncedRange("8 - Vanilla Skill Bonuses", "Woodcutting Minimum Chop To Scale", DefaultWoodcuttingMinChopToConsider, 0f, 1000f, "Minimum existing chop damage required before the direct Woodcutting chop bonus is applied. Original value: 0.001.");

            WoodcuttingVirtualChopEnabled = Synced("8 - Vanilla Skill Bonuses", "Woodcutting Virtual Chop Enabled", true, "Enable conversion of physical damage into tree-only chop damage based on the vanilla WoodCutting skill.");
            WoodcuttingVirtualChopMultiplier = SyncedMultiplier("8 - Vanilla Skill Bonuses", "Woodcutting Virtual Chop Multiplier", 1f, "Multiplier applied to the configured virtual-chop conversion. 1 = configured base conversion.");
            WoodcuttingVirtualChopMaxConvertAt100 = SyncedRange("8 - Vanilla Skill Bonuses", "Woodcutting Virtual Chop At Skill 100", DefaultWoodcuttingVirtualChopMaxConvertAt100, 0f, 10f, "Fraction of qualifying physical damage converted to extra chop damage at WoodCutting 100 before multiplier. Original value: 0.12 (12%).");
            // Uses the bool overload of Synced with its default constant; no range is attached to
            // booleans.
            WoodcuttingVirtualChopOnlyIfNoChopDamage = Synced("8 - Vanilla Skill Bonuses", "Woodcutting Virtual Chop Only If No Chop Damage", DefaultWoodcuttingVirtualChopOnlyIfNoChopDamage, "If true, virtual chop is added only when the hit has no existing chop damage. Original value: true.");

            PickaxeStaminaReductionEnabled = Synced("8 - Vanilla Skill Bonuses", "Pickaxe Stamina Reduction Enabled", true, "Enable pickaxe attack stamina reduction based on the vanilla Pickaxes skill.");
            PickaxeStaminaReductionMultiplier = SyncedMultiplier("8 - Vanilla Skill Bonuses", "Pickaxe Stamina Reduction Multiplier", 1f, "Multiplier applied to the configured pickaxe stamina reduction. 1 = configured base reduction.");
            PickaxeMaxReductionAt100 = SyncedRange("8 - Vanilla Skill Bonuses", "Pickaxe Max Reduction At Skill 100", DefaultPickaxeMaxReductionAt100, 0f, 1f, "Base stamina-cost reduction fraction at Pickaxes 100 before multiplier. Original value: 0.25 (25%).");
            // Example: reduction 0.25 × multiplier 4 would remove the whole cost, but this floor
            // keeps it at 20% of base.
            PickaxeMinCostMultiplier = SyncedRange("8 - Vanilla Skill Bonuses", "Pickaxe Minimum Cost Multiplier", DefaultPickaxeMinCostMultiplier, 0f, 1f, "Lowest allowed final pickaxe stamina-cost multiplier. Original value: 0.20, meaning cost can never fall below 20% of base.");

            SneakSpeedBonusEnabled = Synced("8 - Vanilla Skill Bonuses", "Sneak Speed Bonus Enabled", true, "Enable crouching movement speed scaling based on the vanilla Sneak skill.");
            // Bounded to 0–2, so crouch speed can at most triple relative to base.
            SneakSpeedBonusAt100 = SyncedRange("8 - Vanilla Skill Bonuses", "Sneak Speed Bonus At Skill 100", DefaultSneakSpeedBonusAt100, 0f, 2f, "Additional crouching movement speed fraction at Sneak 100. 0.20 means +20% speed.");
        }

        /// <summary>
        /// Binds the entry and adds it to the ServerSync channel. Setting SynchronizedConfig makes
        /// the server's value apply while connected. It returns the plain BepInEx ConfigEntry, so
        /// callers read Value and see whichever value is in force.
        /// </summary>
        private ConfigEntry<T> Synced<T>(string group, string name, T value, string description)
        {
            ConfigEntry<T> entry = _plugin.Config.Bind(group, name, value, new ConfigDescription(description));
            SyncedConfigEntry<T> synced = _configSync.AddConfigEntry(entry);
            synced.SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Gives every multiplier the same fixed bounds of 0–10, so a file value such as 25 is
        /// clamped to 10.
        /// </summary>
        private ConfigEntry<float> SyncedMultiplier(string group, string name, float value, string description)
        {
            return SyncedRange(group, name, value, 0f, 10f, description);
        }

        /// <summary>
        /// Same as Synced, but it wraps the description with an AcceptableValueRange. BepInEx
        /// clamps values loaded from the file into [min, max].
        /// </summary>
        private ConfigEntry<float> SyncedRange(string group, string name, float value, float min, float max, string description)
        {
            ConfigDescription d = new ConfigDescription(description, new AcceptableValueRange<float>(min, max));
            ConfigEntry<float> entry = _plugin.Config.Bind(group, name, value, d);
            SyncedConfigEntry<float> synced = _configSync.AddConfigEntry(entry);
            synced.SynchronizedConfig = true;
            return entry;
        }

        /// <summary>
        /// Maps the fixed skill ids to their Enabled toggles and reads Value on each call, so a
        /// changed or server-supplied value takes effect immediately.
        /// </summary>
        internal bool IsSkillEnabled(int fixedSkillId)
        {
            switch (fixedSkillId)
            {
                case 15001: return VitalityEnabled.Value;
                case 15002: return ArcanaEnabled.Value;
                case 15003: return EnduranceEnabled.Value;
                case 15004: return ExplorationEnabled.Value;
                case 15005: return FortitudeEnabled.Value;
                case 15006: return HaulingEnabled.Value;
                // Any id not listed counts as enabled, so skills outside this mod are never
                // switched off here.
                default: return true;
            }
        }

        /// <summary>
        /// The id-to-skill mapping must match the one in IsSkillEnabled and
        /// GetSkillEffectMultiplier. A new skill needs a case in all three switches.
        /// </summary>
        internal float GetSkillGainMultiplier(int fixedSkillId)
        {
            switch (fixedSkillId)
            {
                case 15001: return VitalityGainMultiplier.Value;
                case 15002: return ArcanaGainMultiplier.Value;
                case 15003: return EnduranceGainMultiplier.Value;
                case 15004: return ExplorationGainMultiplier.Value;
                case 15005: return FortitudeGainMultiplier.Value;
                case 15006: return HaulingGainMultiplier.Value;
                // Unknown ids get 1, a neutral multiplier, so their XP is left unchanged.
                default: return 1f;
            }
        }

        /// <summary>
        /// Returns the multiplier for the skill's gameplay effect. For 15004 this is Exploration's
        /// ring-count multiplier rather than a stat bonus.
        /// </summary>
        internal float GetSkillEffectMultiplier(int fixedSkillId)
        {
            switch (fixedSkillId)
            {
                case 15001: return VitalityEffectMultiplier.Value;
                case 15002: return ArcanaEffectMultiplier.Value;
                case 15003: return EnduranceEffectMultiplier.Value;
                case 15004: return ExplorationEffectMultiplier.Value;
                case 15005: return FortitudeEffectMultiplier.Value;
                case 15006: return HaulingEffectMultiplier.Value;
                // Unknown ids get 1, so any effect computed with them stays at its base value.
                default: return 1f;
            }
        }
    }
}
