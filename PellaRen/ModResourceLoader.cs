/*
 * Loads an asset bundle embedded in this assembly and registers its contents with the game.
 * loadAssets must run first: it finds the bundle by resource-name suffix, fills the static
 * skillIcons list with every Sprite in it, and loads named prefabs into itemPrefabs and
 * otherPrefabs, queuing each for shader replacement. AddPrefabsToZnetScene and AddItemsToObjectDB
 * later copy those lists into the game's registries, skipping nulls and entries already present,
 * so calling them before loadAssets adds nothing and calling them twice adds no duplicates.
 */
using System.IO;

namespace PellaRen
{
    /// <summary>
    /// Loads the embedded asset bundle, its skill icons and prefabs.
    /// </summary>
    public sealed class ModResourceLoader
    {
        /// <summary>
        /// Static, so every instance and the static GetSkillIconByName share one list, which
        /// LoadSkillIcons clears and refills.
        /// </summary>
        public static List<Sprite> skillIcons = new List<Sprite>();
        public AssetBundle assetBundle;
        public readonly List<GameObject> itemPrefabs = new List<GameObject>();
        public readonly List<GameObject> otherPrefabs = new List<GameObject>();

        public void loadAssets()
        {
            assetBundle = GetAssetBundleFromResources("pellaren");
            if (assetBundle == null)
            {
                UnityEngine.Debug.LogWarning(Launch.projectName + " AssetBundle not found (embedded resource endswith 'PellaRen').");
                return;
            }

            // Prefab paths are built from this base, a category folder, and the name plus
            // ".prefab", e.g. "Assets/Custom/PellaRen/Items/Foo.prefab".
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
                // Duplicates are matched by exact object name, so an item the game or another mod
                // already registered under the same name is left in place.
                if (db.m_items.Find(x => x != null && x.name == go.name) != null)
                    continue;

                db.m_items.Add(go);
            }
        }

        private void loadItems(string basePath)
        {
            string itemsPath = basePath + "Items/";

            // With an empty list addNewPrefabToCollection returns at once and itemPrefabs stays
            // empty.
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

                // The hash is computed once; each existing prefab then matches either by exact
                // name or by an equal StableHash of its name, so a different name with the same
                // hash also counts as present.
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
            // Null or empty name lists do nothing; empty entries inside a list are skipped one by
            // one.
            if (nameList == null || nameList.Length == 0) return;

            for (int i = 0; i < nameList.Length; i++)
            {
                string prefabName = nameList[i];
                if (string.IsNullOrEmpty(prefabName))
                    continue;

                GameObject prefab = assetBundle.LoadAsset<GameObject>(mainPath + prefabName + ".prefab");
                if (prefab == null)
                {
                    UnityEngine.Debug.LogWarning("Could not find " + typeName + " with name: " + prefabName + " at " + mainPath);
                    continue;
                }

                // loadItems and loadOther both pass false for requireZNetView, so neither rejects
                // a prefab here.
                if (requireZNetView && prefab.GetComponent<ZNetView>() == null)
                {
                    UnityEngine.Debug.LogWarning("Prefab has no ZNetView (skipped): " + prefabName);
                    continue;
                }

                // Queues the prefab's materials for ShaderReplacment.runMaterialFix; the shaders
                // themselves are not changed here.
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
                // Case-insensitive suffix match; the first resource name in manifest order that
                // ends with the suffix wins, so "X.pellaren" and "PellaRen" both qualify.
                if (name.EndsWith(filenameSuffix, StringComparison.OrdinalIgnoreCase))
                {
                    resourcePath = name;
                    break;
                }
            }

            // Returning null from either miss makes loadAssets log a warning and load nothing.
            if (resourcePath == null)
            {
                return null;
            }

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
            // Clearing happens before the bundle check, so with no bundle the list ends up empty.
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

            for (int i = 0; i < skillIcons.Count; i++)
            {
                Sprite s = skillIcons[i];
                // Exact, case-sensitive match on the sprite's asset name; the first match in load
                // order is returned, and null when the name is empty or no sprite has it.
                if (s != null && s.name == iconName)
                    return s;
            }

            return null;
        }
    }
}
