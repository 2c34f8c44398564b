// Stand-in for the survival game's own classes (global namespace): the plain pieces of the game
// that the plug-in patches and reads. Each method does the small real work that the plug-in's
// jobs need, computed from its input; the world, networking and rendering are not modelled.
// Patched methods are declared on the type the patches name and are kept from inlining.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Game-side classes reduced to fields and short methods. Singletons such as ZNet, ZNetScene,
/// ObjectDB, Hud and Console are set only in their own Awake, so each stays null until that
/// component wakes. Per-object network data sits in a ZDO held by ZNetView, which Pickable and
/// Tameable read and write. Save data passes through ZPackage and must be read back in the same
/// order and with the same types it was written.
/// </summary>
public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (unlike string.GetHashCode).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int hash = 23;
            foreach (char c in str) hash = hash * 31 + c;
            return hash;
        }
    }
}

public static class Utils
{
    public static Transform FindChild(Transform aParent, string aName)
    {
        for (int i = 0; i < aParent.childCount; i++)
        {
            Transform child = aParent.GetChild(i);
            if (child.gameObject.name == aName) return child;
            Transform found = FindChild(child, aName);
            if (found != null) return found;
        }
        return null;
    }

    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? name.Substring(0, clone) : name;
    }

    /// <summary>0 at or below l, 1 at or above h, linear between.</summary>
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));
}

/// <summary>
/// Values are kept as boxed objects in a list rather than written to a byte stream as the game's
/// package does, so reading a different type from the one written at that position throws an
/// InvalidCastException here.
/// </summary>
public class ZPackage
{
    private readonly List<object> _items = new List<object>();
    private int _read;

    public void Write(int data) => _items.Add(data);
    public void Write(float data) => _items.Add(data);
    public void Write(string data) => _items.Add(data ?? "");
    public int ReadInt() => (int)_items[_read++];
    public float ReadSingle() => (float)_items[_read++];
    public string ReadString() => (string)_items[_read++];
}

public class ZDO
{
    private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
    private readonly Dictionary<int, long> _longs = new Dictionary<int, long>();

    public void Set(int hash, float value) => _floats[hash] = value;
    public void Set(int hash, long value) => _longs[hash] = value;
    public float GetFloat(int hash, float defaultValue = 0f) => _floats.TryGetValue(hash, out float v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => _longs.TryGetValue(hash, out long v) ? v : defaultValue;

    internal ZDO Copy()
    {
        ZDO copy = new ZDO();
        foreach (KeyValuePair<int, float> pair in _floats) copy._floats[pair.Key] = pair.Value;
        foreach (KeyValuePair<int, long> pair in _longs) copy._longs[pair.Key] = pair.Value;
        return copy;
    }
}

public static class ZDOVars
{
    public static int s_tameTimeLeft = "TameTimeLeft".GetStableHashCode();
    public static int s_pickedTime = "picked_time".GetStableHashCode();
}

public class ZNetView : MonoBehaviour
{
    private ZDO _zdo = new ZDO();
    /// <summary>A copy of a prefab wakes with a record of its own, holding the prefab's data.</summary>
    private void Awake() => _zdo = _zdo.Copy();
    public ZDO GetZDO() => _zdo;
    /// <summary>
    /// Both checks always give true in this stub. In the game, validity depends on the view holding
    /// a live record, and ownership depends on which peer owns that record, so either can be false
    /// there.
    /// </summary>
    public bool IsValid() => true;
    public bool IsOwner() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance { get; private set; }
    /// <summary>The world clock; the host moves it.</summary>
    public DateTime m_time = new DateTime(2026, 1, 1);
    public bool m_dedicated;

    private void Awake() => instance = this;
    public DateTime GetTime() => m_time;
    public bool IsDedicated() => m_dedicated;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance { get; private set; }
    public List<GameObject> m_prefabs = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance { get; private set; }
    public List<GameObject> m_items = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other) => m_items = new List<GameObject>(other.m_items);

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(p => p != null && p.name == name);
}

public class Game : MonoBehaviour
{
    public static Game instance { get; private set; }
    public bool m_waitingForRespawn;
    private void Awake() => instance = this;
    public bool WaitingForRespawn() => m_waitingForRespawn;
}

public class EnvMan : MonoBehaviour
{
    public static EnvMan instance { get; private set; }
    public Vector3 m_windDir = new Vector3(0f, 0f, 1f);
    private void Awake() => instance = this;
    public Vector3 GetWindDir() => m_windDir;
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { Meadows = 1 }
}

