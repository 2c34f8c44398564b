using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PellaRen
{
    internal static class SkillXpRouter
    {
        /// <summary>
        /// ThreadStatic gives each thread its own copy of the flag, so a raise running on another
        /// thread never sees it set.
        /// </summary>
        [ThreadStatic]
        private static bool s_internalRaise;

        internal static void Raise(Player player, Skills.SkillType type, float amount, string source = null)
        {
            // Only the local player is raised. Zero or negative amounts and SkillType.None are
            // ignored before any multiplier is applied.
            if (!SkillRuntime.IsLocal(player) || amount <= 0f || type == Skills.SkillType.None)
                return;

            if (BrivovelSkillSystem.IsCustomSkill(type) &&
                !BrivovelSkillSystem.IsSkillEnabled(type))
                return;

            ExtraSkillsConfig settings = BesRuntime.Settings;
            // A missing config counts as a multiplier of 1 and negative values clamp to 0. For
            // example, an amount of 10 with a global value of 1.5 and a per-skill value of 2
            // raises the skill by 30.
            float global = settings != null
                ? Mathf.Max(0f, settings.GlobalXpMultiplier.Value)
                : 1f;
            float perSkill = settings != null
                ? Mathf.Max(0f, settings.GetXpMultiplier(type))
                : 1f;
            amount *= global * perSkill;

            // The product can become 0, NaN or infinity from extreme config values; such results
            // are dropped rather than passed to RaiseSkill.
            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount))
                return;

            Skills skills = player.GetSkills();
            if (skills == null) return;

            // The flag is set only around the call to RaiseSkill so the Harmony prefix can tell
            // this call apart from the game's own calls. The finally block clears it even if
            // RaiseSkill throws, so later native raises still get scaled.
            s_internalRaise = true;
            try
            {
                skills.RaiseSkill(type, amount);
            }
            finally
            {
                s_internalRaise = false;
            }

            if (settings != null &&
                settings.LogSkillXpEvents.Value &&
                BesRuntime.Log != null)
            {
                // Only changes the log prefix for skills that SkillsReworked manages; the raise
                // itself has already happened.
                bool weapon = Compatibility.SkillsReworkedCompat.IsManaged(type);
                BesRuntime.Log.LogInfo(
                    (weapon ? "[BES XP->SR RaiseSkill] " : "[BES XP] ") +
                    type + " +" + amount.ToString("0.###") +
                    " source=" + (source ?? "unknown"));
            }
        }

        [HarmonyPatch(typeof(Skills), nameof(Skills.RaiseSkill))]
        private static class Skills_RaiseSkill_GlobalMultiplier_Patch
        {
            [HarmonyPrefix]
            private static bool Prefix(Skills.SkillType skillType, ref float factor)
            {
                // Zero or negative factors pass through untouched, so nothing is scaled or blocked
                // for them.
                if (factor <= 0f) return true;

                // Custom skills never get the multipliers here. A disabled custom skill has its
                // raise cancelled (returning false skips the original method), unless collision is
                // disabled for that type, in which case the raise runs.
                if (BrivovelSkillSystem.IsCustomSkill(skillType))
                {
                    if (BrivovelSkillSystem.IsCollisionDisabled(skillType)) return true;
                    return BrivovelSkillSystem.IsSkillEnabled(skillType);
                }

                // Calls made from Raise have already been scaled by the global and per-skill
                // multipliers, so they pass through unchanged here; scaling them again would
                // square the multipliers.
                if (s_internalRaise) return true;

                ExtraSkillsConfig settings = BesRuntime.Settings;
                if (settings == null) return true;

                // SkillsReworked owns progression for its managed skills;
                // leave their factor untouched.
                if (Compatibility.SkillsReworkedCompat.OwnsProgression(skillType))
                    return true;

                // Either multiplier may be zero, which reduces the native gain to nothing while
                // still running the original method. Negative config values are clamped to zero so
                // they never reverse the gain. For example, a global value of 2 and a per-skill
                // value of 0.5 leave the factor unchanged.
                factor *=
                    Mathf.Max(0f, settings.GlobalXpMultiplier.Value) *
                    Mathf.Max(0f, settings.GetXpMultiplier(skillType));
                return true;
            }

            [HarmonyPostfix]
            private static void Postfix(Skills.SkillType skillType)
            {
                SkillRuntime.InvalidateLevelCache(skillType);
                TotalLevelService.Invalidate();
                ResourceCapacityBonus.Invalidate();
            }
        }
    }
    /// <summary>
    /// Computes the overall character level. The result is cached for half a second of unscaled
    /// time per player, and any skill raise clears the cache.
    /// </summary>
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
            // The cache is used only for the same non-null player. Switching players, or calling
            // Invalidate, forces a rebuild.
            if (player != null &&
                s_cachedPlayer == player &&
                Time.unscaledTime < s_cacheExpiresAt)
                return s_cachedSnapshot;

            TotalLevelSnapshot native = GetNative(player);
            // A null player gets the default snapshot and is never cached.
            if (player == null)
                return native;

            TotalLevelProviderMode selected = BesRuntime.Settings != null
                ? (TotalLevelProviderMode)BesRuntime.Settings.TotalLevelProvider.Value
                : TotalLevelProviderMode.Auto;

            // Auto picks SkillsReworked only while it is active. An explicit SkillsReworked choice
            // still falls back to the native average when progress can't be read.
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
                // The whole level comes from SkillsReworked's total, and the native average is
                // kept as the secondary value. For example, a total of 12 with progress 0.4 gives
                // a continuous level of 12.4 and a whole level of 12.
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

            // Seen is shared static state and is cleared on every call, so duplicate skill
            // definitions count only once. Because it is shared, this method is not reentrant.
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
                // A skill that throws on lookup is skipped rather than failing the whole total.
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
                    // Native levels are clamped to the range -100 to 100, so negative skill levels
                    // can pull the average below zero.
                    effective = Mathf.Clamp(skill.m_level, -100f, 100f);
                    try { progress = Mathf.Clamp01(skill.GetLevelPercentage()); }
                    catch { progress = 0f; }
                }

                float contribution = effective + progress;
                // A maxed skill counts as exactly 100 so its leftover percentage can't push it
                // past the cap.
                if (effective >= 100f)
                    contribution = 100f;

                sum += contribution;
                count++;
            }

            // With no eligible skills the level is 0. For example, contributions of 20.5 and 31.0
            // average to 25.75, which gives a whole level of 25 and progress 0.75.
            float average = count > 0 ? (float)(sum / count) : 0f;
            int whole = Mathf.FloorToInt(average);
            float fraction = average - whole;

            // FloorToInt rounds toward negative infinity, so the fraction is already in the range
            // 0 to 1. This step is a guard for values that would land outside it.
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
            s_cacheExpiresAt = Time.unscaledTime + SnapshotCacheSeconds;
        }

        private static bool IsEligible(Skills.SkillType type)
        {
            // None, All, virtual SkillsReworked skills, disabled custom skills and config-excluded
            // skills never count toward the total. A missing config excludes nothing.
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
namespace PellaRen
{
    internal static class VanillaSkillTypes
    {
        /// <summary>
        /// Tries each name in order, ignoring case, and returns the first that parses. If none
        /// parse it returns None, so callers must handle None.
        /// </summary>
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

namespace PellaRen
{
    /// <summary>
    /// Loads the embedded asset bundle, its skill icons and prefabs.
    /// </summary>
    public sealed class ModResourceLoader
    {
        public static List<Sprite> skillIcons = new List<Sprite>();
        public AssetBundle assetBundle;
        public readonly List<GameObject> itemPrefabs = new List<GameObject>();
        public readonly List<GameObject> otherPrefabs = new List<GameObject>();

        public void loadAssets()
        {
            // The lookup matches any manifest resource name that ends with this suffix, ignoring
            // case; the first match wins.
            assetBundle = GetAssetBundleFromResources("pellaren");
            if (assetBundle == null)
            {
                UnityEngine.Debug.LogWarning(Launch.projectName + " AssetBundle not found (embedded resource endswith 'PellaRen').");
                return;
            }

            string prefabsBasePath = "Assets/Custom/PellaRen/";

            // Load all Sprite assets from the bundle and expose them as skillIcons.
            LoadSkillIcons();

            loadItems(prefabsBasePath);
            loadOther(prefabsBasePath);
        }

        public void AddPrefabsToZnetScene(ZNetScene zNetScene)
        {
            if (zNetScene == null)
                return;

            validateAddedPrefabs(itemPrefabs, zNetScene);
            validateAddedPrefabs(otherPrefabs, zNetScene);
        }

        public void AddItemsToObjectDB(ObjectDB db)
        {
            if (db == null || db.m_items == null)
                return;

            for (int i = 0; i < itemPrefabs.Count; i++)
            {
                GameObject go = itemPrefabs[i];
                if (go == null)
                    continue;
                // Items are matched by name, so a prefab that is already registered is not added
                // twice when ObjectDB runs again.
                if (db.m_items.Find(x => x != null && x.name == go.name) != null)
                    continue;

                db.m_items.Add(go);
            }
        }

        private void loadItems(string basePath)
        {
            string itemsPath = basePath + "Items/";

            string[] itemList = new string[]
            {
            };

            addNewPrefabToCollection(itemList, itemsPath, itemPrefabs, "item", false);
        }

        private void loadOther(string basePath)
        {
            string otherPath = basePath + "Other/";

            string[] otherList = new string[]
            {
            };

            addNewPrefabToCollection(otherList, otherPath, otherPrefabs, "other", false);
        }

        private void validateAddedPrefabs(List<GameObject> list, ZNetScene zNetScene)
        {
            if (list == null || zNetScene == null)
                return;

            for (int i = 0; i < list.Count; i++)
            {
                GameObject go = list[i];
                if (go == null)
                    continue;

                // A prefab is skipped when either its name or its StableHash collides with an
                // existing prefab, since two different names with the same hash would otherwise
                // share one ID.
                int h = BrivovelHashCompat.StableHash(go.name);

                bool exists = false;
                if (zNetScene.m_prefabs != null)
                {
                    foreach (GameObject p in zNetScene.m_prefabs)
                    {
                        if (p == null)
                            continue;
                        if (p.name == go.name || BrivovelHashCompat.StableHash(p.name) == h)
                        {
                            exists = true;
                            break;
                        }
                    }
                }

                if (exists)
                {
                    UnityEngine.Debug.LogWarning(Launch.projectName + " duplicate ZNetScene prefab skipped: " + go.name);
                    continue;
                }

                if (zNetScene.m_prefabs != null)
                    zNetScene.m_prefabs.Add(go);
            }
        }

        private void addNewPrefabToCollection(string[] nameList, string mainPath, List<GameObject> prefabList, string typeName, bool requireZNetView)
        {
            if (assetBundle == null) return;
            if (nameList == null || nameList.Length == 0) return;

            for (int i = 0; i < nameList.Length; i++)
            {
                string prefabName = nameList[i];
                if (string.IsNullOrEmpty(prefabName))
                    continue;

                // Prefab paths follow the pattern base path, then folder, then name, then
                // ".prefab" inside the bundle.
                GameObject prefab = assetBundle.LoadAsset<GameObject>(mainPath + prefabName + ".prefab");
                if (prefab == null)
                {
                    UnityEngine.Debug.LogWarning("Could not find " + typeName + " with name: " + prefabName + " at " + mainPath);
                    continue;
                }

                if (requireZNetView && prefab.GetComponent<ZNetView>() == null)
                {
                    UnityEngine.Debug.LogWarning("Prefab has no ZNetView (skipped): " + prefabName);
                    continue;
                }

                // Queues the prefab's materials for runMaterialFix; the shaders are not swapped
                // until that method runs.
                ShaderReplacment.Replace(prefab);
                prefabList.Add(prefab);
            }
        }

        private static AssetBundle GetAssetBundleFromResources(string filenameSuffix)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string resourcePath = null;

            string[] names = asm.GetManifestResourceNames();
            for (int i = 0; i < names.Length; i++)
            {
                string name = names[i];
                if (name.EndsWith(filenameSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourcePath = name;
                    break;
                }
            }

            if (resourcePath == null)
            {
                return null;
            }

            // The stream is disposed after the bundle has been loaded from it.
            using (Stream stream = asm.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                    return null;

                return AssetBundle.LoadFromStream(stream);
            }
        }

        public void LoadSkillIcons()
        {
            // Clear and (re)load all sprites from the current AssetBundle.
            skillIcons.Clear();
            if (assetBundle == null)
                return;

            try
            {
                Sprite[] sprites = assetBundle.LoadAllAssets<Sprite>();
                if (sprites == null || sprites.Length == 0)
                {
                    UnityEngine.Debug.LogWarning(Launch.projectName + " No Sprite assets found in assetbundle.");
                    return;
                }

                for (int i = 0; i < sprites.Length; i++)
                {
                    Sprite s = sprites[i];
                    if (s == null) continue;
                    skillIcons.Add(s);
                }
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning(Launch.projectName + " LoadSkillIcons failed: " + e);
            }
        }

        public static Sprite GetSkillIconByName(string iconName)
        {
            if (string.IsNullOrEmpty(iconName))
                return null;

            // Names are matched exactly and case-sensitively; the first sprite with a matching
            // name wins.
            for (int i = 0; i < skillIcons.Count; i++)
            {
                Sprite s = skillIcons[i];
                if (s != null && s.name == iconName)
                    return s;
            }

            return null;
        }
    }
}

namespace PellaRen
{
    /// <summary>
    /// Shader fix.
    /// Swaps the placeholder shaders of bundled materials for the matching
    /// shaders found in the loaded asset bundles.
    /// </summary>
    public class ShaderReplacment
    {
        public static List<GameObject> prefabsToReplaceShader = new List<GameObject>();
        public static List<Material> materialsInPrefabs = new List<Material>();
        public static List<Shader> shaders = new List<Shader>();
        private static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();

        public static bool debug = true;
        private static readonly PropertyInfo MaterialShaderProperty = typeof(Material).GetProperty("shader", BindingFlags.Instance | BindingFlags.Public);

        public static Shader findShader(string name)
        {
            // The game-wide shader query is used only as an emptiness check; the lookup itself
            // searches the shaders list.
            Shader[] gameResources = Resources.FindObjectsOfTypeAll<Shader>();
            if (gameResources.Length == 0)
            {
                UnityEngine.Debug.LogWarning("SHADER LIST IS EMPTY!");
                return null;
            }

            return shaders.Find(x => x.name == name);
        }

        public static Shader GetShaderByName(string name)
        {
            // Only the requested name is trimmed; shader names in the list are compared exactly.
            return shaders.Find(x => x.name == name.Trim());
        }

        public static void debugShaderList(List<Shader> shadersRes)
        {
            foreach (Shader s in shadersRes)
            {
                UnityEngine.Debug.LogWarning("SHADER NAME IS: " + s.name);
            }

            debug = false;
        }

        public static void Replace(GameObject gameObject)
        {
            prefabsToReplaceShader.Add(gameObject);
            GetMaterialsInPrefab(gameObject);
        }

        public static void GetMaterialsInPrefab(GameObject gameObject)
        {
            Renderer[] renderers = gameObject.GetComponentsInChildren<Renderer>(true);

            foreach (Renderer renderer in renderers)
            {
                // Use sharedMaterials instead of materials to avoid
                // instantiating materials on the bundled prefab.
                Material[] mats = renderer.sharedMaterials;
                if (mats == null || mats.Length == 0)
                {
                    continue;
                }

                foreach (Material material in mats)
                {
                    if (material != null)
                    {
                        materialsInPrefabs.Add(material);
                    }
                }
            }
        }

        public string[] shaderlist = new string[]
        {
            "Custom/AlphaParticle",
            "Custom/Blob",
            "Custom/Bonemass",
            "Custom/Clouds",
            "Custom/Creature",
            "Custom/Decal",
            "Custom/Distortion",
            "Custom/Flow",
            "Custom/FlowOpaque",
            "Custom/Grass",
            "Custom/GuiScroll",
            "Custom/Heightmap",
            "Custom/icon",
            "Custom/InteriorSide",
            "Custom/LitGui",
            "Custom/LitParticles",
            "Custom/mapshader",
            "Custom/ParticleDecal",
            "Custom/Piece",
            "Custom/Player",
            "Custom/Rug",
            "Custom/ShadowBlob",
            "Custom/SkyboxProcedural",
            "Custom/SkyObject",
            "Custom/StaticRock",
            "Custom/Tar",
            "Custom/Trilinearmap",
            "Custom/UI/BGBlur",
            "Custom/Vegetation",
            "Custom/Water",
            "Custom/WaterBottom",
            "Custom/WaterMask",
            "Custom/Yggdrasil",
            "Custom/Yggdrasil/root",
            "Hidden/BlitCopyHDRTonemap",
            "Hidden/Dof/DepthOfFieldHdr",
            "Hidden/Dof/DX11Dof",
            "Hidden/Internal-Loading",
            "Hidden/Internal-UIRDefaultWorld",
            "Hidden/SimpleClear",
            "Hidden/SunShaftsComposite",
            "Lux Lit Particles/ Bumped",
            "Lux Lit Particles/ Tess Bumped",
            "Particles/Standard Surface2",
            "Particles/Standard Unlit2",
            "Standard TwoSided",
            "ToonDeferredShading2017",
            "Unlit/DepthWrite",
            "Unlit/Lighting"
        };

        public static void getMeShaders()
        {
            AssetBundle[] assetBundles = Resources.FindObjectsOfTypeAll<AssetBundle>();

            foreach (AssetBundle assetBundle in assetBundles)
            {
                IEnumerable<Shader> shadersInBundle;
                try
                {
                    // isStreamedSceneAssetBundle is a known Unity quirk
                    // that can throw on some assetbundle types.
                    if (!assetBundle.isStreamedSceneAssetBundle && assetBundle)
                    {
                        shadersInBundle = assetBundle.LoadAllAssets<Shader>();
                    }
                    else
                    {
                        // For streamed-scene bundles, each asset name is tried as a Shader and
                        // non-shaders are filtered out. This is evaluated lazily, so loading
                        // happens during the foreach below, outside the try block.
                        shadersInBundle = assetBundle.GetAllAssetNames()
                            .Select(assetBundle.LoadAsset<Shader>)
                            .Where(shader => shader != null);
                    }
                }
                catch (Exception)
                {
                    continue;
                }

                if (shadersInBundle == null)
                {
                    continue;
                }

                foreach (Shader shader in shadersInBundle)
                {
                    // A HashSet keeps each shader only once across bundles.
                    CachedShaders.Add(shader);
                }
            }
        }

        public static void runMaterialFix()
        {
            getMeShaders();
            // Each run appends the whole cache to shaders again, so repeated runs add duplicate
            // entries. Find still returns the first match.
            shaders.AddRange(CachedShaders);

            foreach (Material mat in materialsInPrefabs)
            {
                Shader matShader = mat.shader;
                if (matShader == null)
                {
                    continue;
                }

                string shaderName = matShader.name;
                // Only materials whose shader name contains "Brivovel" are remapped. Standard and
                // scrolling-texture shaders are left as they are.
                if (shaderName == "Standard" || shaderName.Contains("ScrollingTex"))
                {
                    continue;
                }

                if (shaderName.Contains("Brivovel"))
                {
                    setProperValue(mat, shaderName);
                }
            }
        }

        private static void setProperValue(Material material, string shaderName)
        {
            // Simple mapping 'Brivovel' -> 'Custom' plus a few special cases.
            string name = shaderName.Replace("Brivovel", "Custom");
            name = checkNaming(name);

            Shader shader = GetShaderByName(name);
            if (shader == null) return;
            TryAssignShader(material, shader);
        }

        private static void TryAssignShader(Material material, Shader shader)
        {
            if (material == null || shader == null || MaterialShaderProperty == null || !MaterialShaderProperty.CanWrite)
                return;

            try
            {
                // The shader is set through the reflected property; any exception is logged and
                // the material stays unchanged.
                MaterialShaderProperty.SetValue(material, shader, null);
            }
            catch (Exception e)
            {
                UnityEngine.Debug.LogWarning("[PellaRen] Shader replacement failed for material '" + material.name + "': " + e.Message);
            }
        }

        private static string checkNaming(string name)
        {
            string ret = name;

            // Later checks overwrite earlier results because each starts from the original name.
            // Unlit names end up as "Standard Unlit2" whether or not the source already had the 2
            // suffix.
            if (name.Contains("Bumped"))
            {
                ret = name.Replace("Custom", "Lux Lit Particles");
            }

            if (name.Contains("Tess Bumped"))
            {
                ret = name.Replace("Custom", "Lux Lit Particles");
            }

            if (name.Contains("Standard Surface"))
            {
                ret = name.Replace("Custom", "Particles");
                ret = ret.Replace("Standard Surface2", "Standard Surface");
            }

            if (name.Contains("Standard Unlit"))
            {
                ret = name.Replace("Custom", "Particles");
                ret = ret.Replace("Standard Unlit", "Standard Unlit2");
                ret = ret.Replace("Standard Unlit22", "Standard Unlit2");
            }

            return ret;
        }
    }
}

namespace PellaRen
{
    [HarmonyPatch(typeof(Console), "Awake")]
    internal static class BesConsoleCommands
    {
        private static bool s_registered;

        [HarmonyPostfix]
        private static void Postfix()
        {
            // Console.Awake can run more than once, so the flag keeps the commands from being
            // registered twice.
            if (s_registered) return;
            s_registered = true;

            new Terminal.ConsoleCommand(
                "bes.totallevel",
                BesLocalization.Text(
                    "$tag_bes_console_totallevel_description"),
                TotalLevel);

            new Terminal.ConsoleCommand(
                "bes.skillinfo",
                BesLocalization.Text(
                    "$tag_bes_console_skillinfo_description"),
                SkillInfo);

            new Terminal.ConsoleCommand(
                "bes.compat",
                BesLocalization.Text(
                    "$tag_bes_console_compat_description"),
                Compat);
        }

        private static void TotalLevel(Terminal.ConsoleEventArgs args)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_no_local_player"));
                return;
            }

            TotalLevelSnapshot snapshot = TotalLevelService.Get(player);
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_totallevel_line",
                    snapshot.SkillsReworkedPrimary
                        ? BesLocalization.Text(
                            "$tag_bes_progression_skillsreworked")
                        : BesLocalization.Text(
                            "$tag_bes_progression_native"),
                    snapshot.ContinuousLevel.ToString("0.000"),
                    snapshot.WholeLevel,
                    (snapshot.Progress01 * 100f).ToString("0.0"),
                    snapshot.SkillCount));
            if (snapshot.SkillsReworkedPrimary)
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_secondary_average",
                        snapshot.SecondarySkillAverage.ToString("0.000")));
            }
        }

        private static void SkillInfo(Terminal.ConsoleEventArgs args)
        {
            // args[0] is the command itself, so at least one skill argument is required.
            if (args.Length < 2)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_skillinfo_usage"));
                return;
            }

            Player player = Player.m_localPlayer;
            if (player == null)
            {
                Print(
                    args,
                    BesLocalization.Text(
                        "$tag_bes_console_no_local_player"));
                return;
            }

            if (!TryResolve(args[1], out Skills.SkillType type))
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_unknown_skill",
                        args[1]));
                return;
            }

            // Disabled custom skills report their name and numeric ID instead of their details.
            if (BrivovelSkillSystem.IsCustomSkill(type) &&
                !BrivovelSkillSystem.IsSkillEnabled(type))
            {
                string disabledName = type.ToString();
                if (BrivovelSkillSystem.TryGetCustomSkill(type, out BaseSkill disabledSkill) &&
                    disabledSkill != null)
                    disabledName = disabledSkill.LocalizedName;
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_skill_disabled_with_id",
                        disabledName,
                        (int)type));
                return;
            }

            Skills skills = player.GetSkills();
            Skills.Skill skill = skills != null ? skills.GetSkill(type) : null;
            if (skill == null)
            {
                Print(
                    args,
                    BesLocalization.Format(
                        "$tag_bes_console_skill_unavailable",
                        type));
                return;
            }

            float progress = 0f;
            // The percentage is optional; a throw leaves it at 0.
            try { progress = skill.GetLevelPercentage(); } catch { }
            int floor = SkillFloorSystem.GetUnlockedFloor(player, type);
            bool managed = Compatibility
                .SkillsReworkedCompat.IsManaged(type);
            float effective = SkillRuntime.GetLevel(player, type, true);

            string skillName = type.ToString();
            if (BrivovelSkillSystem.TryGetCustomSkill(type, out BaseSkill baseSkill) &&
                baseSkill != null)
                skillName = baseSkill.LocalizedName;
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_skillinfo_line",
                    skillName,
                    (int)type,
                    skill.m_level.ToString("0.###"),
                    effective.ToString("0.###"),
                    (progress * 100f).ToString("0.0"),
                    floor,
                    managed,
                    managed
                        ? Compatibility.SkillsReworkedCompat.GetAttributeName(type)
                        : BesLocalization.Text("$tag_bes_not_applicable"),
                    SkillRuntime.SignedFactor(player, type).ToString("0.###")));
        }

        private static void Compat(Terminal.ConsoleEventArgs args)
        {
            Print(
                args,
                BesLocalization.Format(
                    "$tag_bes_console_compat_line",
                    PellaRen.Compatibility.ModPresenceCompat.IsBaoActive,
                    PellaRen.Compatibility.ModPresenceCompat.IsMonsterMayhemActive,
                    PellaRen.Compatibility.SkillsReworkedCompat.IsActive,
                    PellaRen.Compatibility.SkillsReworkedCompat.Version,
                    PellaRen.Compatibility.ModPresenceCompat.IsDualMasteryActive,
                    PellaRen.Compatibility.ModPresenceCompat.IsBetterArcheryActive,
                    PellaRen.Compatibility.OdinHorseCompat.IsActive,
                    PellaRen.Compatibility.OdinHorseCompat.Version,
                    PellaRen.Compatibility.OdinHorseCompat.BindingStatus,
                    PellaRen.Compatibility.ModPresenceCompat.IsWindstrideBowAnimationsActive,
                    PellaRen.Compatibility.NegativeSkillsCompat.IsActive,
                    16050,
                    PellaRen.Compatibility.SkillsReworkedCompat.BindingStatus,
                    "0.4.6"));
        }

        private static bool TryResolve(string raw, out Skills.SkillType type)
        {
            return BrivovelSkillSystem.TryResolveSkillIdentifier(raw, out type);
        }

        private static void Print(Terminal.ConsoleEventArgs args, string text)
        {
            // Output goes to the terminal that issued the command, and falls back to the main
            // console when no terminal context is available.
            if (args != null && args.Context != null)
                args.Context.AddString(text);
            else if (Console.instance != null)
                Console.instance.Print(text);
        }
    }
}
