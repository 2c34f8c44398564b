/*
 * Keeps the registry of custom skills keyed by the SkillType cast from each fixed id, and records
 * ids that collide. Patches on Skills make registered ids valid, give them definitions with icons
 * and description tokens, and remove disabled ones from the skill list. Enablement combines the
 * collision set with ExtraSkillsConfig, and NotifySkillEnablementChanged propagates changes by
 * clearing the level, total and capacity caches and resetting the changed skill's runtime state.
 */
using PellaRen.Compatibility;

namespace PellaRen
{
    /// <summary>
    /// Registers the custom skills (ids 15001-15008), answers whether each is enabled, and puts
    /// their definitions into the player's skills so the game stores, lists and levels them.
    /// </summary>
    internal static class BrivovelSkillSystem
    {
        /// <summary>
        /// Filled by RegisterSkill from BaseSkill constructors; the first skill to claim an id
        /// keeps it.
        /// </summary>
        internal static readonly Dictionary<Skills.SkillType, BaseSkill> Registered = new Dictionary<Skills.SkillType, BaseSkill>();
        private static readonly HashSet<Skills.SkillType> CollisionDisabled = new HashSet<Skills.SkillType>();

        internal static void RegisterSkill(BaseSkill skill)
        {
            if (skill == null) throw new ArgumentNullException(nameof(skill));
            Skills.SkillType type = (Skills.SkillType)skill.FixedSkillId;
            // SkillType is set even when registration is refused below, so a losing skill still
            // reports its id.
            skill.SkillType = type;

            BaseSkill holder;
            bool heldByOther = Registered.TryGetValue(type, out holder) && !ReferenceEquals(holder, skill);
            // An id the game's own enum already names, or another custom skill already holds,
            // would mix two skills' levels, so that id is disabled.
            if (heldByOther || Enum.IsDefined(typeof(Skills.SkillType), type))
            {
                CollisionDisabled.Add(type);
                Debug.LogWarning("[PellaRen] Skill id " + skill.FixedSkillId + " of '" + skill.InternalKey + "' is already used by " +
                                 (heldByOther ? "'" + holder.InternalKey + "'" : "the game") + "; the custom skill is disabled.");
                if (heldByOther) return;
            }

            // A clash with the game's enum still registers the skill, so it counts as custom but
            // disabled; only a clash with another custom skill returns before this line.
            Registered[type] = skill;
        }

        internal static bool IsCustomSkill(Skills.SkillType type) => Registered.ContainsKey(type);

        internal static bool IsCollisionDisabled(Skills.SkillType type) => CollisionDisabled.Contains(type);

        internal static bool IsSkillEnabled(Skills.SkillType type)
        {
            // Types that are not custom are always enabled; a custom one is enabled while no
            // settings are loaded, unless its id collided.
            if (!IsCustomSkill(type)) return true;
            if (IsCollisionDisabled(type)) return false;
            ExtraSkillsConfig settings = BesRuntime.Settings;
            return settings == null || settings.IsSkillEnabled((int)type);
        }

        internal static float GetSkillEffectMultiplier(Skills.SkillType type)
        {
            ExtraSkillsConfig settings = BesRuntime.Settings;
            return settings != null ? settings.GetSkillEffectMultiplier((int)type) : 1f;
        }

        internal static bool TryGetCustomSkill(Skills.SkillType type, out BaseSkill skill) => Registered.TryGetValue(type, out skill);

        /// <summary>
        /// Accepts a numeric id, an enum name, a custom skill's internal key, or its English or
        /// localized name, in any case. None and All never resolve.
        /// </summary>
        internal static bool TryResolveSkillIdentifier(string raw, out Skills.SkillType type)
        {
            type = Skills.SkillType.None;
            string text = raw != null ? raw.Trim() : string.Empty;
            if (text.Length == 0) return false;

            int id;
            // Numeric text is decided here: 15002 resolves only if it is registered or named by
            // the enum, and an unknown number returns false without trying names.
            if (int.TryParse(text, out id))
            {
                type = (Skills.SkillType)id;
                return IsUsable(type) && (IsCustomSkill(type) || Enum.IsDefined(typeof(Skills.SkillType), type));
            }

            // Enum names are tried before custom names, so a custom skill whose name equals an
            // enum name resolves to the game's skill.
            foreach (string name in Enum.GetNames(typeof(Skills.SkillType)))
            {
                if (!string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) continue;
                type = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), name);
                return IsUsable(type);
            }