public class Localization
{
    private static Localization s_instance;
    private readonly Dictionary<string, string> _words = new Dictionary<string, string>();
    private string _language = "English";

    public static Localization instance => s_instance ??= new Localization();

    public string GetSelectedLanguage() => _language;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupLanguage(string language)
    {
        _language = language;
        _words.Clear();
        return LoadCSV(language);
    }

    /// <summary>The game's own word tables are not shipped; nothing is read.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool LoadCSV(string language) => true;

    public void AddWord(string key, string text) => _words[key] = text;

    /// <summary>Replaces each known $word in the text.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        int i = 0;
        while (i < text.Length)
        {
            if (text[i] != '$') { sb.Append(text[i++]); continue; }
            int end = i + 1;
            while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
            string key = text.Substring(i + 1, end - i - 1);
            sb.Append(_words.TryGetValue(key, out string word) ? word : text.Substring(i, end - i));
            i = end;
        }
        return sb.ToString();
    }
}

public class FejdStartup : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupGui() => Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1 }
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public class ConsoleCommand
    {
        private readonly ConsoleEvent _action;

        public ConsoleCommand(string command, string description, ConsoleEvent action)
        {
            _action = action;
            commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => _action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;
        public string this[int i] => Args[i];
    }

    /// <summary>
    /// Prints to the process's standard output in this stub, whereas the game adds the line to its
    /// in-game console window. System.Console is spelled out because the Console class below hides
    /// that name in the global namespace.
    /// </summary>
    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Runs a typed line: its first word names the command, the words are its arguments.</summary>
    public void TryRunCommand(string text)
    {
        ConsoleEventArgs args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString("Unknown command: " + args[0]);
    }
}

public class Console : Terminal
{
    public static Console instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public void Print(string text) => AddString(text);
}

public class Hud : MonoBehaviour
{
    public static Hud instance { get; private set; }
    public static bool s_userHidden;
    public CanvasGroup m_loadingScreen;
    public GameObject m_teleportingProgress;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_loadingScreen = new GameObject("LoadingScreen", typeof(RectTransform), typeof(CanvasGroup)).GetComponent<CanvasGroup>();
        m_loadingScreen.transform.SetParent(transform, false);
        m_loadingScreen.alpha = 0f;
        m_teleportingProgress = new GameObject("teleporting", typeof(RectTransform));
        m_teleportingProgress.transform.SetParent(transform, false);
        m_teleportingProgress.SetActive(false);
    }

    public static bool IsUserHidden() => s_userHidden;
}

public class UITooltip : MonoBehaviour
{
    public static UITooltip m_current;
    public static GameObject m_tooltip;
    public string m_text = "";

    /// <summary>Opens the shared tooltip frame (with its "Text" child) and shows this element's text.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateTextElements()
    {
        if (m_tooltip == null)
        {
            m_tooltip = new GameObject("Tooltip", typeof(RectTransform), typeof(Image));
            RectTransform frame = (RectTransform)m_tooltip.transform;
            frame.sizeDelta = new Vector2(300f, 120f);
            GameObject text = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            text.transform.SetParent(frame, false);
            ((RectTransform)text.transform).sizeDelta = new Vector2(260f, 40f);
        }
        m_current = this;
        m_tooltip.SetActive(true);
        Transform textChild = Utils.FindChild(m_tooltip.transform, "Text");
        if (textChild != null) textChild.GetComponent<TMP_Text>().text = Localization.instance.Localize(m_text);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void HideTooltip()
    {
        if (m_tooltip != null) m_tooltip.SetActive(false);
        m_current = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (m_current == this) HideTooltip();
    }
}

public class SkillsDialog : MonoBehaviour
{
    public List<GameObject> m_elements = new List<GameObject>();

