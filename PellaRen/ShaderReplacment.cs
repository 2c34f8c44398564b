/*
 * Repoints bundled materials from placeholder shaders to the real shaders already loaded in
 * memory. Replace is called per prefab while loading and records the prefab plus every shared
 * material on its renderers in static lists; runMaterialFix must run later, once the
 * shader-holding asset bundles are loaded, to collect shaders from every loaded bundle and assign
 * them. Names are mapped by swapping the placeholder prefix for "Custom" and applying a few
 * particle-shader renames in checkNaming, and only exact name matches are assigned.
 */
using System.Linq;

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
        /// <summary>
        /// Set of every shader gathered from the loaded bundles; repeated getMeShaders calls add
        /// each shader once.
        /// </summary>
        private static readonly HashSet<Shader> CachedShaders = new HashSet<Shader>();

        public static bool debug = true;
        /// <summary>
        /// Looked up once; TryAssignShader does nothing when this property is missing or read-only.
        /// </summary>
        private static readonly PropertyInfo MaterialShaderProperty = typeof(Material).GetProperty("shader", BindingFlags.Instance | BindingFlags.Public);

        public static Shader findShader(string name)
        {
            // The scan of Unity's loaded shaders only guards the empty case; the match itself is
            // searched in the shaders list filled by runMaterialFix.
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
            // Trims the query only; shader names are compared exactly and case-sensitively, first
            // match in list order.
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
            // Prefabs and materials stay in these static lists for the process lifetime; nothing
            // here removes them.
            prefabsToReplaceShader.Add(gameObject);
            GetMaterialsInPrefab(gameObject);
        }

        public static void GetMaterialsInPrefab(GameObject gameObject)
        {
            // Passing true includes renderers on inactive children, so disabled parts of a prefab
            // are fixed too.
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
                        // Duplicates are not filtered, so a material shared by several renderers
                        // is handled once per occurrence, reassigning the same shader.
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
            // Includes every bundle Unity has loaded, the game's own as well as this mod's.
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
                        // Streamed scene bundles go by asset name instead, keeping only assets
                        // that load as Shader; this sequence is lazy and is evaluated in the
                        // foreach below.
                        shadersInBundle = assetBundle.GetAllAssetNames()
                            .Select(assetBundle.LoadAsset<Shader>)
                            .Where(shader => shader != null);
                    }
                }
                catch (Exception)
                {
                    // A bundle that throws is skipped and the remaining bundles are still
                    // searched.
                    continue;
                }

                if (shadersInBundle == null)
                {
                    continue;
                }

                foreach (Shader shader in shadersInBundle)
                {
                    CachedShaders.Add(shader);
                }
            }
        }

        public static void runMaterialFix()
        {
            getMeShaders();
            // Adds the cached shaders to the public list that GetShaderByName searches.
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
            // E.g. "<prefix>/Piece" becomes "Custom/Piece", which checkNaming returns unchanged,
            // while particle names get a different root there.
            name = checkNaming(name);

            Shader shader = GetShaderByName(name);
            // No shader with that exact name means the material keeps its placeholder shader.
            if (shader == null) return;
            TryAssignShader(material, shader);
        }

        private static void TryAssignShader(Material material, Shader shader)
        {
            if (material == null || shader == null || MaterialShaderProperty == null || !MaterialShaderProperty.CanWrite)
                return;

            try
            {
                // Assignment goes through reflection; a failure is logged with the material name
                // and never rethrown.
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

            // Every branch rewrites from the input name, not from ret, so when several match the
            // last one wins; e.g. "Custom/ Tess Bumped" matches both Bumped branches and becomes
            // "Lux Lit Particles/ Tess Bumped".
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
                // E.g. "Custom/Standard Surface2" becomes "Particles/Standard Surface2" and then
                // "Particles/Standard Surface".
                ret = ret.Replace("Standard Surface2", "Standard Surface");
            }

            if (name.Contains("Standard Unlit"))
            {
                ret = name.Replace("Custom", "Particles");
                ret = ret.Replace("Standard Unlit", "Standard Unlit2");
                // Appending 2 turns "Standard Unlit2" into "Standard Unlit22", which this line
                // collapses, so both input forms end as "Particles/Standard Unlit2".
                ret = ret.Replace("Standard Unlit22", "Standard Unlit2");
            }

            return ret;
        }
    }
}
