// Stand-in for the game itself: characters, hits, skills, status effects, items, and the network,
// input and HUD singletons, with only the members the plug-in calls. It runs the game's hit, block,
// heal, death and respawn paths for real, so the Harmony patches see what the game hands them; the
// host fills the m_ fields. Patched methods are kept from inlining so a patch runs in Release too.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Character : MonoBehaviour
{
    public string m_name = "";
    public int m_level = 1;
    public float m_health = 100f;
    public float m_maxHealth = 100f;
    public bool m_tamed;
    public HitData.DamageModifier m_damageModifier = HitData.DamageModifier.Normal;
    private readonly SEMan m_seman;

    public Character()
    {
        m_seman = new SEMan(this);
    }

    public string GetHoverName() => Localization.instance.Localize(m_name);
    public bool IsPlayer() => this is Player;
    public int GetLevel() => m_level;
    public bool IsTamed() => m_tamed;
    public BaseAI GetBaseAI() => GetComponent<BaseAI>();
    public float GetHealth() => m_health;
    public SEMan GetSEMan() => m_seman;

    protected virtual void Update()
    {
        m_seman.Update(Time.deltaTime);
    }

    /// <summary>
    /// A blocking Humanoid blocks first, then the character's damage modifier scales what is left.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        if (this is Humanoid humanoid && humanoid.m_blocking)
        {
            humanoid.BlockAttack(hit, hit.GetAttacker());
        }
        hit.m_damage.Modify(GetModifierFactor(m_damageModifier));
        ApplyDamage(hit, true, true, m_damageModifier);
    }

    private static float GetModifierFactor(HitData.DamageModifier mod)
    {
        switch (mod)
        {
            case HitData.DamageModifier.VeryWeak: return 2f;
            case HitData.DamageModifier.Weak: return 1.5f;
            case HitData.DamageModifier.SlightlyWeak: return 1.25f;
            case HitData.DamageModifier.SlightlyResistant: return 0.75f;
            case HitData.DamageModifier.Resistant: return 0.5f;
            case HitData.DamageModifier.VeryResistant: return 0.25f;
            default: return 1f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyDamage(HitData hit, bool showDamageText, bool triggerEffects, HitData.DamageModifier mod)
    {
        m_health = Mathf.Max(0f, m_health - hit.m_damage.GetTotalDamage());
        if (m_health <= 0f && this is Player player)
        {
            player.OnDeath();
        }
    }

    public void Heal(float hp, bool showText = true)
    {
        RPC_Heal(0L, hp, showText);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Heal(long sender, float hp, bool showText)
    {
        m_health = Mathf.Min(m_maxHealth, m_health + hp);
    }
}

public class Humanoid : Character
{
    public bool m_blocking;
    public float m_blockPower;
    private readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData LeftItem { get; set; }
    public ItemDrop.ItemData RightItem { get; set; }

    public ItemDrop.ItemData GetCurrentWeapon() => RightItem ?? LeftItem;
    public Inventory GetInventory() => m_inventory;

    /// <summary>
    /// Takes what the block holds, up to its block power, off the hit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool BlockAttack(HitData hit, Character attacker)
    {
        float blocked = Mathf.Min(hit.m_damage.GetTotalDamage(), m_blockPower);
        if (blocked <= 0f) return false;
        hit.BlockDamage(blocked);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;

    public string m_playerName = "";
    private readonly Skills m_skills = new Skills();
    private readonly List<Food> m_foods = new List<Food>();
    private float m_foodRegenTimer;

    public class Food
    {
        public ItemDrop.ItemData m_item;
    }

    public Skills GetSkills() => m_skills;
    public List<Food> GetFoods() => m_foods;
    public string GetPlayerName() => m_playerName;

    public void Message(MessageHud.MessageType type, string msg)
    {
        MessageHud.instance.ShowMessage(type, msg);
    }

    protected override void Update()
    {
        base.Update();
        UpdateFood(Time.deltaTime, false);
    }

    /// <summary>
    /// Every 10 s the foods eaten heal their regen together.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateFood(float dt, bool forceUpdate)
    {
        m_foodRegenTimer += dt;
        if (m_foodRegenTimer < 10f) return;
        m_foodRegenTimer = 0f;
        float regen = m_foods.Sum(f => f.m_item.m_shared.m_foodRegen);
        if (regen > 0f) Heal(regen);
    }

    /// <summary>
    /// Runs when the player (re)spawns, back at full health.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned()
    {
        m_health = m_maxHealth;
    }

    /// <summary>
    /// Skills drain on death unless a "no skill drain" effect is active.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (!GetSEMan().GetStatusEffects().Any(se => se.m_name.ToLower().Replace(" ", "").Contains("noskilldrain")))
        {
            m_skills.OnDeath();
        }
    }
}

public class HitData
{
    public DamageTypes m_damage;
    public HitType m_hitType;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    /// <summary>
    /// The character that dealt the hit; null for the environment.
    /// </summary>
    public Character m_attacker;

    public Character GetAttacker() => m_attacker;

    /// <summary>
    /// Takes the blocked amount off the hit, spread over its damage types.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BlockDamage(float damage)
    {
        float total = m_damage.GetTotalDamage();
        if (total > 0f) m_damage.Modify(Mathf.Max(0f, total - damage) / total);
    }

    public enum HitType
    {
        Undefined,
        Fall,
        Drowning,
        Burning,
        Freezing,
        Poisoned,
        Smoke,
        Stalagtite,
        Tree,
        Cart,
        Impact,
        Lava,
        AshlandsOcean
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }
    }
}

public class Skills
{
    /// <summary>
    /// The share of each skill's level lost on death.
    /// </summary>
    public float m_deathPenalty = 0.05f;
    private readonly List<Skill> m_skills = new List<Skill>();

    public enum SkillType
    {
        None,
        Swords,
        Bows,
        Crossbows
    }

    public class SkillDef
    {
        public SkillType m_skill;
    }

    public class Skill
    {
        public SkillDef m_info;
        public float m_level;
        /// <summary>
        /// Progress toward the next level, from 0 to 1.
        /// </summary>
        public float m_progress;

        public float GetLevelPercentage() => m_progress;
    }

    public List<Skill> GetSkillList() => m_skills;

    public void OnDeath()
    {
        foreach (Skill skill in m_skills)
        {
            skill.m_level -= skill.m_level * m_deathPenalty;
        }
    }
}

public class SEMan
{
    private readonly Character m_character;
    private readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public SEMan(Character character)
    {
        m_character = character;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    public void AddStatusEffect(StatusEffect statusEffect)
    {
        statusEffect.m_character = m_character;
        m_statusEffects.Add(statusEffect);
    }

    /// <summary>
    /// Ticks each effect, then drops the ones whose time is up.
    /// </summary>
    public void Update(float dt)
    {
        foreach (StatusEffect statusEffect in m_statusEffects.ToArray())
        {
            statusEffect.UpdateStatusEffect(dt);
            if (statusEffect.m_ttl > 0f && statusEffect.m_time >= statusEffect.m_ttl) m_statusEffects.Remove(statusEffect);
        }
    }
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    /// <summary>
    /// Seconds the effect lasts; 0 lasts until removed.
    /// </summary>
    public float m_ttl;
    public float m_time;
    public Character m_character;

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }
}

public class SE_Stats : StatusEffect
{
    public float m_healthUpFront;
    public float m_healthPerTick;
    /// <summary>
    /// Health given over the effect's whole time, a share on each tick.
    /// </summary>
    public float m_healthOverTime;
    public float m_tickInterval = 1f;
    private float m_tickTimer;
    private bool m_upFrontGiven;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void UpdateStatusEffect(float dt)
    {
        base.UpdateStatusEffect(dt);
        if (!m_upFrontGiven)
        {
            m_upFrontGiven = true;
            if (m_healthUpFront > 0f) m_character.Heal(m_healthUpFront);
        }

        m_tickTimer += dt;
        if (m_tickTimer < m_tickInterval) return;
        m_tickTimer -= m_tickInterval;
        float hp = m_healthPerTick + (m_ttl > 0f ? m_healthOverTime * m_tickInterval / m_ttl : 0f);
        if (hp > 0f) m_character.Heal(hp);
    }
}

public class ItemDrop
{
    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public enum ItemType
        {
            None,
            Bow
        }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public float m_foodRegen;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
}

public class BaseAI : MonoBehaviour
{
}

public class MonsterAI : BaseAI
{
    public GameObject m_follow;

    public GameObject GetFollowTarget() => m_follow;
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
}

public class ZDO
{
    public readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();

    public string GetString(int hash, string defaultValue) => m_strings.TryGetValue(hash, out string value) ? value : defaultValue;
}

public static class ZDOVars
{
    public static readonly int s_follow = "follow".GetHashCode();
}

/// <summary>
/// The network session: a server with its player count, or a client.
/// </summary>
public class ZNet
{
    public static ZNet instance;

    public bool m_isServer = true;
    public int m_nrOfPlayers = 1;

    public bool IsServer() => m_isServer;
    public int GetNrOfPlayers() => m_nrOfPlayers;
}

public class ZInput
{
    public static ZInput instance;

    /// <summary>
    /// The key bound to each action, by action name.
    /// </summary>
    public readonly Dictionary<string, string> m_boundKeys = new Dictionary<string, string>();

    public string GetBoundKeyString(string name, bool emptyNoKeyBound) => m_boundKeys.TryGetValue(name, out string key) ? key : "";
}

public class Hud
{
    public static Hud instance;

    public bool m_userHidden;

    public static bool IsUserHidden() => instance != null && instance.m_userHidden;
}

public class InventoryGui
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class Menu
{
    public static bool s_visible;

    public static bool IsVisible() => s_visible;
}

public class MessageHud
{
    public static MessageHud instance = new MessageHud();

    public string m_lastMessage;

    public enum MessageType
    {
        TopLeft
    }

    public void ShowMessage(MessageType type, string text)
    {
        m_lastMessage = text;
    }
}

public class Localization
{
    public static Localization instance = new Localization();

    private readonly Dictionary<string, string> m_words = new Dictionary<string, string>();

    public void AddWord(string key, string value)
    {
        m_words[key] = value;
    }

    /// <summary>
    /// Replaces each "$key" with its word; a key with no word stays as it is.
    /// </summary>
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        string name = gameObject.name;
        return name.EndsWith("(Clone)") ? name.Substring(0, name.Length - "(Clone)".Length) : name;
    }
}