    /// <summary>One element per skill of the player's list, in order, each with its tooltip.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Player player)
    {
        foreach (GameObject old in m_elements) UnityEngine.Object.Destroy(old);
        m_elements.Clear();
        foreach (Skills.Skill skill in player.GetSkills().GetSkillList())
        {
            GameObject element = new GameObject("SkillElement", typeof(RectTransform), typeof(UITooltip));
            element.transform.SetParent(transform, false);
            element.GetComponent<UITooltip>().m_text = skill.m_info.m_description;
            m_elements.Add(element);
        }
    }
}

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Dodge = 108, Ride = 110, All = 999
    }

    public class SkillDef
    {
        public SkillType m_skill = SkillType.Swords;
        public Sprite m_icon;
        public string m_description = "";
        public float m_increseStep = 1f;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        public float m_accumulator;

        public Skill(SkillDef info) { m_info = info; }

        /// <summary>The XP that the next level needs: one more for each level already reached.</summary>
        public float GetNextLevelRequirement() => 1f + m_level;

        public float GetLevelPercentage() => m_level >= 100f ? 0f : Mathf.Clamp01(m_accumulator / GetNextLevelRequirement());

        /// <summary>Adds XP; returns true when a level was gained.</summary>
        public bool Raise(float factor)
        {
            if (m_level >= 100f) return false;
            m_accumulator += m_info.m_increseStep * factor;
            bool leveled = false;
            while (m_level < 100f && m_accumulator >= GetNextLevelRequirement())
            {
                m_accumulator -= GetNextLevelRequirement();
                m_level = Mathf.Min(100f, m_level + 1f);
                leveled = true;
            }
            if (m_level >= 100f) m_accumulator = 0f;
            return leveled;
        }
    }

    public List<SkillDef> m_skills = new List<SkillDef>();
    public Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    public Player m_player;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_player = GetComponent<Player>();
        foreach (SkillType type in Enum.GetValues(typeof(SkillType)))
            if (type != SkillType.None && type != SkillType.All) m_skills.Add(new SkillDef { m_skill = type, m_description = "$skill_" + type.ToString().ToLowerInvariant() + "_description" });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RaiseSkill(SkillType skillType, float factor = 1f)
    {
        if (skillType == SkillType.None) return;
        Skill skill = GetSkill(skillType);
        if (skill == null || !skill.Raise(factor)) return;
        if (m_player != null)
            m_player.Message(MessageHud.MessageType.TopLeft, "$msg_skillup $skill_" + skillType.ToString().ToLowerInvariant() + ": " + (int)skill.m_level, 0, skill.m_info.m_icon, false);
    }

    public float GetSkillLevel(SkillType skillType) => skillType == SkillType.None ? 0f : GetSkill(skillType)?.m_level ?? 0f;

    public Skill GetSkill(SkillType skillType)
    {
        if (m_skillData.TryGetValue(skillType, out Skill skill) && skill != null) return skill;
        SkillDef def = GetSkillDef(skillType);
        if (def == null) return null;
        skill = new Skill(def);
        m_skillData[skillType] = skill;
        return skill;
    }

    public SkillDef GetSkillDef(SkillType type) => m_skills.Find(d => d != null && d.m_skill == type);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<Skill> GetSkillList() => m_skillData.Values.Where(s => s != null).ToList();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsSkillValid(SkillType type) => Enum.IsDefined(typeof(SkillType), type);

    /// <summary>The death penalty: every skill loses that fraction of its level and its progress.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LowerAllSkills(float factor)
    {
        foreach (Skill skill in m_skillData.Values)
        {
            if (skill == null) continue;
            skill.m_level -= skill.m_level * factor;
            skill.m_accumulator = 0f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ResetSkill(SkillType skillType) => m_skillData.Remove(skillType);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(2);
        pkg.Write(m_skillData.Count);
        foreach (Skill skill in m_skillData.Values)
        {
            pkg.Write((int)skill.m_info.m_skill);
            pkg.Write(skill.m_level);
            pkg.Write(skill.m_accumulator);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        pkg.ReadInt();
        int count = pkg.ReadInt();
        m_skillData.Clear();
        for (int i = 0; i < count; i++)
        {
            SkillType type = (SkillType)pkg.ReadInt();
            float level = pkg.ReadSingle();
            float accumulator = pkg.ReadSingle();
            if (!IsSkillValid(type)) continue;
            Skill skill = GetSkill(type);
            if (skill == null) continue;
            skill.m_level = level;
            skill.m_accumulator = accumulator;
        }
    }
}

public class HitData
{
    public enum HitType { Undefined, EnemyHit, Fall, Drowning, EdgeOfWorld, Self, Boat }

    public class DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        /// <summary>What hurts a creature: all but the tool damages (chop, pickaxe).</summary>
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier; m_chop *= multiplier;
            m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier; m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }
    }

    public DamageTypes m_damage = new DamageTypes();
    public HitType m_hitType;
    public Skills.SkillType m_skill;
    public float m_skillLevel;
    public float m_staggerMultiplier = 1f;
    public float m_backstabBonus = 1f;
    public bool m_secondary;
    public float m_pushForce;
    public Vector3 m_dir;
    private Character m_attacker;

    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
    public bool HaveAttacker() => m_attacker != null;
}

