/*
 * Drives the total-level panel built by TotalLevelHud. Bind finds the child texts and fill image
 * by name and tries to apply the game font. Update then decides visibility every frame, retries
 * the font with a growing delay, and every 0.25 s reads a TotalLevelSnapshot, rewriting only the
 * fields whose value or display setting changed since the last refresh. While no external HUD
 * editor is registered, Shift-drag moves the panel and Ctrl-drag scales it, and both are saved to
 * config on release.
 */
using System;
using PellaRen.Compatibility;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PellaRen
{
    internal sealed class TotalLevelHudController:MonoBehaviour,IPointerDownHandler,IDragHandler,IPointerUpHandler
    {
        private RectTransform _root;
        private CanvasGroup _canvasGroup;
        private TMP_Text _title,_level,_progress,_secondary;
        private Image _fill;
        private bool _dragging,_scaling;
        private Vector2 _startPointer,_startPos;
        private float _startScale,_fontRetryAt;
        /// <summary>
        /// _fontRetryDelay starts at 2 s and doubles after each failed retry, up to 30 s.
        /// </summary>
        private float _fontRetryDelay=2f,_nextDataRefreshAt;
        /// <summary>
        /// Start values differ from any real snapshot, so the first refresh writes every field; NaN
        /// never compares equal.
        /// </summary>
        private int _lastWholeLevel=int.MinValue;
        private float _lastProgress=-1f,_lastSecondary=float.NaN;
        private bool _fontBound;
        /// <summary>
        /// Counts font attempts, including the one in Bind; Update stops retrying at 5.
        /// </summary>
        private int _fontAttempts;
        /// <summary>
        /// False until SetVisible first runs, so that first call always applies the alpha and
        /// raycast settings.
        /// </summary>
        private bool _visibilityKnown;
        private bool _lastVisible;
        private bool _lastShowPercent,_lastShowSecondary;

        /// <summary>
        /// Missing children stay null; ValidateContract logs them and Update skips them.
        /// </summary>
        internal void Bind()
        {
            _root=transform as RectTransform;
            _canvasGroup=GetComponent<CanvasGroup>();
            if(_canvasGroup==null)_canvasGroup=gameObject.AddComponent<CanvasGroup>();
            _title=FindText("BES_HUD_Title");
            _level=FindText("BES_HUD_Level");
            _progress=FindText("BES_HUD_ProgressText");
            _secondary=FindText("BES_HUD_Secondary");
            Transform fill=FindRecursive(transform,"BES_HUD_ProgressFill");
            _fill=fill!=null?fill.GetComponent<Image>():null;
            // Forces a left-to-right horizontal fill even if a prefab's image is set up
            // differently.
            if(_fill!=null){
                _fill.type=Image.Type.Filled;
                _fill.fillMethod=Image.FillMethod.Horizontal;
                _fill.fillOrigin=(int)Image.OriginHorizontal.Left;
            }
            ValidateContract();
            _fontAttempts=1;
            _fontBound=TryBindGameFont();
            // If the first attempt fails, Update makes four more attempts, 2, 4, 8 and 16 s after
            // each failure.
            if(!_fontBound)_fontRetryAt=Time.unscaledTime+_fontRetryDelay;
        }

        private TMP_Text FindText(string name){
            Transform t=FindRecursive(transform,name);
            return t!=null?t.GetComponent<TMP_Text>():null;
        }

        /// <summary>
        /// Depth-first search that returns the first match, checking the root itself before its
        /// children in order.
        /// </summary>
        internal static Transform FindRecursive(Transform root,string name){
            if(root==null)return null;
            if(root.name==name)return root;
            for(int i=0;i<root.childCount;i++){
                Transform found=FindRecursive(root.GetChild(i),name);
                if(found!=null)return found;
            }
            return null;
        }

        /// <summary>
        /// Visibility is decided every frame, before the refresh throttle, so the panel hides
        /// without waiting for the next data refresh.
        /// </summary>
        private void Update()
        {
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            Player player=Player.m_localPlayer;
            bool visible=ShouldDisplay(cfg,player);
            SetVisible(visible);
            if(!visible)return;
            if(!_fontBound&&_fontAttempts<5&&Time.unscaledTime>=_fontRetryAt){
                _fontAttempts++;
                _fontBound=TryBindGameFont();
                if(!_fontBound){
                    _fontRetryDelay=Mathf.Min(30f,_fontRetryDelay*2f);
                    _fontRetryAt=Time.unscaledTime+_fontRetryDelay;
                }
            }
            // Nothing below runs more often than every 0.25 s of unscaled time.
            if(Time.unscaledTime<_nextDataRefreshAt)return;
            _nextDataRefreshAt=Time.unscaledTime+0.25f;
            TotalLevelSnapshot data=TotalLevelService.Get(player);
            string title=BesLocalization.Text("$tag_bes_total_level");
            if(_title!=null&&!string.Equals(_title.text,title,StringComparison.Ordinal))_title.text=title;
            if(_level!=null&&_lastWholeLevel!=data.WholeLevel)
                _level.text=data.WholeLevel.ToString();
            // cfg and player are known to be non-null here, since ShouldDisplay returned true.
            bool showPercent=cfg.TotalHudShowPercent.Value;
            if(_progress!=null&&(_lastWholeLevel!=data.WholeLevel||_lastShowPercent!=showPercent||!Mathf.Approximately(_lastProgress,data.Progress01)))
                _progress.text=showPercent?(data.Progress01*100f).ToString("0.00")+"%":string.Empty;
            if(_fill!=null&&!Mathf.Approximately(_lastProgress,data.Progress01))
                _fill.fillAmount=Mathf.Clamp01(data.Progress01);
            // The secondary line needs both the snapshot flag and the config setting.
            bool showSecondary=data.SkillsReworkedPrimary&&cfg.TotalHudShowSkillAverageWithSR.Value;
            if(_secondary!=null){
                // Also compares the live active state, since a prefab may start with the secondary
                // line active while the cached flag is false.
                if(_lastShowSecondary!=showSecondary||_secondary.gameObject.activeSelf!=showSecondary)
                    _secondary.gameObject.SetActive(showSecondary);
                if(showSecondary&&(_lastShowSecondary!=showSecondary||float.IsNaN(_lastSecondary)||!Mathf.Approximately(_lastSecondary,data.SecondarySkillAverage)))
                    _secondary.text=BesLocalization.Format("$tag_bes_skill_average_value",data.SecondarySkillAverage.ToString("0.00"));
            }
            // Stored after every refresh, even when a field is missing, so a change is written
            // once and not repeated.
            _lastWholeLevel=data.WholeLevel;
            _lastProgress=data.Progress01;
            _lastShowPercent=showPercent;
            _lastShowSecondary=showSecondary;
            _lastSecondary=data.SecondarySkillAverage;
        }

        /// <summary>
        /// Hidden when the HUD is off in config or hidden by the user, when the player is missing,
        /// dead, teleporting or waiting to respawn, or while a loading screen shows with alpha
        /// above 0.01 or the teleport progress is active.
        /// </summary>
        internal static bool ShouldDisplay(ExtraSkillsConfig cfg,Player player)
        {
            if(cfg==null||!cfg.TotalHudEnabled.Value||player==null||Hud.instance==null)
                return false;
            if(player.IsDead()||player.IsTeleporting()||Hud.IsUserHidden())
                return false;
            if(Game.instance!=null&&Game.instance.WaitingForRespawn())
                return false;
            Hud hud=Hud.instance;
            if(hud.m_loadingScreen!=null&&hud.m_loadingScreen.gameObject.activeInHierarchy&&hud.m_loadingScreen.alpha>0.01f)
                return false;
            if(hud.m_teleportingProgress!=null&&hud.m_teleportingProgress.activeInHierarchy)
                return false;
            return true;
        }

        /// <summary>
        /// Withdraws the panel from the editor bridge and clears TotalLevelHud's reference however
        /// the object is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            BaoHudEditorBridge.Withdrawn(_root);
            TotalLevelHud.OnRootDestroyed(gameObject);
        }

        /// <summary>
        /// While hidden, blocksRaycasts is off, so the pointer handlers receive no drag events.
        /// </summary>
        private void SetVisible(bool visible)
        {
            if(_canvasGroup==null)return;
            if(_visibilityKnown&&_lastVisible==visible)return;
            _visibilityKnown=true;
            _lastVisible=visible;
            _canvasGroup.alpha=visible?1f:0f;
            _canvasGroup.interactable=visible;
            _canvasGroup.blocksRaycasts=visible;
        }

        private bool TryBindGameFont(){
            return BesGameFontResolver.ApplyToHierarchy(gameObject);
        }

        /// <summary>
        /// Only logs: the title is optional, and the other three are expected.
        /// </summary>
        private void ValidateContract()
        {
            if(_level==null)BesRuntime.Log?.LogWarning("[BES HUD] Missing TMP child 'BES_HUD_Level'.");
            if(_progress==null)BesRuntime.Log?.LogWarning("[BES HUD] Missing TMP child 'BES_HUD_ProgressText'.");
            if(_fill==null)BesRuntime.Log?.LogWarning("[BES HUD] Missing Image child 'BES_HUD_ProgressFill'.");
            if(_title==null)BesRuntime.Log?.LogWarning("[BES HUD] Optional TMP child 'BES_HUD_Title' was not found.");
        }

        /// <summary>
        /// Ignored while BaoHudEditorBridge.IsRegistered, leaving layout to that editor. Shift wins
        /// over Ctrl when both are held; with neither, no mode starts and dragging does nothing.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if(eventData.button!=PointerEventData.InputButton.Left||_root==null||BaoHudEditorBridge.IsRegistered)
                return;
            if(Input.GetKey(KeyCode.LeftShift)||Input.GetKey(KeyCode.RightShift)){
                _dragging=true;_startPointer=eventData.position;_startPos=_root.anchoredPosition;
            }else if(Input.GetKey(KeyCode.LeftControl)||Input.GetKey(KeyCode.RightControl)){
                _scaling=true;_startPointer=eventData.position;_startScale=_root.localScale.x;
            }
        }
        public void OnDrag(PointerEventData eventData)
        {
            ExtraSkillsConfig cfg=BesRuntime.Settings;if(cfg==null||_root==null)return;
            if(_dragging){
                Vector2 delta=eventData.position-_startPointer;
                // The pointer's screen delta is added directly to the start position.
                _root.anchoredPosition=_startPos+delta;
            }else if(_scaling){
                // 250 pixels of horizontal movement change the scale by 1; starting at 1.0,
                // dragging 125 px right gives 1.5. The result is clamped to the same 0.5–2.5 range
                // as ApplyConfigLayout.
                float delta=(eventData.position.x-_startPointer.x)/250f;
                float scale=Mathf.Clamp(_startScale+delta,0.5f,2.5f);
                _root.localScale=Vector3.one*scale;
            }
        }
        public void OnPointerUp(PointerEventData eventData)
        {
            ExtraSkillsConfig cfg=BesRuntime.Settings;
            if(cfg!=null&&_root!=null&&(_dragging||_scaling)){
                // Position and scale are written to config only after a real move or scale, not on
                // a plain click.
                // Read before writing: each write re-applies the layout from the config.
                Vector2 position=_root.anchoredPosition;float scale=_root.localScale.x;
                cfg.TotalHudPositionX.Value=position.x;
                cfg.TotalHudPositionY.Value=position.y;
                cfg.TotalHudScale.Value=scale;
                // A failed save is swallowed; the values are already in config.
                try{BesRuntime.Instance.Config.Save();}catch{}
            }
            // Both modes end on release, whether or not anything was saved.
            _dragging=_scaling=false;
        }
    }
}
