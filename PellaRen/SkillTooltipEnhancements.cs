/*
 * Rewrites skill tooltips in the skills dialog and grows the tooltip panel when the rewritten text
 * no longer fits. After SkillsDialog.Setup, a row's UITooltip text can be replaced with a custom
 * skill's description and get a localized bonus line. The instance ID of each such tooltip is
 * recorded in ManagedTooltips. When a managed tooltip refreshes its text elements, its body text
 * is measured. The body rect, its ancestors up to the tooltip root and the largest frame image are
 * then made taller, and the original sizes are kept in a single snapshot. The snapshot is undone
 * before the next text update, on hide, when its source tooltip is disabled and on dialog setup,
 * so at most one enlarged layout is live at a time.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PellaRen;

internal static class SkillTooltipEnhancements
{
    /// <summary>
    /// Holds the sizeDelta that one rect had before it was enlarged.
    /// </summary>
    private sealed class RectSnapshot
    {
        internal RectTransform? Rect;
        internal Vector2 SizeDelta;
    }

    /// <summary>
    /// Holds every rect grown for one tooltip display. Source lets the OnDisable patch restore only
    /// the layout that belongs to the tooltip being disabled.
    /// </summary>
    private sealed class LayoutSnapshot
    {
        internal UITooltip? Source;
        internal GameObject? Root;
        internal string? BodyText;
        internal readonly List<RectSnapshot> Rects = new();
    }

    /// <summary>
    /// Holds the instance IDs of tooltips whose text this class changed. Only these are ever
    /// resized.
    /// </summary>
    private static readonly HashSet<int> ManagedTooltips = new();
    private static LayoutSnapshot? s_activeLayout;

    /// <summary>
    /// Pairs the i-th skill from GetSkillList with the i-th dialog row. Count is the smaller of the
    /// two, so any extra skills or rows are skipped.
    /// </summary>
    private static void BindSkillTooltips(SkillsDialog? dialog)
    {
        // The previous layout is restored and the IDs are cleared first, so tooltips from an
        // earlier setup are not resized any more.
        RestoreActiveLayout();
        ManagedTooltips.Clear();

        if (dialog == null || dialog.m_elements == null)
            return;

        Player? player = Player.m_localPlayer;
        Skills? skills = player != null ? player.GetSkills() : null;
        List<Skills.Skill>? playerSkills = skills != null ? skills.GetSkillList() : null;
        if (playerSkills is null)
            return;
        int count = Mathf.Min(playerSkills.Count, dialog.m_elements.Count);

        for (int i = 0; i < count; i++)
        {
            Skills.Skill skill = playerSkills[i];
            GameObject element = dialog.m_elements[i];
            if (skill is null || skill.m_info is null || element == null)
                continue;

            UITooltip? tooltip = element.GetComponentInChildren<UITooltip>(true);
            if (tooltip == null)
                continue;

            Skills.SkillType skillType = skill.m_info.m_skill;
            bool hasCustomSkill = BrivovelSkillSystem.TryGetCustomSkill(skillType, out BaseSkill? customSkill) && customSkill != null;
            string? vanillaBonusToken = GetVanillaBonusToken(skillType);

            if (hasCustomSkill)
            {
                // The custom description replaces the vanilla text entirely.
                tooltip.m_text = customSkill!.LocalizedDescription;
            }

            // The bonus line is appended after any custom description. AppendTokenOnce keeps a
            // repeated Setup from stacking the same line twice.
            if (!string.IsNullOrEmpty(vanillaBonusToken))
                tooltip.m_text = AppendTokenOnce(tooltip.m_text, BesLocalization.Text(vanillaBonusToken!));

            if (hasCustomSkill || !string.IsNullOrEmpty(vanillaBonusToken))
                ManagedTooltips.Add(tooltip.GetInstanceID());
        }
    }

    /// <summary>
    /// Appends the token on its own line unless it is already present. For example, "Swords." with
    /// token "X" gives "Swords.\nX". Text that already contains "X" is returned unchanged. A null
    /// or whitespace source gives just "X", and an empty token returns the source, or "" when the
    /// source is null. TrimEnd with an empty array trims trailing whitespace before the newline.
    /// </summary>
    private static string AppendTokenOnce(string source, string token)
    {
        if (string.IsNullOrEmpty(token))
            return source ?? string.Empty;

        if (!string.IsNullOrEmpty(source) && source.IndexOf(token, StringComparison.Ordinal) >= 0)
            return source;

        if (string.IsNullOrWhiteSpace(source))
            return token;

        return source.TrimEnd(Array.Empty<char>()) + "\n" + token;
    }

    /// <summary>
    /// Maps a skill to a bonus-line localization key. The weapon and blocking keys all depend on
    /// one combat setting, while each other skill depends on its own feature toggles. The result is
    /// null when the settings are missing, the skill is unmapped or all of its toggles are off.
    /// </summary>
    private static string? GetVanillaBonusToken(Skills.SkillType type)
    {
        ExtraSkillsConfig? settings = BesRuntime.Settings;
        if (settings == null)
            return null;

        if (settings.CombatIdentitiesEnabled.Value)
        {
            if (type == Skills.SkillType.Swords) return "$tag_bes_skill_bonus_swords";
            if (type == Skills.SkillType.Clubs) return "$tag_bes_skill_bonus_clubs";
            if (type == Skills.SkillType.Axes) return "$tag_bes_skill_bonus_axes";
            if (type == Skills.SkillType.Knives) return "$tag_bes_skill_bonus_knives";
            if (type == Skills.SkillType.Polearms) return "$tag_bes_skill_bonus_polearms";
            if (type == VanillaSkillTypes.Fists) return "$tag_bes_skill_bonus_fists";
            if (type == Skills.SkillType.Spears) return "$tag_bes_skill_bonus_spears";
            if (type == Skills.SkillType.Blocking) return "$tag_bes_skill_bonus_blocking";
            if (type == Skills.SkillType.Crossbows) return "$tag_bes_skill_bonus_crossbows";
            if (type == Skills.SkillType.Bows) return "$tag_bes_skill_bonus_bows";
        }

        if (type == Skills.SkillType.Pickaxes && (settings.MiningBonusEnabled.Value || settings.PickaxeStaminaReductionEnabled.Value || settings.ImprovisedMiningEnabled.Value))
            return "$tag_bes_skill_bonus_pickaxes";

        if (type == Skills.SkillType.Sneak && settings.SneakSpeedBonusEnabled.Value)
            return "$tag_bes_skill_bonus_sneak";

        if (type == Skills.SkillType.WoodCutting && (settings.WoodcuttingBonusEnabled.Value || settings.WoodcuttingVirtualChopEnabled.Value || settings.WoodcuttingSeedReturnEnabled.Value))
            return "$tag_bes_skill_bonus_woodcutting";

        if (type == Skills.SkillType.Farming && settings.FarmingEnhancementsEnabled.Value)
            return "$tag_bes_skill_bonus_farming";

        if (type == Skills.SkillType.Crafting && (settings.CraftingExtraYieldEligibilityFix.Value || settings.MaterialMasteryEnabled.Value))
            return "$tag_bes_skill_bonus_crafting";

        if (type == Skills.SkillType.Cooking && settings.KitchenMasteryEnabled.Value)
            return "$tag_bes_skill_bonus_cooking";

        return null;
    }

    private static void TryApplyDynamicHeight(UITooltip? source)
    {
        // Only the tooltip currently being shown, and only one that was rewritten, is resized.
        if (source == null || UITooltip.m_current != source)
            return;

        if (!ManagedTooltips.Contains(source.GetInstanceID()))
            return;

        GameObject? root = UITooltip.m_tooltip;
        if (root == null || !root.activeSelf)
            return;

        Transform? textTransform = Utils.FindChild(root.transform, "Text");
        TMP_Text? body = textTransform != null ? textTransform.GetComponent<TMP_Text>() : null;
        if (body == null || body.rectTransform == null || string.IsNullOrEmpty(body.text))
            return;

        RectTransform bodyRect = body.rectTransform;
        // Width fallbacks: the laid-out width, then sizeDelta.x, then 250, so measuring never uses
        // a near-zero width.
        float fixedWidth = bodyRect.rect.width;
        if (fixedWidth <= 1f) fixedWidth = bodyRect.sizeDelta.x;
        if (fixedWidth <= 1f) fixedWidth = 250f;

        float currentHeight = bodyRect.rect.height;
        if (currentHeight <= 1f) currentHeight = Mathf.Max(1f, bodyRect.sizeDelta.y);

        // With the width fixed and a very large height bound, the preferred height is the height
        // the text needs. For example, a current height of 120 and a preferred height of 158.4
        // give ceil 159, so extra is 39, plus 6 makes 45. An extra of 1 or less leaves the layout
        // alone.
        float preferredHeight = Mathf.Ceil(body.GetPreferredValues(body.text, fixedWidth, 10000f).y);
        float extra = preferredHeight - currentHeight;
        if (extra <= 1f)
            return;

        // Reserve a small safety margin.
        extra += 6f;

        LayoutSnapshot snapshot = new()
        {
            Source = source,
            Root = root,
            BodyText = body.text
        };

        HashSet<int> captured = new();
        // Walks from the body rect up to the tooltip root inclusive, growing each RectTransform by
        // the same extra. The captured set stops a rect from growing twice if the background image
        // is also an ancestor.
        Transform? walker = bodyRect.transform;
        while (walker != null)
        {
            if (walker is RectTransform rectWalker)
                CaptureAndGrow(snapshot, captured, rectWalker, extra);

            if (walker == root.transform)
                break;

            walker = walker.parent;
        }

        // The frame image is often not an ancestor of the text, so it is found and grown
        // separately.
        RectTransform? backgroundRect = FindLargestBackgroundRect(root, bodyRect);
        if (backgroundRect != null)
            CaptureAndGrow(snapshot, captured, backgroundRect, extra);

        // Becomes the one layout that RestoreActiveLayout will undo.
        if (snapshot.Rects.Count > 0)
            s_activeLayout = snapshot;
    }

    /// <summary>
    /// Picks the largest-area Image that is at least 75% as wide as the body. For a 250-wide body
    /// the threshold is 187.5. Height is floored at 1, so zero-height images still compete by width
    /// alone.
    /// </summary>
    private static RectTransform? FindLargestBackgroundRect(GameObject root, RectTransform bodyRect)
    {
        Image[] images = root.GetComponentsInChildren<Image>(true);
        RectTransform? best = null;
        float bestArea = 0f;
        float desiredWidth = Mathf.Max(1f, bodyRect.rect.width);

        for (int i = 0; i < images.Length; i++)
        {
            Image image = images[i];
            if (image == null || image.rectTransform == null)
                continue;

            RectTransform rect = image.rectTransform;
            float width = Mathf.Abs(rect.rect.width);
            float height = Mathf.Abs(rect.rect.height);

            // The vanilla tooltip frame is much wider than the title/body text column.
            if (width < desiredWidth * 0.75f)
                continue;

            float area = width * Mathf.Max(1f, height);
            if (area > bestArea)
            {
                bestArea = area;
                best = rect;
            }
        }

        return best;
    }

    /// <summary>
    /// The original size is recorded before it is changed, so a restore returns the exact prior
    /// value. Only sizeDelta.y grows.
    /// </summary>
    private static void CaptureAndGrow(LayoutSnapshot snapshot, HashSet<int> captured, RectTransform rect, float extra)
    {
        if (snapshot is null || rect == null)
            return;

        int id = rect.GetInstanceID();
        if (!captured.Add(id))
            return;

        snapshot.Rects.Add(new RectSnapshot
        {
            Rect = rect,
            SizeDelta = rect.sizeDelta
        });

        Vector2 newSize = rect.sizeDelta;
        newSize.y += extra;
        rect.sizeDelta = newSize;
    }

    /// <summary>
    /// The field is cleared before restoring, so a second call does nothing. Rects are restored in
    /// reverse capture order, and each inside its own try so one failure does not skip the rest.
    /// </summary>
    private static void RestoreActiveLayout()
    {
        LayoutSnapshot? snapshot = s_activeLayout;
        s_activeLayout = null;
        if (snapshot is null)
            return;

        for (int i = snapshot.Rects.Count - 1; i >= 0; i--)
        {
            RectSnapshot rect = snapshot.Rects[i];
            if (rect == null || rect.Rect == null)
                continue;

            try
            {
                rect.Rect.sizeDelta = rect.SizeDelta;
            }
            catch
            {
            }
        }
    }

    [HarmonyPatch(typeof(SkillsDialog), nameof(SkillsDialog.Setup))]
    private static class SkillsDialog_Setup_Patch
    {
        /// <summary>
        /// Priority.Last runs this after other Setup postfixes, so it sees the text they set.
        /// </summary>
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(SkillsDialog __instance)
        {
            BindSkillTooltips(__instance);
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.UpdateTextElements))]
    private static class UITooltip_UpdateTextElements_Patch
    {
        /// <summary>
        /// Priority.First puts the original sizes back before vanilla recomputes the tooltip, so
        /// the postfix measures from unenlarged rects and extra does not accumulate across updates.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            RestoreActiveLayout();
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UITooltip __instance)
        {
            TryApplyDynamicHeight(__instance);
        }
    }

    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.HideTooltip))]
    private static class UITooltip_HideTooltip_Patch
    {
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void Prefix()
        {
            RestoreActiveLayout();
        }
    }

    /// <summary>
    /// Restores only when the disabled tooltip is the source of the active layout.
    /// </summary>
    [HarmonyPatch(typeof(UITooltip), nameof(UITooltip.OnDisable))]
    private static class UITooltip_OnDisable_Patch
    {
        [HarmonyPostfix]
        private static void Postfix(UITooltip __instance)
        {
            if (s_activeLayout != null && s_activeLayout.Source == __instance)
                RestoreActiveLayout();
        }
    }
}