public class SEMan
{
    // No status effects are modelled, so each multiplier passes through unchanged.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyHealthRegen(ref float regenMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyStaminaRegen(ref float staminaMultiplier) { }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ModifyEitrRegen(ref float eitrMultiplier) { }
}

public class Character : MonoBehaviour
{
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public float m_stamina = 50f;
    public float m_eitr;
    public float m_crouchSpeed = 2f;
    public Vector3 m_moveDir;
    public Vector3 m_lookDir = new Vector3(0f, 0f, 1f);
    public bool m_crouching;
    public bool m_onGround = true;
    public bool m_tamed;
    public bool m_attached;
    public Ship m_standingOnShip;
    /// <summary>Stagger builds up until it passes this fraction of max health.</summary>
    public float m_staggerDamageFactor = 0.4f;
    public float m_staggerDamage;
    public bool m_staggering;
    protected SEMan m_seman;

    protected virtual void Awake() => m_seman = new SEMan();

    public virtual Skills GetSkills() => null;
    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public virtual float GetStamina() => m_stamina;
    public virtual void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public virtual float GetMaxStamina() => 100f;
    public virtual float GetEitr() => m_eitr;
    public Vector3 GetLookDir() => m_lookDir;
    public Ship GetStandingOnShip() => m_standingOnShip;
    public virtual bool InCutscene() => false;
    public virtual bool IsAttached() => m_attached;
    public bool IsCrouching() => m_crouching;
    public bool IsDead() => m_health <= 0f;
    public bool IsOnGround() => m_onGround;
    public bool IsStaggering() => m_staggering;
    public bool IsTamed() => m_tamed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStaggerDamage(float damage, Vector3 forceDirection)
    {
        m_staggerDamage += damage;
        if (m_staggerDamage < m_maxHealth * m_staggerDamageFactor) return;
        m_staggerDamage = 0f;
        m_staggering = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead()) return;
        if (this is Humanoid humanoid && humanoid.m_blocking && humanoid.BlockAttack(hit, hit.GetAttacker())) return;
        float stagger = (hit.m_damage.m_damage + hit.m_damage.m_blunt + hit.m_damage.m_slash + hit.m_damage.m_pierce + hit.m_damage.m_lightning) * hit.m_staggerMultiplier;
        ApplyDamage(hit, true, true);
        AddStaggerDamage(stagger, hit.m_dir);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects)
    {
        m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory();
    public ItemDrop.ItemData m_rightItem;
    public bool m_blocking;
    public float m_blockStaminaDrain = 10f;

    public Inventory GetInventory() => m_inventory;
    public ItemDrop.ItemData GetCurrentWeapon() => m_rightItem;

    /// <summary>A block costs m_blockStaminaDrain stamina; with too little stamina it fails.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        if (m_stamina < m_blockStaminaDrain) return false;
        UseStamina(m_blockStaminaDrain);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public HashSet<Heightmap.Biome> m_knownBiome = new HashSet<Heightmap.Biome>();
    public HashSet<string> m_knownLocations = new HashSet<string>();
    public List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();
    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    public float m_staminaRegen = 5f;
    public float m_healthRegen = 1f;
    public float m_eitrRegen = 2f;
    public bool m_sleeping;
    public bool m_riding;
    public bool m_teleporting;
    public bool m_intro;
    public Ship m_controlledShip;
    public string m_lastMessage;
    private Skills m_skills;

    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
    }

    private void OnDestroy() => s_players.Remove(this);

    public override Skills GetSkills() => m_skills;

    public static Player GetClosestPlayer(Vector3 point, float maxRange)
    {
        Player best = null;
        float bestDistance = maxRange;
        foreach (Player p in s_players)
        {
            if (p == null) continue;
            float d = (p.transform.position - point).magnitude;
            if (d <= bestDistance) { best = p; bestDistance = d; }
        }
        return best;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount, Sprite icon, bool flag)
    {
        m_lastMessage = msg;
        // Only records the text and prints it to standard output, ignoring the type, amount, icon
        // and flag arguments; the game shows the message on its HUD instead.
        System.Console.WriteLine("[Message] " + Localization.instance.Localize(msg));
    }

    /// <summary>At most three foods at once, and not one already being eaten.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EatFood(ItemDrop.ItemData item)
    {
        if (m_foods.Count >= 3 || m_foods.Any(f => f.m_shared.m_name == item.m_shared.m_name)) return false;
        m_foods.Add(item);
        m_health += item.m_shared.m_food;
        m_stamina += item.m_shared.m_foodStamina;
        m_eitr += item.m_shared.m_foodEitr;
        return true;
    }

    /// <summary>The base values plus each eaten food's.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
        foreach (ItemDrop.ItemData food in m_foods)
        {
            hp += food.m_shared.m_food;
            stamina += food.m_shared.m_foodStamina;
            eitr += food.m_shared.m_foodEitr;
        }
    }

    public float GetMaxHealth() { GetTotalFoodValue(out float hp, out _, out _); return hp; }
    public override float GetMaxStamina() { GetTotalFoodValue(out _, out float stamina, out _); return stamina; }
    public float GetMaxEitr() { GetTotalFoodValue(out _, out _, out float eitr); return eitr; }

    /// <summary>Each frame: max health follows the food, and health, stamina and eitr regenerate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateStats(float dt)
    {
        GetTotalFoodValue(out float maxHp, out float maxStamina, out float maxEitr);
        m_maxHealth = maxHp;
        float healthMultiplier = 1f, staminaMultiplier = 1f, eitrMultiplier = 1f;
        m_seman.ModifyHealthRegen(ref healthMultiplier);
        m_seman.ModifyStaminaRegen(ref staminaMultiplier);
        m_seman.ModifyEitrRegen(ref eitrMultiplier);
        m_health = Mathf.Min(maxHp, m_health + m_healthRegen * healthMultiplier * dt);
        m_stamina = Mathf.Min(maxStamina, m_stamina + m_staminaRegen * staminaMultiplier * dt);
        m_eitr = Mathf.Min(maxEitr, m_eitr + m_eitrRegen * eitrMultiplier * dt);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseStamina(long sender, float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public override void UseStamina(float v) => RPC_UseStamina(0L, v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_UseEitr(long sender, float v) => m_eitr = Mathf.Max(0f, m_eitr - v);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSleeping(bool sleep) => m_sleeping = sleep;

    public bool IsSleeping() => m_sleeping;
    public bool IsRiding() => m_riding;
    public bool IsTeleporting() => m_teleporting;
    public bool InIntro() => m_intro;
    public Ship GetControlledShip() => m_controlledShip;

    /// <summary>The armour of the worn items.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetBodyArmor() => m_inventory.m_inventory.Where(i => i.m_equipped).Sum(i => i.m_shared.m_armor);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetMaxCarryWeight() => m_maxCarryWeight;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownBiome(Heightmap.Biome biome) => m_knownBiome.Add(biome);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddKnownLocationName(string label) => m_knownLocations.Add(label);

    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> pair in m_customData) { pkg.Write(pair.Key); pkg.Write(pair.Value); }
        pkg.Write(m_knownBiome.Count);
        foreach (Heightmap.Biome biome in m_knownBiome) pkg.Write((int)biome);
        m_skills.Save(pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_customData[pkg.ReadString()] = pkg.ReadString();
        m_knownBiome.Clear();
        count = pkg.ReadInt();
        for (int i = 0; i < count; i++) m_knownBiome.Add((Heightmap.Biome)pkg.ReadInt());
        m_skills.Load(pkg);
    }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo, Legs, TwoHandedWeapon, Shoulder, TwoHandedWeaponLeft, AmmoNonEquip }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public float m_weight = 1f;
            public float m_armor;
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public Attack m_secondaryAttack = new Attack();
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight() => m_shared.m_weight * m_stack;
    }

    public ItemData m_itemData = new ItemData();
}

