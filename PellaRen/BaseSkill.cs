/*
 * Base for each custom skill. The constructor throws on an id of zero or less or a null key, picks
 * an icon from the loaded skill icons, and registers the instance with BrivovelSkillSystem, which
 * sets SkillType from the id. The remaining members derive localization tokens and display names
 * from InternalKey.
 */
using Debug = UnityEngine.Debug;

namespace PellaRen;

public abstract class BaseSkill
{
    public readonly int FixedSkillId;
    public readonly string InternalKey;

    public Skills.SkillType SkillType { get; internal set; } = Skills.SkillType.None;

    private Sprite _icon;
    private readonly string _iconAssetName;

    protected BaseSkill(int fixedSkillId, string internalKey, string iconAssetName)
    {
        if (fixedSkillId <= 0) throw new ArgumentOutOfRangeException(nameof(fixedSkillId), "Skill ID must be greater than 0.");
        FixedSkillId = fixedSkillId;
        InternalKey = internalKey ?? throw new ArgumentNullException(nameof(internalKey));
        _iconAssetName = iconAssetName ?? "";

        if (!string.IsNullOrEmpty(_iconAssetName))
        {
            // An icon that is not loaded yet can be supplied later through SetIcon; until one
            // exists, Icon returns the placeholder.
            _icon = ModResourceLoader.skillIcons.Find(x => x.name == _iconAssetName);
        }

        try { BrivovelSkillSystem.RegisterSkill(this); }
        catch (Exception ex) { Debug.LogWarning($"[PellaRen] Failed to auto-register skill '{InternalKey}': {ex}"); }
    }

    public void SetIcon(Sprite icon) { if (icon != null) _icon = icon; }

    public Sprite Icon => _icon != null ? _icon : BrivovelIconUtil.Placeholder;

    public string IconAssetName => _iconAssetName;

    /// <summary>
    /// For the key arcanaskill this gives $tag_skill_arcanaskill_bal, and DescToken appends
    /// _description to it.
    /// </summary>
    public string NameToken => "$tag_skill_" + InternalKey + "_bal";
    public string DescToken => "$tag_skill_" + InternalKey + "_bal_description";
    public string SkillNameEnglish => BesLocalization.English(NameToken, InternalKey);
    public string DescriptionEnglish => BesLocalization.English(DescToken, string.Empty);
    public string LocalizedName => BesLocalization.Text(NameToken);
    public string LocalizedDescription => BesLocalization.Text(DescToken);
}
