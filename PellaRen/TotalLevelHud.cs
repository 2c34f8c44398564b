/*
 * Keeps one total-level panel under the game's HUD, created when Hud.Awake runs. Ensure loads a
 * prefab from the mod's asset bundle, first by its name and then by a path ending in the prefab
 * file name, and builds an equivalent panel in code if that fails. Either way the object stays
 * inactive and transparent while it is placed, laid out from config and bound to a
 * TotalLevelHudController, then it is activated and announced to BaoHudEditorBridge. s_instance is
 * the single shared reference, cleared by Release or by the controller's OnDestroy.
 */
using System;
using PellaRen.Compatibility;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PellaRen
{
    internal static class TotalLevelHud
    {
        private static GameObject s_instance;
        /// <summary>
        /// Clears only when the destroyed object is the current instance, so a replacement built in
        /// the meantime is kept.
        /// </summary>
        internal static void OnRootDestroyed(GameObject root){if(s_instance==root)s_instance=null;}
        /// <summary>
        /// Withdraws the panel from the editor bridge before destroying it, and clears the
        /// reference at once so Ensure can build a new panel.
        /// </summary>
        internal static void Release(){if(s_instance==null)return;BaoHudEditorBridge.Withdrawn(s_instance.GetComponent<RectTransform>());UnityEngine.Object.Destroy(s_instance);s_instance=null;}
        /// <summary>
        /// Scale is clamped to 0.5–2.5, the same range the controller's Ctrl-drag uses; a
        /// configured 3 becomes 2.5.
        /// </summary>
        internal static void ApplyConfigLayout()
        {
            if(s_instance==null)return;
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            if(cfg==null)return;
            RectTransform rt=s_instance.GetComponent<RectTransform>();
            if(rt==null)return;
            rt.anchoredPosition=new Vector2(cfg.TotalHudPositionX.Value,cfg.TotalHudPositionY.Value);
            rt.localScale=Vector3.one*Mathf.Clamp(cfg.TotalHudScale.Value,0.5f,2.5f);
        }

        /// <summary>
        /// Does nothing while a panel exists or before Hud has an instance, so repeated calls build
        /// at most one panel.
        /// </summary>
        internal static void Ensure()
        {
            if(s_instance!=null||Hud.instance==null)return;
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            if(cfg==null)return;
            GameObject prefab=null;
            try{
                AssetBundle b=BesRuntime.ModResourceLoader!=null?BesRuntime.ModResourceLoader.assetBundle:null;
                if(b!=null){
                    prefab=b.LoadAsset<GameObject>("BES_TotalLevelHUD");
                    if(prefab==null){
                        // Falls back to scanning the bundle's asset paths, comparing the suffix
                        // without regard to case.
                        string[] names=b.GetAllAssetNames();
                        for(int i=0;names!=null&&i<names.Length;i++)
                            if(names[i].EndsWith("bes_totallevelhud.prefab",StringComparison.OrdinalIgnoreCase)){
                                prefab=b.LoadAsset<GameObject>(names[i]);break;
                            }
                    }
                }
            }
            catch(Exception e){BesRuntime.Log?.LogWarning("[BES HUD] AssetBundle HUD lookup failed: "+e.Message);}
            // A failed or throwing bundle lookup leaves prefab null, and the panel is built in
            // code instead.
            s_instance=prefab!=null?
                UnityEngine.Object.Instantiate(prefab):
                BuildFallback();
            if(s_instance==null)return;
            // Kept inactive while it is configured, so the controller added below gets no Update
            // before Bind.
            s_instance.SetActive(false);
            s_instance.name="BES_TotalLevelHUD_Runtime";
            // Passing false keeps the local layout instead of preserving the world position.
            s_instance.transform.SetParent(Hud.instance.transform,false);
            ApplyConfigLayout();
            CanvasGroup group=s_instance.GetComponent<CanvasGroup>();
            if(group==null)group=s_instance.AddComponent<CanvasGroup>();
            // Starts fully transparent and ignoring raycasts; the controller's SetVisible sets the
            // real state on its first Update.
            group.alpha=0f;
            group.interactable=false;
            group.blocksRaycasts=false;
            TotalLevelHudController controller=s_instance.GetComponent<TotalLevelHudController>();
            if(controller==null)controller=s_instance.AddComponent<TotalLevelHudController>();
            // Bind looks up children by name, so it must run after the hierarchy is complete.
            controller.Bind();
            s_instance.SetActive(true);
            BaoHudEditorBridge.Published(s_instance.GetComponent<RectTransform>());
            BesRuntime.Log?.LogInfo("[BES HUD] Total Level HUD instantiated. Source="+(prefab!=null?"AssetBundle":"runtime fallback")+".");
        }

        /// <summary>
        /// Builds the panel in code with every element anchored and pivoted at the top-left corner,
        /// so positive x moves right and negative y moves down. The child names are the ones the
        /// controller searches for.
        /// </summary>
        private static GameObject BuildFallback()
        {
            GameObject root=new GameObject("BES_TotalLevelHUD",typeof(RectTransform),typeof(CanvasGroup),typeof(Image));
            root.SetActive(false);
            RectTransform rt=root.GetComponent<RectTransform>();
            rt.anchorMin=rt.anchorMax=new Vector2(0f,1f);rt.pivot=new Vector2(0f,1f);rt.sizeDelta=new Vector2(330f,58f);
            AddText(root.transform,"BES_HUD_Title","$tag_bes_total_level",18,new Vector2(8f,-5f),new Vector2(110f,24f));
            AddText(root.transform,"BES_HUD_Level","0",28,new Vector2(120f,-2f),new Vector2(65f,34f));
            GameObject barObject=new GameObject("BES_HUD_ProgressBar",typeof(RectTransform),typeof(Image));
            barObject.transform.SetParent(root.transform,false);
            RectTransform bar=barObject.GetComponent<RectTransform>();bar.anchorMin=bar.anchorMax=new Vector2(0f,1f);
            bar.pivot=new Vector2(0f,1f);bar.anchoredPosition=new Vector2(8f,-31f);bar.sizeDelta=new Vector2(270f,14f);
            GameObject fillObject=new GameObject("BES_HUD_ProgressFill",typeof(RectTransform),typeof(Image));
            fillObject.transform.SetParent(barObject.transform,false);
            // The fill stretches over the whole bar with zero offsets; as a horizontal filled
            // image from the left, a fillAmount of 0.5 covers half of it.
            RectTransform fill=fillObject.GetComponent<RectTransform>();fill.anchorMin=Vector2.zero;fill.anchorMax=Vector2.one;fill.offsetMin=fill.offsetMax=Vector2.zero;
            Image image=fillObject.GetComponent<Image>();image.type=Image.Type.Filled;image.fillMethod=Image.FillMethod.Horizontal;
            image.fillOrigin=(int)Image.OriginHorizontal.Left;image.fillAmount=0f;
            AddText(root.transform,"BES_HUD_ProgressText","0.00%",14,new Vector2(282f,-28f),new Vector2(48f,20f));
            GameObject secondary=AddText(root.transform,"BES_HUD_Secondary",string.Empty,10,new Vector2(8f,-47f),new Vector2(150f,14f));
            // Hidden until the controller decides to show the skill average.
            secondary.SetActive(false);
            return root;
        }

        private static GameObject AddText(Transform parent,string name,string text,int size,Vector2 pos,Vector2 dimensions)
        {
            GameObject go=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI));
            go.transform.SetParent(parent,false);
            RectTransform rt=go.GetComponent<RectTransform>();rt.anchorMin=rt.anchorMax=new Vector2(0f,1f);
            rt.pivot=new Vector2(0f,1f);rt.anchoredPosition=pos;rt.sizeDelta=dimensions;
            TextMeshProUGUI label=go.GetComponent<TextMeshProUGUI>();
            // Text starting with '$' is treated as a localization key; other text, like the
            // initial "0", is used as is.
            label.text=text!=null&&text.Length>0&&text[0]=='$'?BesLocalization.Text(text):text;
            label.fontSize=size;
            label.raycastTarget=false;
            return go;
        }

        [HarmonyPatch(typeof(Hud),"Awake")]
        private static class Hud_Awake_Patch
        {
            [HarmonyPostfix]
            private static void Postfix(){TotalLevelHud.Ensure();}
        }
    }
}