public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>Stacks onto items of the same name up to their stack size; the rest is a new slot.</summary>
    public bool AddItem(ItemDrop.ItemData item)
    {
        int left = item.m_stack;
        foreach (ItemDrop.ItemData slot in m_inventory)
        {
            if (left <= 0) break;
            if (slot.m_shared.m_name != item.m_shared.m_name || slot.m_stack >= slot.m_shared.m_maxStackSize) continue;
            int moved = Math.Min(left, slot.m_shared.m_maxStackSize - slot.m_stack);
            slot.m_stack += moved;
            left -= moved;
        }
        if (left > 0)
        {
            ItemDrop.ItemData rest = item.Clone();
            rest.m_stack = left;
            m_inventory.Add(rest);
        }
        return true;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData slot in m_inventory.ToArray())
        {
            if (amount <= 0) return;
            if (slot.m_shared.m_name != name) continue;
            int taken = Math.Min(amount, slot.m_stack);
            slot.m_stack -= taken;
            amount -= taken;
            if (slot.m_stack <= 0) m_inventory.Remove(slot);
        }
    }

    public float GetTotalWeight() => m_inventory.Sum(i => i.GetWeight());
}

public class Attack
{
    public Humanoid m_character;
    public ItemDrop.ItemData m_weapon;
    public float m_attackStamina = 10f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetAttackStamina() => m_attackStamina;
}