            // A custom match is returned even when that skill is disabled, and the first match in
            // dictionary order wins.
            foreach (KeyValuePair<Skills.SkillType, BaseSkill> entry in Registered)
            {
                BaseSkill skill = entry.Value;
                if (string.Equals(skill.InternalKey, text, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(skill.SkillNameEnglish, text, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(skill.LocalizedName, text, StringComparison.OrdinalIgnoreCase))
                {
                    type = entry.Key;
                    return true;
                }
            }

            type = Skills.SkillType.None;
            return false;
        }

        private static bool IsUsable(Skills.SkillType type) => type != Skills.SkillType.None && type != Skills.SkillType.All;

        internal static void NotifySkillEnablementChanged(Skills.SkillType type)
        {
            // Cached levels, totals and capacity bonuses may reflect the old enablement, so all of
            // them are invalidated whichever skill changed.
            SkillRuntime.InvalidateAllLevelCache();
            TotalLevelService.Invalidate();
            ResourceCapacityBonus.Invalidate();
            // The case numbers must match the ids each skill passes to BaseSkill, as ArcanaSkill
            // passes 15002; an id with no case resets nothing.
            switch ((int)type)
            {
                case 15001: VitalitySkill.ResetRuntimeState(); break;
                case 15002: ArcanaSkill.ResetRuntimeState(); break;
                case 15003: EnduranceSkill.ResetRuntimeState(); break;
                case 15004: ExplorationSkill.ResetRuntimeState(); break;
                case 15005: FortitudeSkill.ResetRuntimeState(); break;
                case 15006: HaulingSkill.ResetRuntimeState(); break;
                case 15007: SailingSkill.ResetRuntimeState(); break;
                case 15008: TamingSkill.ResetRuntimeState(); break;
            }
            SkillsReworkedCompat.RefreshSkillMapping(Player.m_localPlayer);
        }

        internal static void NotifyAssetsReady()
        {
            // Icons may load after the BaseSkill constructors ran, so each icon is looked up
            // again; SetIcon ignores a null result and keeps the earlier icon.
            foreach (BaseSkill skill in Registered.Values)
                skill.SetIcon(ModResourceLoader.GetSkillIconByName(skill.IconAssetName));

            Player player = Player.m_localPlayer;
            Skills skills = player != null ? player.GetSkills() : null;
            // The local player's Skills may have been set up before assets were ready, so its
            // definitions are refreshed to pick up the new icons.
            if (skills != null) AddDefinitions(skills);
        }

        /// <summary>Adds each custom skill's definition, or refreshes the one already there.</summary>
        private static void AddDefinitions(Skills skills)
        {
            if (skills.m_skills == null) skills.m_skills = new List<Skills.SkillDef>();
            foreach (KeyValuePair<Skills.SkillType, BaseSkill> entry in Registered)
            {
                if (IsCollisionDisabled(entry.Key)) continue;
                // Reusing an existing definition keeps one SkillDef per id, so repeated calls from
                // Awake and NotifyAssetsReady do not create duplicate entries.
                Skills.SkillDef def = skills.m_skills.Find(d => d != null && d.m_skill == entry.Key);
                if (def == null)
                {
                    // New definitions get an increase step of 1; a definition already present
                    // keeps its own step.
                    def = new Skills.SkillDef { m_skill = entry.Key, m_increseStep = 1f };
                    skills.m_skills.Add(def);
                }
                def.m_description = entry.Value.DescToken;
                def.m_icon = entry.Value.Icon;
            }
        }

        [HarmonyPatch(typeof(Skills), "Awake")]
        private static class Skills_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Skills __instance)
            {
                AddDefinitions(__instance);
                // As a postfix this runs after Skills.Awake, so the game's own definitions are
                // already in place when the custom ones are added.
                DualMasteryCompat.EnsureSkillVisible(__instance);
            }
        }

        [HarmonyPatch(typeof(Skills), "IsSkillValid")]
        private static class Skills_IsSkillValid_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(Skills.SkillType type, ref bool __result)
            {
                // Only a false result is changed. Skills disabled in settings stay valid, so their
                // stored levels are kept, while collision-disabled ids keep the game's own answer.
                if (!__result && IsCustomSkill(type) && !IsCollisionDisabled(type)) __result = true;
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.GetSkillList))]
        private static class Skills_GetSkillList_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(ref List<Skills.Skill> __result)
            {
                // Only hidden from the list: the stored level stays in the skill data.
                if (__result != null)
                    __result.RemoveAll(s => s != null && s.m_info != null && IsCustomSkill(s.m_info.m_skill) && !IsSkillEnabled(s.m_info.m_skill));
            }
        }
    }
}
