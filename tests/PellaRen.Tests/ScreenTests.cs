/*
 * Checks what the plug-in puts on screen and registers: the total level panel on the HUD, skill
 * tooltip text, the placeholder icon used without an asset bundle, its item prefabs, and the
 * bridges to other plug-ins. The panel is looked up by name under GameHost.Hud on each read, and
 * Time.Step lets its timed refresh and fades run before the assertions. Shared changes, an added
 * prefab, held keys or an extra plug-in entry, are undone in finally blocks.
 */
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PellaRen.Compatibility;
using PellaRenExample;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

namespace PellaRen.Tests
{
    /// <summary>The total level HUD, skill tooltips, assets and the compatibility bridges.</summary>
    [Collection("Plugin")]
    public sealed class ScreenTests
    {
        private readonly PluginFixture _fixture;
        private readonly Player _player;

        public ScreenTests(PluginFixture fixture)
        {
            _fixture = fixture;
            _player = World.Fresh();
        }

        private static Transform Panel => Utils.FindChild(GameHost.Hud.transform, "BES_TotalLevelHUD_Runtime");
        private static string Text(string name) => Utils.FindChild(Panel, name).GetComponent<TMP_Text>().text;

        [Fact]
        public void Hud_ShowsTheTotalLevel_AndFollowsXp()
        {
            Assert.NotNull(Panel);
            int count = _player.GetSkills().m_skills.Count;
            World.Skill(_player, 15001).m_level = count * 2f;
            Time.Step(1f);
            Assert.Equal("Total Level", Text("BES_HUD_Title"));
            // One skill at twice the skill count shows 2, consistent with the summed levels
            // divided by the count; 0.00% because the sum is an exact multiple.
            Assert.Equal("2", Text("BES_HUD_Level"));
            Assert.Equal("0.00%", Text("BES_HUD_ProgressText"));
            Assert.Equal(1f, Panel.GetComponent<CanvasGroup>().alpha);

            World.Skill(_player, 15002).m_level = count / 4f - 1f;
            // count/4 is the cost of the next level from count/4 - 1, so the sum reaches 2.25
            // times the count and the panel shows 25%.
            SkillXpRouter.Raise(_player, (Skills.SkillType)15002, count / 4f);
            Time.Step(0.3f);
            Assert.Equal("25.00%", Text("BES_HUD_ProgressText"));
            Assert.Equal(0.25f, Utils.FindChild(Panel, "BES_HUD_ProgressFill").GetComponent<Image>().fillAmount, 3);

            BesRuntime.Settings.TotalHudEnabled.Value = false;
            Time.Step(0.3f);
            // Turning the panel off fades its CanvasGroup to 0; the panel itself is still found.
            Assert.Equal(0f, Panel.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void Hud_ShiftDragMoves_CtrlDragScales_AndReleaseSavesTheConfig()
        {
            TotalLevelHudController hud = Panel.GetComponent<TotalLevelHudController>();
            RectTransform rect = (RectTransform)Panel;
            // Shift held during the drag selects moving; the keys are cleared in finally so no key
            // stays held for later tests.
            Input.Held.Add(KeyCode.LeftShift);
            try
            {
                hud.OnPointerDown(new PointerEventData { position = new Vector2(100f, 100f) });
                hud.OnDrag(new PointerEventData { position = new Vector2(150f, 80f) });
                hud.OnPointerUp(new PointerEventData { position = new Vector2(150f, 80f) });
            }
            finally { Input.Held.Clear(); }
            // The pointer moved by (50, -20); release wrote the new position both to the setting
            // and to the config file.
            Assert.Equal(new Vector2(80f, -180f), rect.anchoredPosition);
            Assert.Equal(80f, BesRuntime.Settings.TotalHudPositionX.Value);
            Assert.Contains("Position Y = -180", File.ReadAllText(_fixture.ConfigFile));

            Input.Held.Add(KeyCode.RightControl);
            try
            {
                hud.OnPointerDown(new PointerEventData { position = new Vector2(0f, 0f) });
                hud.OnDrag(new PointerEventData { position = new Vector2(1000f, 0f) });
                hud.OnPointerUp(new PointerEventData());
            }
            finally { Input.Held.Clear(); }
            // A 1000-pixel drag asks for far more, but the scale stops at 2.5, the same bound the
            // Scale setting is clamped to at start.
            Assert.Equal(2.5f, BesRuntime.Settings.TotalHudScale.Value);
            Assert.Equal(2.5f, rect.localScale.x);

            // A plain drag moves nothing.
            hud.OnPointerDown(new PointerEventData { position = new Vector2(0f, 0f) });
            hud.OnDrag(new PointerEventData { position = new Vector2(300f, 300f) });
            Assert.Equal(new Vector2(80f, -180f), rect.anchoredPosition);
        }

        [Fact]
        public void Tooltips_CarryTheBonusLineOrTheDescription_AndTheFrameGrowsToFit()
        {
            SkillsDialog dialog = World.Spawn("SkillsDialog", Vector3.zero, typeof(RectTransform), typeof(SkillsDialog)).GetComponent<SkillsDialog>();
            dialog.Setup(_player);
            // Tooltips are matched to skills by index: the element at the skill's place in
            // GetSkillList.
            UITooltip Tip(Skills.SkillType type) =>
                dialog.m_elements[_player.GetSkills().GetSkillList().FindIndex(s => s.m_info.m_skill == type)].GetComponent<UITooltip>();

            // Sneak keeps its description key and gains a bonus line, Run keeps the bare key, and
            // skill 15004 shows its registered description.
            Assert.EndsWith("\nSkill bonus: faster crouch movement.", Tip(Skills.SkillType.Sneak).m_text);
            Assert.StartsWith("$skill_sneak_description", Tip(Skills.SkillType.Sneak).m_text);
            Assert.Equal(BrivovelSkillSystem.Registered[(Skills.SkillType)15004].LocalizedDescription, Tip((Skills.SkillType)15004).m_text);
            Assert.Equal("$skill_run_description", Tip(Skills.SkillType.Run).m_text);

            UITooltip exploration = Tip((Skills.SkillType)15004);
            // Showing the tooltip fills the shared frame, whose height grows past 120 for the long
            // text and returns to 120 once hidden.
            exploration.UpdateTextElements();
            RectTransform frame = (RectTransform)UITooltip.m_tooltip.transform;
            Assert.Equal(BrivovelSkillSystem.Registered[(Skills.SkillType)15004].LocalizedDescription, Utils.FindChild(frame, "Text").GetComponent<TMP_Text>().text);
            Assert.True(frame.sizeDelta.y > 120f);
            UITooltip.HideTooltip();
            Assert.Equal(120f, frame.sizeDelta.y);
        }

        [Fact]
        public void Assets_WithoutABundle_UseThePlaceholderIcon_AndRegisterNothingTwice()
        {
            // The start log reports the missing bundle, and every registered skill and the skill
            // definition share one 1-pixel sprite.
            Assert.Contains("AssetBundle not found", _fixture.StartLog);
            Sprite placeholder = BrivovelIconUtil.Placeholder;
            Assert.Equal(1, placeholder.texture.width);
            Assert.All(BrivovelSkillSystem.Registered.Values, s => Assert.Same(placeholder, s.Icon));
            Assert.Same(placeholder, _player.GetSkills().GetSkillDef((Skills.SkillType)15001).m_icon);

            GameObject item = new GameObject("BES_TestItem");
            BesRuntime.ModResourceLoader.itemPrefabs.Add(item);
            try
            {
                ObjectDB db = World.Spawn("ObjectDB", Vector3.zero, typeof(ObjectDB)).GetComponent<ObjectDB>();
                ObjectDB copy = World.Spawn("ObjectDB", Vector3.zero, typeof(ObjectDB)).GetComponent<ObjectDB>();
                // Copying one ObjectDB into another must leave the test item once, and the
                // ZNetScene below likewise gets one entry.
                copy.CopyOtherDB(db);
                Assert.Single(copy.m_items, i => i.name == "BES_TestItem");
                ZNetScene scene = World.Spawn("_ZNetScene", Vector3.zero, typeof(ZNetScene)).GetComponent<ZNetScene>();
                BesRuntime.ModResourceLoader.AddPrefabsToZnetScene(scene);
                Assert.Single(scene.m_prefabs, p => p.name == "BES_TestItem");
            }
            finally { BesRuntime.ModResourceLoader.itemPrefabs.Remove(item); }
        }

        [Fact]
        public void Bridges_AreInactiveAlone_AndDualMasteryTurnsOnWhenItsPluginIsLoaded()
        {
            Assert.False(SkillsReworkedCompat.IsActive);
            // No skill type, across every enum value, is managed while the bridge is inactive.
            Assert.DoesNotContain(System.Enum.GetValues(typeof(Skills.SkillType)).Cast<Skills.SkillType>(), SkillsReworkedCompat.IsManaged);
            Assert.False(DualMasteryCompat.IsActive);

            // Registering the plug-in's GUID and reloading the JSON turns the bridge on, adds its
            // English skill name and shows it in the bes.compat output.
            Chainloader.PluginInfos[DualMasteryCompat.PluginGuid] = new PluginInfo { Metadata = new BepInPlugin(DualMasteryCompat.PluginGuid, "BrivovelDualMastery", "1.0.0") };
            try
            {
                BesRuntime.JsonLoader.loadJson();
                Assert.True(DualMasteryCompat.IsActive);
                Assert.Equal("Dual Mastery", BrivovelTranslator.getLanguage("English")["skill_874298"]);
                Assert.Contains("DualMastery: True", World.Console("bes.compat"));
            }
            finally
            {
                Chainloader.PluginInfos.Remove(DualMasteryCompat.PluginGuid);
                // Removing the entry and reloading again leaves the bridge off for later tests.
                BesRuntime.JsonLoader.loadJson();
            }
        }
    }
}