public class Projectile : MonoBehaviour
{
    public Vector3 m_vel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Character owner, Vector3 velocity, float hitNoise, HitData hitData, ItemDrop.ItemData item, ItemDrop.ItemData ammo)
    {
        // Only the velocity is kept. The owner, hit noise, hit data, item and ammo arguments are
        // ignored here, whereas the game's projectile keeps them to apply its hit.
        m_vel = velocity;
    }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4 }

public class Destructible : MonoBehaviour
{
    public DestructibleType m_destructibleType = DestructibleType.Default;
    public float m_health = 10f;

    /// <summary>A tree takes the chop damage, anything else the pickaxe damage.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        m_health -= m_destructibleType == DestructibleType.Tree ? hit.m_damage.m_chop : hit.m_damage.m_pickaxe;
        if (m_health <= 0f) UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock : MonoBehaviour
{
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex) => m_health -= hit.m_damage.m_pickaxe;
}

public class MineRock5 : MonoBehaviour
{
    public float[] m_areaHealth = { 20f, 20f, 20f };

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex) => m_areaHealth[hitAreaIndex] -= hit.m_damage.m_pickaxe;
}

public class TreeBase : MonoBehaviour
{
    public float m_health = 20f;
    public GameObject m_logPrefab;
    public bool m_fallen;

    /// <summary>Chop damage comes off health; at zero the tree falls in the same call.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_fallen) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health > 0f) return;
        m_fallen = true;
        SpawnLog(hit.m_dir);
        UnityEngine.Object.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnLog(Vector3 hitDir)
    {
        if (m_logPrefab != null) UnityEngine.Object.Instantiate(m_logPrefab, transform.position, Quaternion.identity);
    }
}

public class TreeLog : MonoBehaviour
{
    public float m_health = 20f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit) => m_health -= hit.m_damage.m_chop;
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_upgraderResource;

        /// <summary>m_amount to craft (quality 1), m_amountPerLevel for each upgrade level.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }

    public Requirement[] m_resources = new Requirement[0];
}

public class Plant : MonoBehaviour
{
    public GameObject[] m_grownPrefabs = new GameObject[0];
    public float m_growTime = 3000f;
    /// <summary>Seconds since planting; the host moves it.</summary>
    public double m_timeSincePlanted;

    public float GetGrowTime() => m_growTime;
    public double TimeSincePlanted() => m_timeSincePlanted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Utils.GetPrefabName(gameObject) + (TimeSincePlanted() < GetGrowTime() ? "\n$piece_plant_growing" : "\n$piece_plant_healthy");
}

public class Pickable : MonoBehaviour
{
    public ItemDrop m_itemPrefab;
    public int m_amount = 1;
    public int m_bonusYieldAmount;
    public float m_maxLevelBonusChance;
    public bool m_picked;
    public Skills.SkillType m_pickRaiseSkill = Skills.SkillType.None;
    public float m_respawnTimeMinutes;
    public ZNetView m_nview;

    protected virtual void Awake() => m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();

