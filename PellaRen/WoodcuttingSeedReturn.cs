/*
 * Gives a chance for extra seed items to drop when a local player fells a tree. A registry maps
 * mature tree prefab names to the item used to plant them, taken from each Plant's first resource
 * requirement and its grown prefabs that contain a TreeBase. Config overrides given as tree:item
 * pairs are then added to it. A prefix on TreeBase.RPC_Damage stores the attacker's woodcutting
 * factor under the tree's instance id, and a postfix on SpawnLog uses that record to roll once per
 * allowed extra seed. The registry is rebuilt on ZNetScene.Awake and again whenever the scene
 * instance or the override text changes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace PellaRen
{
    internal static class WoodcuttingSeedReturn
    {
        /// <summary>
        /// Tree names are matched without regard to case. Later writes replace earlier ones, so
        /// overrides, which are applied last, take precedence.
        /// </summary>
        private static readonly Dictionary<string, GameObject> SeedByTree =
            new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// An entry lives only from a qualifying damage hit until the next SpawnLog or the next hit
        /// on the same tree.
        /// </summary>
        private static readonly Dictionary<int, FellState> LastHit =
            new Dictionary<int, FellState>();
        /// <summary>
        /// These two fields hold the override text and scene id the registry was last built from,
        /// for EnsureRegistry to compare against.
        /// </summary>
        private static string s_overrideSnapshot;
        private static int s_sceneId;

        private static readonly FieldInfo PrefabsField = AccessTools.Field(typeof(ZNetScene), "m_prefabs");
        private static readonly FieldInfo GrownPrefabsField = AccessTools.Field(typeof(Plant), "m_grownPrefabs");
        private static readonly FieldInfo ResourcesField = AccessTools.Field(typeof(Piece), "m_resources");
        private static readonly FieldInfo RequirementItemField = AccessTools.Field(typeof(Piece.Requirement), "m_resItem");

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class ZNetSceneAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                try { RebuildRegistry(); }
                catch { }
            }
        }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        private static class TreeDamagePatch
        {
            [HarmonyPrefix]
            private static void Prefix(TreeBase __instance, HitData hit)
            {
                if (__instance == null) return;

                int id = __instance.GetInstanceID();
                // The old record is removed first, so a later hit from a non-local player or an
                // unskilled one clears eligibility; only the latest hit counts.
                LastHit.Remove(id);

                ExtraSkillsConfig config = BesRuntime.Settings;
                if (config == null || !config.WoodcuttingSeedReturnEnabled.Value || hit == null) return;

                Character attacker = null;
                try { attacker = hit.GetAttacker(); }
                catch { }
                Player owner = attacker as Player;
                if (!SkillRuntime.IsLocal(owner)) return;

                float factor = SkillRuntime.PositiveFactor(owner, Skills.SkillType.WoodCutting);
                if (factor <= 0f) return;
                LastHit[id] = new FellState { Factor = factor };
            }
        }

        [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
        private static class TreeSpawnLogPatch
        {
            [HarmonyPostfix]
            private static void Postfix(TreeBase __instance)
            {
                if (__instance == null) return;
                int id = __instance.GetInstanceID();
                FellState state;
                if (!LastHit.TryGetValue(id, out state)) return;
                // Removing the record means each one yields at most one batch of rolls.
                LastHit.Remove(id);

                ExtraSkillsConfig config = BesRuntime.Settings;
                if (config == null || !config.WoodcuttingSeedReturnEnabled.Value) return;

                GameObject seed;
                if (!TryGetSeed(__instance, out seed)) return;
                int copies = Mathf.Max(0, config.WoodcuttingSeedReturnMaxExtraSeeds.Value);
                // With factor 0.5 and a chance at 100 of 0.4, each copy has a 0.2 chance. Three
                // copies roll independently at 20% each.
                float chance = Mathf.Clamp01(state.Factor * config.WoodcuttingSeedReturnChanceAt100.Value);
                if (copies <= 0 || chance <= 0f) return;

                for (int i = 0; i < copies; i++)
                {
                    if (UnityEngine.Random.value >= chance) continue;
                    // The offset lies within 0.35 horizontally, and its height is forced to
                    // between 0.35 and 0.7 above the tree's position.
                    Vector3 offset = UnityEngine.Random.insideUnitSphere * 0.35f;
                    offset.y = Mathf.Abs(offset.y) + 0.35f;
                    try
                    {
                        UnityEngine.Object.Instantiate(seed, __instance.transform.position + offset, Quaternion.identity);
                    }
                    catch { }
                }
            }
        }

        private struct FellState
        {
            internal float Factor;
        }

        private static void RebuildRegistry()
        {
            SeedByTree.Clear();

            foreach (GameObject go in ScenePrefabs())
            {
                var plant = go.GetComponent<Plant>();
                if (plant == null) continue;
                // The first requirement that has an item is taken as the seed.
                GameObject seed = SeedFromPlantPrefab(go);
                if (seed == null) continue;

                foreach (GameObject grown in GrownPrefabs(plant))
                {
                    if (!IsTreePrefab(grown)) continue;
                    string name = PrefabName(grown);
                    if (!string.IsNullOrEmpty(name)) SeedByTree[name] = seed;
                }
            }

            ExtraSkillsConfig config = BesRuntime.Settings;
            string additionalMappings = config != null ? config.WoodcuttingSeedReturnOverrides.Value : string.Empty;
            if (!string.IsNullOrWhiteSpace(additionalMappings))
            {
                string[] pairs = additionalMappings.Split(',');
                for (int i = 0; i < pairs.Length; i++)
                {
                    string entry = pairs[i].Trim();
                    if (entry.Length == 0) continue;
                    int separator = entry.IndexOf(':');
                    // Skips entries whose colon is missing, first or last. TreeX:SeedY gives tree
                    // TreeX and item SeedY, and items that cannot be resolved are dropped.
                    if (separator <= 0 || separator >= entry.Length - 1) continue;

                    string tree = entry.Substring(0, separator).Trim();
                    string itemName = entry.Substring(separator + 1).Trim();
                    GameObject seed = ResolveItemPrefab(itemName);
                    if (!string.IsNullOrEmpty(tree) && seed != null) SeedByTree[tree] = seed;
                }
            }

            // The snapshot is stored even when empty and mirrors EnsureRegistry's null-to-empty
            // handling, so an unchanged config does not trigger a rebuild. Scene id 0 stands for
            // no scene.
            s_overrideSnapshot = additionalMappings ?? string.Empty;
            s_sceneId = ZNetScene.instance != null ? ZNetScene.instance.GetInstanceID() : 0;
            if (BesRuntime.Settings != null && BesRuntime.Settings.LogCompatibility.Value)
                BesRuntime.Log?.LogInfo("[BES WoodCutting] Seed return registry contains " + SeedByTree.Count + " mature-tree mappings.");
        }

        private static void EnsureRegistry()
        {
            ExtraSkillsConfig config = BesRuntime.Settings;
            string configured = config != null ? config.WoodcuttingSeedReturnOverrides.Value ?? string.Empty : string.Empty;
            int sceneId = ZNetScene.instance != null ? ZNetScene.instance.GetInstanceID() : 0;
            // The override texts are compared with ordinal comparison, so a change in letter case
            // alone also triggers a rebuild.
            if (sceneId != s_sceneId || !string.Equals(configured, s_overrideSnapshot, StringComparison.Ordinal))
                RebuildRegistry();
        }

        private static bool TryGetSeed(TreeBase tree, out GameObject seed)
        {
            seed = null;
            if (tree == null) return false;
            EnsureRegistry();
            // Looks up the tree by its prefab name; a registry entry holding null counts as no
            // seed.
            return SeedByTree.TryGetValue(PrefabName(tree.gameObject), out seed) && seed != null;
        }

        private static string PrefabName(GameObject go)
        {
            if (go == null) return string.Empty;
            try { return global::Utils.GetPrefabName(go); }
            catch
            {
                string name = go.name ?? string.Empty;
                // The fallback strips Unity's seven-character "(Clone)" suffix.
                return name.EndsWith("(Clone)", StringComparison.Ordinal) ? name.Substring(0, name.Length - 7) : name;
            }
        }

        private static bool IsTreePrefab(GameObject go)
        {
            // Inactive children count as well.
            return go != null && (go.GetComponent<TreeBase>() != null || go.GetComponentInChildren<TreeBase>(true) != null);
        }

        private static GameObject SeedFromPlantPrefab(GameObject plantingPrefab)
        {
            if (plantingPrefab == null) return null;
            Piece piece = plantingPrefab.GetComponent<Piece>();
            if (piece == null || ResourcesField == null) return null;

            try
            {
                var resources = ResourcesField.GetValue(piece) as IEnumerable;
                if (resources == null) return null;
                foreach (object requirementObj in resources)
                {
                    if (requirementObj == null) continue;
                    ItemDrop item = RequirementItemField != null ? RequirementItemField.GetValue(requirementObj) as ItemDrop : null;
                    if (item != null) return item.gameObject;
                }
            }
            catch { }
            return null;
        }

        private static IEnumerable<GameObject> GrownPrefabs(Plant plant)
        {
            if (plant == null || GrownPrefabsField == null) yield break;
            IEnumerable values = null;
            try { values = GrownPrefabsField.GetValue(plant) as IEnumerable; }
            catch { yield break; }
            if (values == null) yield break;
            foreach (object value in values)
            {
                var go = value as GameObject;
                if (go != null) yield return go;
            }
        }

        private static IEnumerable<GameObject> ScenePrefabs()
        {
            if (ZNetScene.instance == null || PrefabsField == null) yield break;
            IEnumerable values = null;
            try { values = PrefabsField.GetValue(ZNetScene.instance) as IEnumerable; }
            catch { yield break; }
            if (values == null) yield break;
            foreach (object value in values)
            {
                var go = value as GameObject;
                if (go != null) yield return go;
            }
        }

        /// <summary>
        /// Tries ObjectDB first and then ZNetScene, accepting only prefabs that carry an ItemDrop;
        /// an exception in either lookup moves on to the next.
        /// </summary>
        private static GameObject ResolveItemPrefab(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            string key = name.Trim();
            try
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(key) : null;
                if (item != null && item.GetComponent<ItemDrop>() != null) return item;
            }
            catch { }
            try
            {
                GameObject prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(key) : null;
                if (prefab != null && prefab.GetComponent<ItemDrop>() != null) return prefab;
            }
            catch { }
            return null;
        }
    }
}