    /// <summary>
    /// Picks once: the amount goes into the picker's inventory, plus the bonus yield when the
    /// bonus roll succeeds (its chance is m_maxLevelBonusChance at Farming 100, less below).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid character, bool repeat, bool alt)
    {
        if (m_picked) return false;
        float farming = character != null && character.GetSkills() != null ? character.GetSkills().GetSkillLevel(Skills.SkillType.Farming) / 100f : 0f;
        int amount = m_amount + (UnityEngine.Random.value < m_maxLevelBonusChance * Mathf.Clamp01(farming) ? m_bonusYieldAmount : 0);
        if (m_itemPrefab != null && character != null)
        {
            ItemDrop.ItemData item = m_itemPrefab.m_itemData.Clone();
            item.m_stack = amount;
            character.GetInventory().AddItem(item);
        }
        m_picked = true;
        m_nview.GetZDO().Set(ZDOVars.s_pickedTime, ZNet.instance != null ? ZNet.instance.GetTime().Ticks : 0L);
        if (m_pickRaiseSkill != Skills.SkillType.None && character is Player p) p.GetSkills().RaiseSkill(m_pickRaiseSkill, 1f);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Utils.GetPrefabName(gameObject) + (m_picked ? "" : "\n[E] $inventory_pickup");
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
    public bool m_noCraftOnlyUpgrade;
    public float m_craftBonusChance;
    public int m_craftBonusAmount;
}

public class InventoryGui : MonoBehaviour
{
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public bool m_canCraft;
    public Player m_player;

    /// <summary>Whether the player has every requirement's amount for quality 1.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        m_player = player;
        m_canCraft = m_craftRecipe != null && HaveRequirements(player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        if (m_player != null && m_craftRecipe != null && HaveRequirements(m_player)) DoCrafting(m_player);
    }

    private bool HaveRequirements(Player player) =>
        m_craftRecipe.m_resources.All(r => r.m_resItem == null || player.GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.GetAmount(1));

    /// <summary>Takes the requirements, adds the recipe's amount (plus the bonus on a successful roll), raises Crafting.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        if (m_craftRecipe == null) return;
        foreach (Piece.Requirement r in m_craftRecipe.m_resources)
            if (r.m_resItem != null) player.GetInventory().RemoveItem(r.m_resItem.m_itemData.m_shared.m_name, r.GetAmount(1));
        ItemDrop.ItemData item = m_craftRecipe.m_item.m_itemData.Clone();
        item.m_stack = m_craftRecipe.m_amount + (UnityEngine.Random.value < m_craftRecipe.m_craftBonusChance ? m_craftRecipe.m_craftBonusAmount : 0);
        player.GetInventory().AddItem(item);
        player.GetSkills().RaiseSkill(Skills.SkillType.Crafting, 1f);
    }
}

public class Ship : MonoBehaviour
{
    public enum Speed { Stop, Back, Slow, Half, Full }

    public float m_rudderSpeed = 0.5f;
    public float m_sailForceFactor = 0.05f;
    public float m_backwardForce = 0.5f;
    public Speed m_speed;
    public float m_rudder;
    public Vector3 m_velocity;

    public Speed GetSpeedSetting() => m_speed;

    /// <summary>
    /// The wind's push on the sail: weaker off the beam, and none in the dead zone where the wind
    /// comes from ahead (its direction against the heading between 0.75 and 0.8).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetWindAngleFactor()
    {
        float windDot = Vector3.Dot(EnvMan.instance.GetWindDir(), -transform.forward);
        return Mathf.Lerp(0.7f, 1f, 1f - Mathf.Abs(windDot)) * (1f - Utils.LerpStep(0.75f, 0.8f, windDot));
    }

    /// <summary>One physics step: sail or paddle force along the heading, then the ship moves.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CustomFixedUpdate()
    {
        const float dt = 0.02f;
        float force = m_speed switch
        {
            Speed.Back => -m_backwardForce,
            Speed.Slow => m_backwardForce,
            Speed.Half => m_sailForceFactor * 50f * GetWindAngleFactor() * 0.5f,
            Speed.Full => m_sailForceFactor * 50f * GetWindAngleFactor(),
            _ => 0f
        };
        m_rudder = Mathf.Clamp(m_rudder, -1f, 1f);
        transform.forward = Vector3.Slerp(transform.forward, new Vector3(transform.forward.x + m_rudder, 0f, transform.forward.z), m_rudderSpeed * dt).normalized;
        m_velocity = m_velocity + transform.forward * (force * dt);
        transform.position = transform.position + m_velocity * dt;
    }
}

public class WearNTear : MonoBehaviour
{
    public float m_health = 500f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_health -= hit.m_damage.GetTotalDamage();
}

public class Minimap : MonoBehaviour
{
    public float m_pixelSize = 64f;
    public int m_textureSize = 256;
    private bool[] m_explored;

    private void Awake() => m_explored = new bool[m_textureSize * m_textureSize];

    public int ExploredCount => m_explored.Count(e => e);

    /// <summary>Explores every pixel within the radius around p (world units, m_pixelSize per pixel).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explore(Vector3 p, float radius)
    {
        int r = (int)Math.Ceiling(radius / m_pixelSize);
        int cx = (int)(p.x / m_pixelSize) + m_textureSize / 2;
        int cy = (int)(p.z / m_pixelSize) + m_textureSize / 2;
        for (int y = cy - r; y <= cy + r; y++)
            for (int x = cx - r; x <= cx + r; x++)
                if ((x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r) Explore(x, y);
    }

    /// <summary>True only for a pixel inside the map that was not explored before.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Explore(int x, int y)
    {
        if (x < 0 || y < 0 || x >= m_textureSize || y >= m_textureSize || m_explored[y * m_textureSize + x]) return false;
        m_explored[y * m_textureSize + x] = true;
        return true;
    }
}

public class Tameable : MonoBehaviour
{
    public float m_tamingTime = 1800f;
    public ZNetView m_nview;
    public Character m_character;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>() ?? gameObject.AddComponent<ZNetView>();
        m_character = GetComponent<Character>();
    }

    public float GetRemainingTime() => m_nview.GetZDO().GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime);
    /// <summary>Taming progress in whole percent, from 0 (wild) to 100 (tame).</summary>
    public int GetTameness() => (int)(100f * (1f - Mathf.Clamp01(GetRemainingTime() / m_tamingTime)));

    public void DecreaseRemainingTime(float time)
    {
        float left = Mathf.Max(0f, GetRemainingTime() - time);
        m_nview.GetZDO().Set(ZDOVars.s_tameTimeLeft, left);
        if (left <= 0f && m_character != null) m_character.m_tamed = true;
    }

    /// <summary>One taming tick (every 3 seconds in the game) while a player is near.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TamingUpdate()
    {
        if (!m_nview.IsValid() || !m_nview.IsOwner() || (m_character != null && m_character.IsTamed())) return;
        if (Player.GetClosestPlayer(transform.position, 30f) == null) return;
        DecreaseRemainingTime(3f);
    }
}

public class Procreation : MonoBehaviour
{
    public bool m_pregnant;
    public bool IsPregnant() => m_pregnant;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MakePregnant() => m_pregnant = true;
}

public class CookingStation : MonoBehaviour
{
    public class ItemConversion
    {
        public ItemDrop m_from;
        public ItemDrop m_to;
        public float m_cookTime = 10f;
        /// <summary>How long a done item may stay on before it burns.</summary>
        public float m_burnTime = 10f;
    }

    public enum Status { NotDone, Done, Burnt }

    public class Slot
    {
        public ItemConversion m_conversion;
        public float m_time;
        public Status m_status;
    }

    public List<ItemConversion> m_conversion = new List<ItemConversion>();
    public List<Slot> m_slots = new List<Slot>();
    public int m_slotCount = 3;
    private float m_sinceUpdate;

    /// <summary>Puts the first raw item the user carries that this station can cook onto a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || m_slots.Count >= m_slotCount) return false;
        foreach (ItemConversion c in m_conversion)
        {
            string raw = c.m_from.m_itemData.m_shared.m_name;
            if (user.GetInventory().CountItems(raw) <= 0) continue;
            user.GetInventory().RemoveItem(raw, 1);
            m_slots.Add(new Slot { m_conversion = c });
            return true;
        }
        return false;
    }

    /// <summary>The station cooks once a second of game time.</summary>
    private void Update()
    {
        m_sinceUpdate += Time.deltaTime;
        while (m_sinceUpdate >= 1f)
        {
            m_sinceUpdate -= 1f;
            UpdateCooking();
        }
    }

    /// <summary>One second of cooking: an item is done at its cook time and burnt once its burn time has passed too.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCooking()
    {
        foreach (Slot slot in m_slots)
        {
            slot.m_time += 1f;
            ItemConversion c = slot.m_conversion;
            if (slot.m_time >= c.m_cookTime + c.m_burnTime) slot.m_status = Status.Burnt;
            else if (slot.m_time >= c.m_cookTime) slot.m_status = Status.Done;
        }
    }
}
