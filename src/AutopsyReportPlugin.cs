/*
 * Adds an autopsy report window and an on-screen live combat log to the game, as a BepInEx plugin
 * built on Jotunn. Combat events arrive through the public static AddCombatEvent, which keeps a
 * newest-first list and merges repeated heal and damage-over-time ticks into one entry. The death
 * report held in the static currentDeathReport is turned into rich text for a Jotunn uGUI panel,
 * which CreateUI builds once. Update then shows or hides that panel from the static showReport
 * flag, and the panel can also load saved report files picked from a dropdown. The combat log is
 * redrawn every frame in OnGUI with immediate-mode GUI, reading the same event list and the config
 * entries bound in Awake.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace AutopsyReport
{
    /// <summary>
    /// Registers the class with BepInEx under the constants below. The dependency on Jotunn makes
    /// BepInEx load Jotunn first, which the GUIManager calls in CreateUI and OnGUI rely on.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class AutopsyReportPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id (see _harmony), so the UnpatchAll call in OnDestroy
        /// removes only the patches made under this id.
        /// </summary>
        public const string PluginId = "zenroVel.AutopsyReport";
        public const string PluginName = "Autopsy Report";
        public const string PluginVersion = "0.9.0";

        /// <summary>
        /// Set in Awake. The static helpers further down check it for null and return early, so
        /// calls made before Awake do nothing instead of throwing.
        /// </summary>
        public static AutopsyReportPlugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        private readonly Harmony _harmony = new Harmony(PluginId);

        /// <summary>
        /// Bound in Awake and static so that OnGUI, the UI callbacks and other classes read them
        /// directly. Values changed from the UI are written to disk by explicit Config.Save calls
        /// where they change; the Auto Save toggle makes no such call.
        /// </summary>
        public static ConfigEntry<KeyboardShortcut> toggleHotkey;
        public static ConfigEntry<bool> autoSaveEnabled;
        public static ConfigEntry<bool> autoOpenOnRevive;
        public static ConfigEntry<bool> enableLiveCombatLog;
        public static ConfigEntry<KeyboardShortcut> toggleCombatLogHotkey;
        public static ConfigEntry<bool> showContentBorder;
        public static ConfigEntry<float> boxPositionX;
        public static ConfigEntry<float> boxPositionY;
        public static ConfigEntry<float> boxWidth;
        public static ConfigEntry<int> combatLogFontSize;
        public static ConfigEntry<bool> wordWrapCombatLog;
        public static ConfigEntry<string> damageIndicatorSymbol;
        /// <summary>
        /// Chooses the order OnGUI draws lines in. The event list itself is always stored
        /// newest-first.
        /// </summary>
        public enum LogScrollDirection { NewestAtTop, NewestAtBottom }
        public static ConfigEntry<LogScrollDirection> scrollDirection;
        public static ConfigEntry<int> maxLogLines;
        public static ConfigEntry<float> fadeoutDelay;
        public static ConfigEntry<float> backgroundAlpha;
        public static ConfigEntry<bool> isPinned;
        public static ConfigEntry<bool> isMinimized;
        public static ConfigEntry<bool> showIncomingDamage;
        public static ConfigEntry<bool> showOutgoingDamage;
        public static ConfigEntry<bool> showMinionDamage;
        public static ConfigEntry<bool> showActiveHeals;
        public static ConfigEntry<bool> showBlockedDamage;
        public static ConfigEntry<bool> logPassiveFoodRegen;
        public static ConfigEntry<bool> useWoodpanelStyle;
        public static ConfigEntry<bool> showOutgoingFireDoT;
        public static ConfigEntry<bool> showOutgoingPoisonDoT;
        public static ConfigEntry<bool> showOutgoingSpiritDoT;

        /// <summary>
        /// The single switch for the report window. Update compares it with the panel's active
        /// state every frame, so the X and Close buttons, Escape and the hotkey only flip this flag
        /// and the panel follows on the next frame.
        /// </summary>
        public static bool showReport = false;
        public static bool hasNewAutopsyData = false;
        /// <summary>
        /// Stays null until a death report is assigned. While it is null, GenerateReportContent
        /// returns a placeholder, and the hotkey opens the window only if at least one saved report
        /// file exists.
        /// </summary>
        public static DeathReportData currentDeathReport = null;
        /// <summary>
        /// Kept parallel to the dropdown's options: index 0 holds an empty string for the "Current
        /// Death (Live)" entry, and index n holds the full path of the file shown as option n.
        /// </summary>
        private List<string> savedFilePaths = new List<string>();

        /// <summary>
        /// Anchored positions used when the panels are created and again by the Reset Layout
        /// button. The history position is relative to the report panel, because that panel is the
        /// history panel's parent.
        /// </summary>
        private static readonly Vector2 DefaultReportPos = new Vector2(0f, -20f);
        private static readonly Vector2 DefaultHistoryPos = new Vector2(130f, -326f);

        /// <summary>
        /// Snapshot of one death as shown in the report. The defaults are what
        /// GenerateReportContent prints when no value was filled in, such as "Unknown" for the
        /// killer.
        /// </summary>
        public class DeathReportData
        {
            public string killerName = "Unknown";
            public string damageType = "0 damage";
            /// <summary>
            /// Only printed when above zero. GenerateReportContent then appends it to the fatal hit
            /// line in red with one decimal place.
            /// </summary>
            public float overkillAmount = 0f;
            public float fatalBlockedDamage = 0f;
            public List<string> skillLosses = new List<string>();
            public List<string> activeStatusEffects = new List<string>();
            public bool hadNoSkillDrainBuff = false;
            /// <summary>
            /// Events listed in the damage history panel and, for saved files, in the timeline
            /// section. They are printed in list order under a heading that calls them reverse
            /// chronological.
            /// </summary>
            public List<CombatEvent> timeline = new List<CombatEvent>();
        }
        /// <summary>
        /// Newest event at index 0, capped at 50 entries by AddCombatEvent. OnGUI walks it from the
        /// front and stops after MaxLogLines visible entries.
        /// </summary>
        public static List<CombatEvent> recentCombatEvents = new List<CombatEvent>();
        /// <summary>
        /// When true, the next AddCombatEvent call empties the list before adding, whatever type
        /// the new event has. It also clears the two last-attacker names kept on
        /// CharacterDamagePatch.
        /// </summary>
        public static bool clearHitsOnNextDamage = false;
        public static float lastDamageTime = 0f;
        /// <summary>
        /// Starts far in the past so that the idle time OnGUI computes is large at startup. For
        /// example, at Time.time 0 the idle time is 999 s, which exceeds the default fade delay of
        /// 8 s plus 1.5 s, so the log stays hidden until the first event unless it is pinned or the
        /// cursor is shown.
        /// </summary>
        public static float lastCombatActionTime = -999f;
        public static Dictionary<Character, float> playerBurningTargets = new Dictionary<Character, float>();
        public static Dictionary<Character, float> playerPoisonTargets = new Dictionary<Character, float>();
        public static Dictionary<Character, float> playerSpiritTargets = new Dictionary<Character, float>();

        public enum CombatEventType { IncomingDamage, OutgoingDamage, IncomingHeal, Blocked }
        /// <summary>
        /// One line of the combat log or the death timeline. Which fields matter depends on
        /// eventType, as FormatCombatEventLine shows. For outgoing damage, a non-empty sourceName
        /// marks a hit by a minion or pet rather than by the player.
        /// </summary>
        public class CombatEvent
        {
            public float timestamp;
            public CombatEventType eventType;
            public float amount;
            public string damageType;
            public string entityName;
            public string sourceName;
            public float healthAfter;
            public float blockedAmount;
            public bool isParry;
            public bool isCritOrWeakness;
            public bool isResisted;
            public string healSource;
            /// <summary>
            /// Starts at 1. AddCombatEvent increments it each time a later tick is merged into this
            /// entry, and formatters print "(n ticks)" only when it is above 1.
            /// </summary>
            public int tickCount = 1;
            /// <summary>
            /// Only events with this flag can absorb later damage ticks in AddCombatEvent. Plain
            /// hits always get their own line.
            /// </summary>
            public bool isDoT = false;
            public bool isFatal = false;
        }

        /// <summary>
        /// Adds an event to the front of recentCombatEvents, or folds it into an existing entry. A
        /// heal folds into the top entry only. A damage-over-time tick folds into a matching entry
        /// among the six newest. Every path, merged or not, refreshes lastCombatActionTime, which
        /// keeps the live log from fading out.
        /// </summary>
        public static void AddCombatEvent(CombatEvent ev)
        {
            // The flush runs before any merge check, so the first event after a reset always
            // starts a fresh list.
            if (clearHitsOnNextDamage)
            {
                recentCombatEvents.Clear();
                clearHitsOnNextDamage = false;
                CharacterDamagePatch.lastPoisonAttackerName = null;
                CharacterDamagePatch.lastFireAttackerName = null;
            }

            // Only the single newest entry is checked. Two heal ticks from the same source merge
            // only while nothing else is logged between them: a damage event in between makes the
            // next heal start a new line.
            if (ev.eventType == CombatEventType.IncomingHeal && recentCombatEvents.Count > 0)
            {
                CombatEvent top = recentCombatEvents[0];
                if (top.eventType == CombatEventType.IncomingHeal && top.entityName == ev.entityName)
                {
                    top.amount += ev.amount;
                    top.healthAfter = ev.healthAfter;
                    // The merged entry takes the newest event's timestamp and health, so the line
                    // shows the running total together with the latest HP.
                    top.timestamp = ev.timestamp;
                    top.tickCount++;
                    lastCombatActionTime = Time.time;
                    return;
                }
            }
            else if (ev.eventType == CombatEventType.IncomingDamage && ev.isDoT)
            {
                // Looks at no more than the six newest entries. A tick merges into the first one
                // with the same attacker name and damage type that was last updated less than 3.5
                // s ago. For example, fire ticks at 10 s and 12 s merge into one entry with
                // tickCount 2. A tick at 16 s, 4 s after the last update, starts a new entry.
                int limit = Mathf.Min(6, recentCombatEvents.Count);
                for (int i = 0; i < limit; i++)
                {
                    CombatEvent top = recentCombatEvents[i];
                    if (top.eventType == CombatEventType.IncomingDamage && top.isDoT && top.entityName == ev.entityName && top.damageType == ev.damageType)
                    {
                        // The age is measured against the current Time.time, not against the
                        // incoming event's own timestamp.
                        if (Time.time - top.timestamp < 3.5f)
                        {
                            top.amount += ev.amount;
                            top.healthAfter = ev.healthAfter;
                            top.timestamp = Time.time;
                            top.tickCount++;
                            lastCombatActionTime = Time.time;
                            return;
                        }
                    }
                }
            }
            else if (ev.eventType == CombatEventType.OutgoingDamage && ev.isDoT)
            {
                int limit = Mathf.Min(6, recentCombatEvents.Count);
                for (int i = 0; i < limit; i++)
                {
                    CombatEvent top = recentCombatEvents[i];
                    // Outgoing ticks must also share sourceName, so damage-over-time from the
                    // player and from each minion is counted separately. Unlike the incoming case,
                    // healthAfter is left untouched here.
                    if (top.eventType == CombatEventType.OutgoingDamage && top.isDoT && top.entityName == ev.entityName && top.damageType == ev.damageType && top.sourceName == ev.sourceName)
                    {
                        if (Time.time - top.timestamp < 3.5f)
                        {
                            top.amount += ev.amount;
                            top.timestamp = Time.time;
                            top.tickCount++;
                            lastCombatActionTime = Time.time;
                            return;
                        }
                    }
                }
            }

            // The new event goes to the front. Once there are 51 entries the oldest, at the end,
            // is dropped, which keeps the list at no more than 50.
            recentCombatEvents.Insert(0, ev);
            if (recentCombatEvents.Count > 50)
            {
                recentCombatEvents.RemoveAt(recentCombatEvents.Count - 1);
            }
            lastCombatActionTime = Time.time;
        }

        /// <summary>
        /// Builds a short label for a hit. Environmental hit types return a single fixed word at
        /// once. Otherwise every damage component above 0.05 is named, joined with "/". For
        /// example, 10 blunt and 3 fire give "Blunt/Fire". It returns "" for a null hit or a hit
        /// with nothing above the threshold.
        /// </summary>
        public static string GetDamageTypeSummary(HitData hit)
        {
            if (hit == null) return "";
            if (hit.m_hitType == HitData.HitType.Fall) return "Fall";
            if (hit.m_hitType == HitData.HitType.Drowning) return "Drowning";
            if (hit.m_hitType == HitData.HitType.Smoke) return "Smoke";
            // Ashlands ocean damage is reported with the same "Lava" label as lava.
            if (hit.m_hitType == HitData.HitType.Lava || hit.m_hitType == HitData.HitType.AshlandsOcean) return "Lava";

            List<string> types = new List<string>();
            HitData.DamageTypes d = hit.m_damage;

            // The 0.05 threshold leaves out tiny leftover amounts, so a hit that is almost pure
            // slash reads as "Slash" alone.
            if (d.m_blunt > 0.05f) types.Add("Blunt");
            if (d.m_slash > 0.05f) types.Add("Slash");
            if (d.m_pierce > 0.05f) types.Add("Pierce");
            if (d.m_chop > 0.05f) types.Add("Chop");
            if (d.m_pickaxe > 0.05f) types.Add("Pickaxe");
            // Fire, Frost and Poison are also named when the hit type marks a status tick, even if
            // the matching damage field is at or below the threshold.
            if (d.m_fire > 0.05f || hit.m_hitType == HitData.HitType.Burning) types.Add("Fire");
            if (d.m_frost > 0.05f || hit.m_hitType == HitData.HitType.Freezing) types.Add("Frost");
            if (d.m_lightning > 0.05f) types.Add("Lightning");
            if (d.m_poison > 0.05f || hit.m_hitType == HitData.HitType.Poisoned) types.Add("Poison");
            if (d.m_spirit > 0.05f) types.Add("Spirit");

            if (types.Count == 0)
            {
                // Reached only when no typed component passed the threshold; untyped damage in
                // m_damage is then labelled "Physical".
                if (d.m_damage > 0.05f) return "Physical";
                return "";
            }

            return string.Join("/", types);
        }

        /// <summary>
        /// Either the item type or the weapon's skill is enough to count an item as a bow. A null
        /// item or null shared data counts as no bow.
        /// </summary>
        private static bool IsBow(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Bow ||
                   item.m_shared.m_skillType == Skills.SkillType.Bows;
        }

        private static bool IsCrossbow(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return false;
            return item.m_shared.m_skillType == Skills.SkillType.Crossbows;
        }

        /// <summary>
        /// Builds the attacker name shown in the log and report: the hover name, an optional role
        /// tag in parentheses, then yellow stars for the creature level. Only non-players get a
        /// role tag. Players still get stars if their level is above 1.
        /// </summary>
        public static string FormatAttackerName(Character attacker, HitData hit = null)
        {
            if (attacker == null) return "Unknown";
            string name = attacker.GetHoverName();
            string prefab = Utils.GetPrefabName(attacker.gameObject);
            string variantType = null;

            if (!attacker.IsPlayer())
            {
                // 1. Check hit data skill type
                if (hit != null && hit.m_ranged)
                {
                    if (hit.m_skill == Skills.SkillType.Bows)
                    {
                        variantType = "Archer";
                    }
                    else if (hit.m_skill == Skills.SkillType.Crossbows)
                    {
                        variantType = "Crossbow";
                    }
                }

                // 2. Check weapon items
                if (string.IsNullOrEmpty(variantType))
                {
                    Humanoid humanoid = attacker as Humanoid;
                    if (humanoid != null)
                    {
                        if (IsBow(humanoid.LeftItem) || IsBow(humanoid.RightItem) || IsBow(humanoid.GetCurrentWeapon()))
                        {
                            variantType = "Archer";
                        }
                        else if (IsCrossbow(humanoid.LeftItem) || IsCrossbow(humanoid.RightItem) || IsCrossbow(humanoid.GetCurrentWeapon()))
                        {
                            variantType = "Crossbow";
                        }
                        else if (humanoid.GetInventory() != null)
                        {
                            foreach (var item in humanoid.GetInventory().GetAllItems())
                            {
                                if (IsBow(item)) { variantType = "Archer"; break; }
                                if (IsCrossbow(item)) { variantType = "Crossbow"; break; }
                            }
                        }
                    }
                }

                // 3. Check prefab suffixes
                if (string.IsNullOrEmpty(variantType))
                {
                    if (prefab.EndsWith("_Ranged") || prefab.EndsWith("_Bow") || prefab.Contains("Archer"))
                    {
                        variantType = "Archer";
                    }
                    else if (prefab.EndsWith("_Elite"))
                    {
                        variantType = "Elite";
                    }
                }

                // Clean up redundancy
                if (!string.IsNullOrEmpty(variantType))
                {
                    // The tag is dropped when the internal or shown name already says the same
                    // thing, so names do not end up doubled, such as an archer name followed by
                    // "(Archer)".
                    string lowerName = (attacker.m_name + "_" + name).ToLower();
                    // Matching uses lowercase substrings, so any name containing "bow" also drops
                    // an Archer tag, including names containing "crossbow".
                    if (variantType == "Archer" && (lowerName.Contains("archer") || lowerName.Contains("bow")))
                    {
                        variantType = null;
                    }
                    else if (variantType == "Crossbow" && lowerName.Contains("crossbow"))
                    {
                        variantType = null;
                    }
                    else if (variantType == "Elite" && (lowerName.Contains("elite") || lowerName.Contains("brute")))
                    {
                        variantType = null;
                    }
                }
            }

            if (!string.IsNullOrEmpty(variantType))
            {
                name = name + " (" + variantType + ")";
            }

            // Level 1 adds nothing, level 2 adds one star and level 3 adds two. Higher levels show
            // a count instead, so level 5 appends "(4★)".
            int level = attacker.GetLevel();
            if (level == 2)
            {
                name += " <color=yellow>★</color>";
            }
            else if (level == 3)
            {
                name += " <color=yellow>★★</color>";
            }
            else if (level > 3)
            {
                name += string.Format(" <color=yellow>({0}★)</color>", level - 1);
            }

            return name;
        }

        /// <summary>
        /// Decides whether a tamed creature's damage belongs to the local player. It returns true,
        /// with the formatted name in minionName, when the creature's AI follows the local player,
        /// when its networked follow value equals the local player's name, or when this instance is
        /// a server with at most one player. The local player and untamed creatures always give
        /// false.
        /// </summary>
        public static bool IsPlayerMinionOrPet(Character attacker, out string minionName)
        {
            minionName = null;
            if (attacker == null || attacker == Player.m_localPlayer) return false;

            if (!attacker.IsTamed()) return false;

            MonsterAI ai = attacker.GetBaseAI() as MonsterAI;
            // Checks the follow target held in the creature's local AI object, which requires the
            // AI to be a MonsterAI.
            bool isFollowing = (ai != null && Player.m_localPlayer != null && ai.GetFollowTarget() == Player.m_localPlayer.gameObject);

            bool isFollowingByNetwork = false;
            ZNetView nview = attacker.GetComponent<ZNetView>();
            if (nview != null && nview.IsValid())
            {
                // Reads the follow value stored in the creature's ZDO, which is available whenever
                // its net view is valid. It is compared with the local player's name.
                string followName = nview.GetZDO().GetString(ZDOVars.s_follow, "");
                if (!string.IsNullOrEmpty(followName) && Player.m_localPlayer != null && followName == Player.m_localPlayer.GetPlayerName())
                {
                    isFollowingByNetwork = true;
                }
            }

            // When this instance is the server and has at most one player, any tamed creature is
            // attributed to the local player. This holds even without a follow match.
            bool isSinglePlayer = (ZNet.instance != null && ZNet.instance.IsServer() && ZNet.instance.GetNrOfPlayers() <= 1);

            if (isFollowing || isFollowingByNetwork || isSinglePlayer)
            {
                // Called without a hit, so the tag comes only from equipment or the prefab name,
                // not from a ranged skill.
                minionName = FormatAttackerName(attacker);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sets the static Instance and Log first, so the helpers can use them, then binds every
        /// config entry, then applies the Harmony patches, and finally subscribes CreateUI to
        /// Jotunn's custom GUI event. All static config entries are bound before any patched code
        /// runs.
        /// </summary>
        void Awake()
        {
            Instance = this;
            Log = Logger;

            toggleHotkey = Config.Bind("General", "ToggleHotkey", new KeyboardShortcut(KeyCode.F8), "Hotkey to show/hide the Autopsy Report");
            autoSaveEnabled = Config.Bind("General", "AutoSave", false, "Automatically save all autopsy reports to file");
            autoOpenOnRevive = Config.Bind("General", "AutoOpenOnRevive", true, "Automatically open the Autopsy Report window after respawning/reviving.");

            enableLiveCombatLog = Config.Bind("LiveCombatLog", "EnableLiveCombatLog", true, "Show on-screen live combat log box during combat.");
            toggleCombatLogHotkey = Config.Bind("LiveCombatLog", "ToggleCombatLogHotkey", new KeyboardShortcut(KeyCode.F9), "Hotkey to toggle the Live Combat Log on/off.");
            showContentBorder = Config.Bind("LiveCombatLog", "ShowContentBorder", true, "Draw border frame around the log content area. Disable for a frameless look below the title bar.");
            boxPositionX = Config.Bind("LiveCombatLog", "BoxPositionX", 20.0f, "X position of the combat log on screen (pixels from left).");
            boxPositionY = Config.Bind("LiveCombatLog", "BoxPositionY", 650.0f, "Y position of the combat log on screen (pixels from top).");
            boxWidth = Config.Bind("LiveCombatLog", "BoxWidth", 460f, "Width of the combat log window in pixels.");
            // The range of 10 to 22 is enforced by the config system. OnGUI uses this value both
            // as the label font size and, plus 7, as the line height.
            combatLogFontSize = Config.Bind("LiveCombatLog", "FontSize", 13, new ConfigDescription("Font size of the combat log text entries (10-22).", new AcceptableValueRange<int>(10, 22)));
            wordWrapCombatLog = Config.Bind("LiveCombatLog", "WordWrap", false, "Whether combat log lines wrap if the window is too narrow. When false, overflowing text is clipped.");
            // The list restricts which values the config accepts. "None" means no marker, as
            // handled in FormatCombatEventLine.
            damageIndicatorSymbol = Config.Bind(
                "LiveCombatLog",
                "DamageIndicatorSymbol",
                "✦",
                new ConfigDescription("Symbol displayed for weakness/critical hits.", new AcceptableValueList<string>(new string[] { "✦", "★", "♦", "▲", "!", "*", "#", "None" }))
            );
            scrollDirection = Config.Bind("LiveCombatLog", "ScrollDirection", LogScrollDirection.NewestAtTop, "Order of events in the box: NewestAtTop or NewestAtBottom.");
            // No value range is attached here. The resize handle in OnGUI writes values clamped to
            // 3 through 25.
            maxLogLines = Config.Bind("LiveCombatLog", "MaxLogLines", 8, "Maximum number of visible lines in the combat log (5-15).");
            // Zero turns fading off. A positive value is the idle time before a 1.5 s fade-out
            // starts.
            fadeoutDelay = Config.Bind("LiveCombatLog", "FadeoutDelay", 8f, "Seconds of inactivity before combat log fades out (0 = never fade).");
            backgroundAlpha = Config.Bind("LiveCombatLog", "BackgroundAlpha", 0.72f, "Background box opacity (0.0 = transparent, 1.0 = solid).");
            isPinned = Config.Bind("LiveCombatLog", "IsPinned", false, "Pin combat log to screen: true = Always visible, false = Auto-hide after fadeout delay.");
            isMinimized = Config.Bind("LiveCombatLog", "IsMinimized", false, "Whether the log is collapsed to only its title bar.");
            showIncomingDamage = Config.Bind("LiveCombatLog", "ShowIncomingDamage", true, "Log incoming damage taken by player.");
            showOutgoingDamage = Config.Bind("LiveCombatLog", "ShowOutgoingDamage", true, "Log outgoing attacks dealt by player.");
            showMinionDamage = Config.Bind("LiveCombatLog", "ShowMinionDamage", true, "Log outgoing attacks dealt by summoned creatures (skeletons) and tamed pets.");
            showActiveHeals = Config.Bind("LiveCombatLog", "ShowActiveHeals", true, "Log active heals (potions, meads, leech).");
            showBlockedDamage = Config.Bind("LiveCombatLog", "ShowBlockedDamage", true, "Log blocked and parried attacks.");
            logPassiveFoodRegen = Config.Bind("LiveCombatLog", "LogPassiveFoodRegen", false, "Whether to log passive 10s food regen ticks (disabled to prevent spam).");

            useWoodpanelStyle = Config.Bind("LiveCombatLog", "UseWoodpanelStyle", false, "Use Valheim's classic solid wooden board style instead of the translucent dark HUD box.");
            showOutgoingFireDoT = Config.Bind("LiveCombatLog", "ShowOutgoingFireDoT", true, "Log outgoing fire burning DoT ticks on enemies.");
            showOutgoingPoisonDoT = Config.Bind("LiveCombatLog", "ShowOutgoingPoisonDoT", true, "Log outgoing poison DoT ticks on enemies.");
            showOutgoingSpiritDoT = Config.Bind("LiveCombatLog", "ShowOutgoingSpiritDoT", true, "Log outgoing spirit DoT ticks on enemies.");

            // Patches are applied after the config is bound. UnpatchAll in OnDestroy uses the
            // same Harmony id.
            _harmony.PatchAll();
            Log.LogInfo(PluginName + " v" + PluginVersion + " loaded!");

            // The report UI cannot be built in Awake because Jotunn's custom GUI root has to exist
            // first. CreateUI runs when Jotunn raises this event.
            Jotunn.Managers.GUIManager.OnCustomGUIAvailable += CreateUI;
        }

        /// <summary>
        /// Removes only the patches registered under this plugin's Harmony id.
        /// </summary>
        void OnDestroy()
        {
            _harmony.UnpatchAll(_harmony.Id);
        }

        /// <summary>
        /// Report window widgets, assigned in CreateUI and null until then. The static helpers that
        /// touch them check for null first.
        /// </summary>
        GameObject reportPanel;
        GameObject damageHistoryPanel;
        Text damageHistoryText;
        Text reportText;
        Button closeButton;
        Button saveButton;
        Button xButton;
        Text combatLogToggleText;
        Dropdown historyDropdown;
        Text hintText;
        // The label each button had before its running feedback message replaced it.
        Dictionary<Text, string> feedbackLabels = new Dictionary<Text, string>();

        /// <summary>
        /// Builds the report window under Jotunn's front GUI root. It contains a title, the report
        /// text, two rows of buttons, a hover tooltip, a damage history subpanel, the saved-report
        /// dropdown and a key hint. Everything starts hidden; Update activates the panel when
        /// showReport becomes true.
        /// </summary>
        void CreateUI()
        {
            // Returns early once the panel exists, so a repeated event does not build a second
            // copy of the window.
            if (reportPanel != null) return;

            reportPanel = GUIManager.Instance.CreateWoodpanel(
                parent: GUIManager.CustomGUIFront.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: DefaultReportPos,
                width: 500,
                height: 950
            );
            reportPanel.SetActive(false);

            // Makes the window draggable. Any exception while adding the component is swallowed,
            // which leaves the window fixed in place instead of stopping the rest of the build.
            try { reportPanel.AddComponent<DragWindowCntrl>(); } catch (System.Exception) { }

            GameObject titleObj = GUIManager.Instance.CreateText(
                text: PluginName,
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0, -70),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 28,
                color: new Color(1f, 0.647f, 0f),
                outline: true,
                outlineColor: Color.black,
                width: 450,
                height: 40,
                addContentSizeFitter: false
            );
            Text titleText = titleObj.GetComponent<Text>();
            titleText.alignment = TextAnchor.MiddleCenter;

            GameObject xButtonObj = GUIManager.Instance.CreateButton(
                text: "X",
                parent: reportPanel.transform,
                anchorMin: new Vector2(1f, 1f),
                anchorMax: new Vector2(1f, 1f),
                position: new Vector2(-30, -30),
                width: 40,
                height: 40
            );
            xButton = xButtonObj.GetComponent<Button>();
            // Only clears the flag; Update hides the panel and the history subpanel on the next
            // frame.
            xButton.onClick.AddListener(() => { showReport = false; });

            GameObject textObj = GUIManager.Instance.CreateText(
                text: "Loading...",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0, -500),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 16,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 450,
                height: 760,
                addContentSizeFitter: false
            );
            reportText = textObj.GetComponent<Text>();
            reportText.alignment = TextAnchor.UpperLeft;
            reportText.supportRichText = true;

            GameObject closeButtonObj = GUIManager.Instance.CreateButton(
                text: "Close",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(-150, 65),
                width: 130,
                height: 35
            );
            closeButton = closeButtonObj.GetComponent<Button>();
            closeButton.onClick.AddListener(() => { showReport = false; });

            // The buttons anchored at 5% of the panel height form two rows, y 65 and y 22, each
            // with x offsets near -150, 0 and 150.
            GameObject saveButtonObj = GUIManager.Instance.CreateButton(
                text: autoSaveEnabled.Value ? "Auto Save: ON" : "Auto Save: OFF",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(0, 65),
                width: 150,
                height: 35
            );
            Button autoSaveButton = saveButtonObj.GetComponent<Button>();
            Text autoSaveText = saveButtonObj.GetComponentInChildren<Text>();
            autoSaveText.color = autoSaveEnabled.Value ? Color.green : Color.white;

            autoSaveButton.onClick.AddListener(() =>
            {
                autoSaveEnabled.Value = !autoSaveEnabled.Value;
                autoSaveText.text = autoSaveEnabled.Value ? "Auto Save: ON" : "Auto Save: OFF";
                autoSaveText.color = autoSaveEnabled.Value ? Color.green : Color.white;

                // Turning Auto Save on saves the report on screen at once and briefly shows
                // "Saved!" on this button. Turning it off only updates the label.
                if (autoSaveEnabled.Value && currentDeathReport != null)
                {
                    SaveCurrentReport();
                    StartCoroutine(ShowSavedFeedback(autoSaveText, "<color=#00ff00>Saved!</color>"));
                }
            });

            GameObject saveToFileButtonObj = GUIManager.Instance.CreateButton(
                text: "Save to File",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(150, 65),
                width: 130,
                height: 35
            );
            saveButton = saveToFileButtonObj.GetComponent<Button>();
            Text saveButtonText = saveButton.GetComponentInChildren<Text>();
            // Saves even when no death report exists. GenerateReportContent then supplies its
            // placeholder text.
            saveButton.onClick.AddListener(() =>
            {
                SaveCurrentReport();
                StartCoroutine(ShowSavedFeedback(saveButtonText, "<color=#00ff00>Saved!</color>"));
            });

            GameObject resetLayoutObj = GUIManager.Instance.CreateButton(
                text: "Reset Layout",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(-145, 22),
                width: 130,
                height: 35
            );
            Button resetLayoutButton = resetLayoutObj.GetComponent<Button>();
            // Moves both panels back to their default anchored positions. Sizes are not touched.
            resetLayoutButton.onClick.AddListener(() =>
            {
                if (reportPanel != null)
                {
                    RectTransform rect = reportPanel.GetComponent<RectTransform>();
                    if (rect != null) rect.anchoredPosition = DefaultReportPos;
                }
                if (damageHistoryPanel != null)
                {
                    RectTransform rect = damageHistoryPanel.GetComponent<RectTransform>();
                    if (rect != null) rect.anchoredPosition = DefaultHistoryPos;
                }
            });

            GameObject toggleCombatLogButtonObj = GUIManager.Instance.CreateButton(
                text: enableLiveCombatLog.Value ? "Combat Log: ON" : "Combat Log: OFF",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(0, 22),
                width: 140,
                height: 35
            );
            Button toggleCombatLogButton = toggleCombatLogButtonObj.GetComponent<Button>();
            combatLogToggleText = toggleCombatLogButtonObj.GetComponentInChildren<Text>();
            combatLogToggleText.color = enableLiveCombatLog.Value ? Color.green : Color.white;

            toggleCombatLogButton.onClick.AddListener(() =>
            {
                enableLiveCombatLog.Value = !enableLiveCombatLog.Value;
                // Refreshing the idle timer when the log is switched on keeps OnGUI from hiding it
                // straight away for being idle.
                if (enableLiveCombatLog.Value) lastCombatActionTime = Time.time;
                UpdateCombatLogButtonUI();
                Config.Save();
            });

            GameObject clearOldButtonObj = GUIManager.Instance.CreateButton(
                text: "Clear Old Reports",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(145, 22),
                width: 130,
                height: 35
            );
            Button clearOldButton = clearOldButtonObj.GetComponent<Button>();
            Text clearText = clearOldButtonObj.GetComponentInChildren<Text>();
            // Deletes all but the newest report file and then shows "Old Cleared!" on the button
            // for two seconds.
            clearOldButton.onClick.AddListener(() =>
            {
                ClearOldReports();
                StartCoroutine(ShowSavedFeedback(clearText, "<color=#00ff00>Old Cleared!</color>"));
            });

            // Small panel placed just above the Clear Old Reports button. The event trigger below
            // shows it while the pointer is over the button.
            GameObject tooltipObj = GUIManager.Instance.CreateWoodpanel(
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.05f),
                anchorMax: new Vector2(0.5f, 0.05f),
                position: new Vector2(145, 75),
                width: 260,
                height: 45
            );
            tooltipObj.SetActive(false);
            Text tooltipText = GUIManager.Instance.CreateText(
                text: "Deletes all saved reports except the most recent one.",
                parent: tooltipObj.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: Vector2.zero,
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 11,
                color: Color.yellow,
                outline: true,
                outlineColor: Color.black,
                width: 240,
                height: 35,
                addContentSizeFitter: false
            ).GetComponent<Text>();
            tooltipText.alignment = TextAnchor.MiddleCenter;

            // Pointer enter and exit events on the button toggle the tooltip, so it appears only
            // while hovering.
            EventTrigger trigger = clearOldButtonObj.gameObject.AddComponent<EventTrigger>();
            EventTrigger.Entry enterEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enterEntry.callback.AddListener((data) => { tooltipObj.SetActive(true); });
            trigger.triggers.Add(enterEntry);

            EventTrigger.Entry exitEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exitEntry.callback.AddListener((data) => { tooltipObj.SetActive(false); });
            trigger.triggers.Add(exitEntry);

            GameObject toggleDamageHistoryButtonObj = GUIManager.Instance.CreateButton(
                text: "Damage History",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(130, -176),
                width: 140,
                height: 30
            );
            Button toggleDamageHistoryButton = toggleDamageHistoryButtonObj.GetComponent<Button>();

            // Created as a child of the report panel, so it moves with the window and is hidden by
            // Update whenever the report opens or closes.
            damageHistoryPanel = GUIManager.Instance.CreateWoodpanel(
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: DefaultHistoryPos,
                width: 450,
                height: 275
            );
            damageHistoryPanel.SetActive(false);

            GameObject historyTextObj = GUIManager.Instance.CreateText(
                text: "",
                parent: damageHistoryPanel.transform,
                anchorMin: new Vector2(0.5f, 0.5f),
                anchorMax: new Vector2(0.5f, 0.5f),
                position: new Vector2(0, 0),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 14,
                color: Color.white,
                outline: true,
                outlineColor: Color.black,
                width: 430,
                height: 255,
                addContentSizeFitter: false
            );
            damageHistoryText = historyTextObj.GetComponent<Text>();

            // Toggles the history subpanel. The live history is rebuilt only when the dropdown
            // shows the live entry, so a loaded file's history stays in place.
            toggleDamageHistoryButton.onClick.AddListener(() =>
            {
                damageHistoryPanel.SetActive(!damageHistoryPanel.activeSelf);
                if (damageHistoryPanel.activeSelf)
                {
                    if (historyDropdown == null || historyDropdown.value == 0)
                    {
                        UpdateDamageHistoryText();
                    }
                }
            });

            GameObject historyLabelObj = GUIManager.Instance.CreateText(
                text: "Wall of Shame (History)",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.12f),
                anchorMax: new Vector2(0.5f, 0.12f),
                position: new Vector2(0, 75),
                font: GUIManager.Instance.AveriaSerifBold,
                fontSize: 20,
                color: new Color(1f, 0.647f, 0f),
                outline: true,
                outlineColor: Color.black,
                width: 250,
                height: 30,
                addContentSizeFitter: false
            );
            historyLabelObj.GetComponent<Text>().alignment = TextAnchor.MiddleCenter;

            GameObject dropObj = GUIManager.Instance.CreateDropDown(
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 0.12f),
                anchorMax: new Vector2(0.5f, 0.12f),
                position: new Vector2(0, 45),
                fontSize: 16,
                width: 250,
                height: 35
            );
            historyDropdown = dropObj.GetComponent<Dropdown>();
            // Choosing an entry loads that file into both text areas, or goes back to the live
            // report at index 0.
            historyDropdown.onValueChanged.AddListener(OnDropdownChanged);

            // Must come after historyDropdown is assigned, because RefreshHistoryDropdown does
            // nothing while the dropdown is null.
            RefreshHistoryDropdown();

            // Placeholder text; Update rewrites it every frame with the actual bound keys.
            GameObject hintObj = GUIManager.Instance.CreateText(
                text: "Press [TAB] for mouse (window is draggable).\nPress [F8] to toggle.",
                parent: reportPanel.transform,
                anchorMin: new Vector2(0.5f, 1f),
                anchorMax: new Vector2(0.5f, 1f),
                position: new Vector2(0, -25),
                font: GUIManager.Instance.AveriaSerif,
                fontSize: 12,
                color: Color.green,
                outline: true,
                outlineColor: Color.black,
                width: 480,
                height: 40,
                addContentSizeFitter: false
            );
            hintText = hintObj.GetComponent<Text>();
            hintText.alignment = TextAnchor.MiddleCenter;
            hintText.horizontalOverflow = HorizontalWrapMode.Wrap;
            // Stops the hint from catching pointer events, so clicks and drags near the top edge
            // reach the window underneath.
            hintText.raycastTarget = false;
        }

        /// <summary>
        /// Writes the current report, timeline included, as plain text to a new timestamped file in
        /// the AutopsyReportLogs folder under BepInEx's config path. It then rebuilds the dropdown.
        /// Any exception is logged and not rethrown. Nothing happens before Instance is set.
        /// </summary>
        public static void SaveCurrentReport()
        {
            if (Instance == null) return;
            try
            {
                string reportContent = GenerateReportContent(true);
                // Removes every rich text tag with a non-greedy match. For example,
                // "(<color=red>12.0 Overkill</color>)" becomes "(12.0 Overkill)".
                // OnDropdownChanged adds colour back by matching these plain patterns.
                string cleanContent = System.Text.RegularExpressions.Regex.Replace(reportContent, @"<.*?>", string.Empty);

                string reportDir = Path.Combine(Paths.ConfigPath, "AutopsyReportLogs");
                if (!Directory.Exists(reportDir))
                {
                    Directory.CreateDirectory(reportDir);
                }

                // The year-month-day, hour-minute-second pattern makes alphabetical order match
                // chronological order. ClearOldReports and RefreshHistoryDropdown depend on this
                // when they sort by name.
                string fileName = string.Format("AutopsyReport_{0:yyyy-MM-dd_HH-mm-ss}.txt", DateTime.Now);
                string filePath = Path.Combine(reportDir, fileName);

                // The first line is a banner that OnDropdownChanged strips before showing the
                // file. The report text follows after a newline.
                File.WriteAllText(filePath, string.Format("--- AUTOPSY REPORT [{0:yyyy-MM-dd HH:mm:ss}] ---\n{1}\n", DateTime.Now, cleanContent));

                Instance.RefreshHistoryDropdown();
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to save report: " + ex.Message);
            }
        }

        /// <summary>
        /// Shows a message on the button for 2 s, then restores the label it had before any
        /// feedback, unless the label was changed meanwhile.
        /// </summary>
        IEnumerator ShowSavedFeedback(Text btnText, string msg = "<color=#00ff00>Saved!</color>")
        {
            // The label is recorded only when the button has no feedback running yet. Overlapping
            // calls therefore do not save "Saved!" as the label to return to.
            if (!feedbackLabels.ContainsKey(btnText)) feedbackLabels[btnText] = btnText.text;
            btnText.text = msg;
            yield return new WaitForSeconds(2f);
            // Restores the label only if the message is still shown, so a label changed by another
            // handler during the two seconds is left alone.
            if (btnText.text == msg) btnText.text = feedbackLabels[btnText];
            feedbackLabels.Remove(btnText);
        }

        /// <summary>
        /// Keeps only the newest report file. The files are sorted by name in descending order and
        /// every one after index 0 is deleted. Afterwards the dropdown is rebuilt and reset to the
        /// live entry, and both text areas are redrawn from the live report.
        /// </summary>
        void ClearOldReports()
        {
            try
            {
                string reportDir = Path.Combine(Paths.ConfigPath, "AutopsyReportLogs");
                if (Directory.Exists(reportDir))
                {
                    string[] files = Directory.GetFiles(reportDir, "AutopsyReport_*.txt");
                    Array.Sort(files);
                    Array.Reverse(files);

                    for (int i = 1; i < files.Length; i++)
                    {
                        // A file that cannot be deleted is skipped quietly, so the remaining files
                        // are still processed.
                        try { File.Delete(files[i]); } catch { }
                    }
                }

                RefreshHistoryDropdown();
                if (historyDropdown != null)
                {
                    historyDropdown.value = 0;
                }
                UpdateReportText();
                UpdateDamageHistoryText();
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to clear old reports: " + ex.Message);
            }
        }

        /// <summary>
        /// Rebuilds the dropdown options and savedFilePaths in step. Entry 0 is always the live
        /// report, followed by the saved files newest first. The dropdown is not reset to any index
        /// here; callers that need the live view set the value themselves.
        /// </summary>
        void RefreshHistoryDropdown()
        {
            if (historyDropdown == null) return;

            historyDropdown.ClearOptions();
            savedFilePaths.Clear();

            List<string> options = new List<string>();
            options.Add("Current Death (Live)");
            savedFilePaths.Add("");

            string reportDir = Path.Combine(Paths.ConfigPath, "AutopsyReportLogs");
            if (Directory.Exists(reportDir))
            {
                string[] files = Directory.GetFiles(reportDir, "AutopsyReport_*.txt");
                Array.Sort(files);
                Array.Reverse(files);

                foreach (string file in files)
                {
                    string fileName = Path.GetFileNameWithoutExtension(file);
                    // The label drops the file name prefix and turns underscores into spaces,
                    // which leaves the date and the hyphenated time separated by a single space.
                    string cleanName = fileName.Replace("AutopsyReport_", "").Replace("_", " ");
                    options.Add(cleanName);
                    savedFilePaths.Add(file);
                }
            }

            historyDropdown.AddOptions(options);
        }

        /// <summary>
        /// Shows the chosen entry. Index 0, an out-of-range index or an empty path falls back to
        /// the live report. Otherwise the file is split at the timeline heading: the part before it
        /// goes to the report text and the part after it to the history panel, with colour tags
        /// added back to the plain text.
        /// </summary>
        void OnDropdownChanged(int index)
        {
            if (index == 0 || savedFilePaths.Count <= index || string.IsNullOrEmpty(savedFilePaths[index]))
            {
                UpdateReportText();
                UpdateDamageHistoryText();
                return;
            }

            try
            {
                string content = File.ReadAllText(savedFilePaths[index]);

                string statsStr = content;
                string logsStr = "";
                // Several heading spellings are tried in order, from most to least specific. The
                // first one GenerateReportContent writes is the first match.
                int idx = content.IndexOf("Last 10 Hits Timeline:");
                if (idx < 0) idx = content.IndexOf("Last 10 Hits (Reverse Chronological):");
                if (idx < 0) idx = content.IndexOf("Last 10 Hits:");
                if (idx < 0) idx = content.IndexOf("Last 10 Hits");

                if (idx >= 0)
                {
                    // The report part keeps everything before the heading, and the history part
                    // starts at the heading itself. When no heading is found, the whole file
                    // counts as the report part.
                    statsStr = content.Substring(0, idx).TrimEnd();
                    logsStr = content.Substring(idx).Trim();
                }

                // Drops the banner line that SaveCurrentReport writes first, together with any
                // blank lines after it.
                if (statsStr.StartsWith("--- AUTOPSY REPORT"))
                {
                    int endOfFirstLine = statsStr.IndexOf('\n');
                    if (endOfFirstLine >= 0)
                    {
                        statsStr = statsStr.Substring(endOfFirstLine + 1).TrimStart('\r', '\n');
                    }
                }

                // These labels must match the text GenerateReportContent writes, because the tags
                // were stripped on save and are restored here by plain string replacement.
                statsStr = statsStr.Replace("Killer:", "<color=#87CEFA><b>Killer:</b></color>");
                statsStr = statsStr.Replace("Fatal hit:", "<color=#87CEFA><b>Fatal hit:</b></color>");
                statsStr = statsStr.Replace("Skills Lost:", "<color=#87CEFA><b>Skills Lost:</b></color>");
                statsStr = statsStr.Replace("Active Buffs at time of death:", "<color=#87CEFA><b>Active Buffs at time of death:</b></color>");
                statsStr = statsStr.Replace("Active Status Effects at time of death:", "<color=#87CEFA><b>Active Status Effects at time of death:</b></color>");

                // Adds colour back to numbers saved in parentheses. "(12.0 Overkill)" is wrapped
                // in red and "(Blocked: 3.5)" in yellow.
                statsStr = System.Text.RegularExpressions.Regex.Replace(statsStr, @"\(([0-9,.]+\s+Overkill)\)", "(<color=red>$1</color>)");
                statsStr = System.Text.RegularExpressions.Regex.Replace(statsStr, @"\((Blocked:\s+[0-9,.]+)\)", "(<color=yellow>$1</color>)");
                // Wraps any bracketed run of letters and slashes in a steel blue colour. For
                // example, "[Blunt/Fire]" from a timeline line becomes coloured.
                statsStr = System.Text.RegularExpressions.Regex.Replace(statsStr, @"\[([A-Za-z/]+)\]", "<color=#B0C4DE>[$1]</color>");
                statsStr = statsStr.Replace("★", "<color=yellow>★</color>");

                reportText.text = "<color=white>" + statsStr + "</color>";

                if (!string.IsNullOrEmpty(logsStr))
                {
                    // The first line of the history part is the saved heading. It is replaced by a
                    // fixed coloured heading, and only the lines after it are kept.
                    int firstLineEnd = logsStr.IndexOf('\n');
                    string logBody = (firstLineEnd >= 0) ? logsStr.Substring(firstLineEnd + 1).Trim() : "";

                    string historyHeader = "<color=#87CEFA><b>Last 10 Hits Timeline (Reverse Chronological):</b></color>\n";
                    if (!string.IsNullOrEmpty(logBody))
                    {
                        logBody = System.Text.RegularExpressions.Regex.Replace(logBody, @"\((Blocked:\s+[0-9,.]+)\)", "(<color=yellow>$1</color>)");
                        logBody = System.Text.RegularExpressions.Regex.Replace(logBody, @"\[([A-Za-z/]+)\]", "<color=#B0C4DE>[$1]</color>");
                        logBody = System.Text.RegularExpressions.Regex.Replace(logBody, @"\[FATAL\]", "<color=#ff3333><b>[FATAL]</b></color>");
                        logBody = logBody.Replace("★", "<color=yellow>★</color>");
                        SetDamageHistoryText(historyHeader + "<color=white>" + logBody + "</color>");
                    }
                    else
                    {
                        SetDamageHistoryText(historyHeader + "<color=white>No hit history in this report.</color>");
                    }
                }
                else
                {
                    SetDamageHistoryText("<color=#87CEFA><b>Last 10 Hits Timeline (Reverse Chronological):</b></color>\n<color=white>No hit history in this report.</color>");
                }
            }
            catch (Exception ex)
            {
                Log.LogError("Failed to load report: " + ex.Message);
                reportText.text = "Failed to load report: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs once per frame. It closes the report on Escape, keeps the panel's active state in
        /// line with showReport, rewrites the key hint from the current bindings and handles both
        /// hotkeys.
        /// </summary>
        void Update()
        {
            if (showReport && Input.GetKeyDown(KeyCode.Escape))
            {
                showReport = false;
            }

            if (reportPanel != null)
            {
                // Opening resets the view: the history subpanel is hidden, the file list is
                // rescanned so new saves appear, the live entry is selected and both text areas
                // are rebuilt from the current report.
                if (showReport && !reportPanel.activeSelf)
                {
                    reportPanel.SetActive(true);
                    if (damageHistoryPanel != null) damageHistoryPanel.SetActive(false);
                    RefreshHistoryDropdown();
                    if (historyDropdown != null) historyDropdown.value = 0;
                    UpdateReportText();
                    UpdateDamageHistoryText();
                }
                else if (!showReport && reportPanel.activeSelf)
                {
                    reportPanel.SetActive(false);
                    if (damageHistoryPanel != null) damageHistoryPanel.SetActive(false);
                }
            }

            if (hintText != null)
            {
                // The default "TAB" is replaced by the bound key for "inventory", or failing that
                // "Inventory". A string that is empty or contains "MISSING" counts as no binding.
                string inventoryKey = "TAB";
                if (ZInput.instance != null)
                {
                    string keyStr = ZInput.instance.GetBoundKeyString("inventory", false);
                    if (!string.IsNullOrEmpty(keyStr) && !keyStr.Contains("MISSING")) inventoryKey = keyStr;
                    else
                    {
                        keyStr = ZInput.instance.GetBoundKeyString("Inventory", false);
                        if (!string.IsNullOrEmpty(keyStr) && !keyStr.Contains("MISSING")) inventoryKey = keyStr;
                    }
                }

                string reportHotkey = toggleHotkey.Value.ToString();
                hintText.text = "Press [" + inventoryKey + "] for mouse (window is draggable).\nPress [" + reportHotkey + "] to toggle.";
            }

            if (toggleHotkey.Value.IsDown())
            {
                // A count above 1 means at least one saved file exists, because index 0 is always
                // the live placeholder.
                if (currentDeathReport != null || savedFilePaths.Count > 1)
                {
                    showReport = !showReport;

                    if (showReport)
                    {
                        Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "Autopsy Report Opened.");
                    }
                }
                else
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, "No Autopsy Data available yet!");
                }
            }

            if (toggleCombatLogHotkey.Value.IsDown())
            {
                enableLiveCombatLog.Value = !enableLiveCombatLog.Value;
                // The idle timer is refreshed here as with the button, so the log becomes visible
                // at once when enabled.
                if (enableLiveCombatLog.Value) lastCombatActionTime = Time.time;
                Config.Save();
                UpdateCombatLogButtonUI();
                Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, enableLiveCombatLog.Value ? "Combat Log: Enabled" : "Combat Log: Disabled");
            }
        }

        /// <summary>
        /// Keeps the report window's toggle label and colour in line with the config. It is called
        /// from both the button and the hotkey, and does nothing before the UI exists.
        /// </summary>
        public static void UpdateCombatLogButtonUI()
        {
            if (Instance != null && Instance.combatLogToggleText != null)
            {
                Instance.combatLogToggleText.text = enableLiveCombatLog.Value ? "Combat Log: ON" : "Combat Log: OFF";
                Instance.combatLogToggleText.color = enableLiveCombatLog.Value ? Color.green : Color.white;
            }
        }

        /// <summary>
        /// Sets the history text, then sizes the panel to fit the text's preferred width plus 40
        /// px, clamped to 430–560 px. The text box is kept 20 px narrower than the panel. A
        /// preferred width of 300 gives 430, and one of 600 gives 560.
        /// </summary>
        public static void SetDamageHistoryText(string txt)
        {
            if (Instance == null || Instance.damageHistoryText == null || Instance.damageHistoryPanel == null) return;
            Instance.damageHistoryText.text = txt;

            float width = Instance.damageHistoryText.preferredWidth + 40f;
            float clampedWidth = Mathf.Clamp(width, 430f, 560f);

            RectTransform panelRect = Instance.damageHistoryPanel.GetComponent<RectTransform>();
            if (panelRect != null)
            {
                panelRect.sizeDelta = new Vector2(clampedWidth, panelRect.sizeDelta.y);
            }

            RectTransform textRect = Instance.damageHistoryText.GetComponent<RectTransform>();
            if (textRect != null)
            {
                textRect.sizeDelta = new Vector2(clampedWidth - 20f, textRect.sizeDelta.y);
            }
        }

        /// <summary>
        /// Draws a sprite as a nine-slice into a GUI rect. The corners keep their pixel size, and
        /// the edges and centre stretch. A border side of zero falls back to 16 px, so sprites
        /// without border data still get corners. For example, with 16 px borders and a 460×120
        /// rect, the centre cell is 428×88.
        /// </summary>
        private static void DrawSlicedSprite(Rect position, Sprite sp)
        {
            if (sp == null || sp.texture == null) return;
            Rect rect = sp.textureRect;
            float tw = sp.texture.width;
            float th = sp.texture.height;
            Vector4 b = sp.border;

            float left = b.x > 0 ? b.x : 16;
            float bottom = b.y > 0 ? b.y : 16;
            float right = b.z > 0 ? b.z : 16;
            float top = b.w > 0 ? b.w : 16;

            // The texture coordinates are normalised to the whole texture, so the sprite's rect
            // within an atlas is divided by the texture size.
            float u0 = rect.x / tw;
            float u1 = (rect.x + left) / tw;
            float u2 = (rect.x + rect.width - right) / tw;
            float u3 = (rect.x + rect.width) / tw;

            float v0 = rect.y / th;
            float v1 = (rect.y + bottom) / th;
            float v2 = (rect.y + rect.height - top) / th;
            float v3 = (rect.y + rect.height) / th;

            float pX0 = position.x;
            float pX1 = position.x + left;
            float pX2 = position.x + position.width - right;
            float pX3 = position.x + position.width;

            float pY0 = position.y;
            float pY1 = position.y + top;
            float pY2 = position.y + position.height - bottom;
            float pY3 = position.y + position.height;

            // The top screen row samples the v2..v3 band because GUI y grows downward while
            // texture v grows upward. The bottom row below samples v0..v1.
            GUI.DrawTextureWithTexCoords(new Rect(pX0, pY0, left, top), sp.texture, new Rect(u0, v2, u1 - u0, v3 - v2));
            GUI.DrawTextureWithTexCoords(new Rect(pX1, pY0, pX2 - pX1, top), sp.texture, new Rect(u1, v2, u2 - u1, v3 - v2));
            GUI.DrawTextureWithTexCoords(new Rect(pX2, pY0, right, top), sp.texture, new Rect(u2, v2, u3 - u2, v3 - v2));

            GUI.DrawTextureWithTexCoords(new Rect(pX0, pY1, left, pY2 - pY1), sp.texture, new Rect(u0, v1, u1 - u0, v2 - v1));
            GUI.DrawTextureWithTexCoords(new Rect(pX1, pY1, pX2 - pX1, pY2 - pY1), sp.texture, new Rect(u1, v1, u2 - u1, v2 - v1));
            GUI.DrawTextureWithTexCoords(new Rect(pX2, pY1, right, pY2 - pY1), sp.texture, new Rect(u2, v1, u3 - u2, v2 - v1));

            GUI.DrawTextureWithTexCoords(new Rect(pX0, pY2, left, bottom), sp.texture, new Rect(u0, v0, u1 - u0, v1 - v0));
            GUI.DrawTextureWithTexCoords(new Rect(pX1, pY2, pX2 - pX1, bottom), sp.texture, new Rect(u1, v0, u2 - u1, v1 - v0));
            GUI.DrawTextureWithTexCoords(new Rect(pX2, pY2, right, bottom), sp.texture, new Rect(u2, v0, u3 - u2, v1 - v0));
        }

        /// <summary>
        /// Cached between frames and built lazily in OnGUI. The styles can only be made there
        /// because GUI.skin is available only inside OnGUI.
        /// </summary>
        private Texture2D bgTexture;
        private Texture2D titleTexture;
        private Texture2D borderTexture;
        private Sprite woodSprite;
        private GUIStyle titleStyle;
        private GUIStyle textStyle;
        private GUIStyle btnStyle;

        /// <summary>
        /// Drag and resize state must outlive a single OnGUI call, since a gesture spans separate
        /// MouseDown, MouseDrag and MouseUp events.
        /// </summary>
        private bool isDraggingLog = false;
        private Vector2 dragStartMousePos;
        private Vector2 dragStartBoxPos;

        private bool isResizingLog = false;
        private Vector2 resizeStartMousePos;
        private float resizeStartWidth;
        private float resizeStartHeight;

        /// <summary>
        /// Draws the live combat log with immediate-mode GUI, several times per frame, once per GUI
        /// event. It picks the visible events, measures line heights, draws the background, title
        /// and buttons, handles dragging and resizing, then draws the lines. Layout is worked out
        /// fresh on each call from the config, so config changes show up at once.
        /// </summary>
        void OnGUI()
        {
            // Nothing is drawn when the log is disabled, when there is no local player, or when
            // the player has hidden the HUD.
            if (!enableLiveCombatLog.Value) return;
            if (Player.m_localPlayer == null) return;
            if (Hud.instance != null && Hud.IsUserHidden()) return;

            // Counts as mouse mode when the cursor is shown or the inventory, menu or report is
            // open. Only in this mode are the buttons clickable, the box draggable and fading
            // suspended.
            bool isMouseMode = Cursor.visible || InventoryGui.IsVisible() || Menu.IsVisible() || showReport;

            float alphaMult = 1f;
            // After fadeoutDelay seconds without a combat event the box fades out over 1.5 s, then
            // is not drawn at all. With the default 8 s delay and 8.75 s of idle time, alphaMult
            // is 1 − 0.75 / 1.5 = 0.5. Pinning, mouse mode or a delay of 0 keep it fully visible.
            if (!isPinned.Value && !isMouseMode && fadeoutDelay.Value > 0f)
            {
                float idleTime = Time.time - lastCombatActionTime;
                if (idleTime > fadeoutDelay.Value + 1.5f)
                {
                    return;
                }
                else if (idleTime > fadeoutDelay.Value)
                {
                    alphaMult = Mathf.Clamp01(1f - ((idleTime - fadeoutDelay.Value) / 1.5f));
                }
            }

            if (alphaMult <= 0.01f) return;

            // A 1×1 white texture tinted through GUI.color serves as the dark background. It is
            // also the plain fallback when the wooden sprite is missing.
            if (bgTexture == null)
            {
                bgTexture = new Texture2D(1, 1);
                bgTexture.SetPixel(0, 0, Color.white);
                bgTexture.Apply();
            }
            if (titleTexture == null)
            {
                titleTexture = new Texture2D(1, 1);
                titleTexture.SetPixel(0, 0, new Color(0.18f, 0.15f, 0.12f, 0.95f));
                titleTexture.Apply();
            }
            if (borderTexture == null)
            {
                borderTexture = new Texture2D(1, 1);
                borderTexture.SetPixel(0, 0, new Color(0.48f, 0.38f, 0.24f, 0.9f));
                borderTexture.Apply();
            }

            Font boldFont = (GUIManager.Instance != null && GUIManager.Instance.AveriaSerifBold != null) ? GUIManager.Instance.AveriaSerifBold : null;

            if (titleStyle == null)
            {
                titleStyle = new GUIStyle(GUI.skin.label);
                titleStyle.alignment = TextAnchor.MiddleLeft;
                titleStyle.fontSize = 14;
                titleStyle.fontStyle = FontStyle.Bold;
                titleStyle.richText = true;
                if (boldFont != null) titleStyle.font = boldFont;
                titleStyle.normal.textColor = new Color(1f, 0.8f, 0.4f, 1f);
            }

            if (textStyle == null)
            {
                textStyle = new GUIStyle(GUI.skin.label);
                textStyle.alignment = TextAnchor.MiddleLeft;
                textStyle.richText = true;
                if (boldFont != null) textStyle.font = boldFont;
                textStyle.normal.textColor = Color.white;
            }

            // Font size and wrapping are set again on every call, so changes to those config
            // entries take effect without rebuilding the style.
            textStyle.fontSize = combatLogFontSize.Value;
            textStyle.wordWrap = wordWrapCombatLog.Value;
            textStyle.clipping = TextClipping.Clip;

            if (btnStyle == null)
            {
                btnStyle = new GUIStyle(GUI.skin.label);
                btnStyle.alignment = TextAnchor.MiddleCenter;
                btnStyle.fontSize = 12;
                btnStyle.fontStyle = FontStyle.Bold;
                btnStyle.padding = new RectOffset(0, 0, 0, 0);
                btnStyle.normal.background = null;
                btnStyle.hover.background = null;
                btnStyle.active.background = null;
                btnStyle.normal.textColor = new Color(1f, 0.8f, 0.4f, 0.9f);
                btnStyle.hover.textColor = Color.white;
                btnStyle.active.textColor = new Color(1f, 0.6f, 0.2f, 1f);
            }

            float x = boxPositionX.Value;
            float y = boxPositionY.Value;
            // Keeps the box between 260 px and 20 px less than the screen width.
            float width = Mathf.Clamp(boxWidth.Value, 260f, Screen.width - 20f);
            float titleHeight = 24f;

            // Walks events newest-first, skips the types turned off in the config and stops once
            // MaxLogLines entries are kept. For example, with outgoing damage hidden and a limit
            // of 8, the 8 newest of the other events are shown, even if some are older than hidden
            // ones.
            List<CombatEvent> displayEvents = new List<CombatEvent>();
            foreach (CombatEvent ev in recentCombatEvents)
            {
                if (ev.eventType == CombatEventType.IncomingDamage && !showIncomingDamage.Value) continue;
                if (ev.eventType == CombatEventType.OutgoingDamage)
                {
                    // Outgoing damage with a sourceName comes from a minion or pet and is governed
                    // by ShowMinionDamage. Outgoing damage without one is the player's own and is
                    // governed by ShowOutgoingDamage.
                    if (!string.IsNullOrEmpty(ev.sourceName))
                    {
                        if (!showMinionDamage.Value) continue;
                    }
                    else
                    {
                        if (!showOutgoingDamage.Value) continue;
                    }
                }
                if (ev.eventType == CombatEventType.IncomingHeal && !showActiveHeals.Value) continue;
                if (ev.eventType == CombatEventType.Blocked && !showBlockedDamage.Value) continue;

                displayEvents.Add(ev);
                if (displayEvents.Count >= maxLogLines.Value) break;
            }

            // Reversing after the limit keeps the same newest entries and only flips the order in
            // which they are drawn.
            if (scrollDirection.Value == LogScrollDirection.NewestAtBottom)
            {
                displayEvents.Reverse();
            }

            // Base line height is the font size plus 7 px, so 13 pt gives 20 px. It is also the
            // unit the resize handle uses to convert height into a line count.
            float entryHeight = combatLogFontSize.Value + 7f;
            List<string> messages = new List<string>(displayEvents.Count);
            List<float> heights = new List<float>(displayEvents.Count);
            float logHeight = 0f;
            float maxTextWidth = width - 20f;

            if (!isMinimized.Value)
            {
                // An empty list still reserves one line, for the "No recent combat events"
                // placeholder.
                if (displayEvents.Count == 0)
                {
                    logHeight = entryHeight;
                }
                else
                {
                    for (int i = 0; i < displayEvents.Count; i++)
                    {
                        string msg = FormatCombatEventLine(displayEvents[i]);
                        messages.Add(msg);

                        float h = entryHeight;
                        if (wordWrapCombatLog.Value)
                        {
                            // With word wrap on, each line is measured at the text width and never
                            // made shorter than one base line. This keeps the background height in
                            // step with the labels drawn below.
                            h = Mathf.Max(entryHeight, textStyle.CalcHeight(new GUIContent(msg), maxTextWidth));
                        }
                        heights.Add(h);
                        logHeight += h;
                    }
                }
            }

            // A minimised box is only the 24 px title bar. Otherwise the 8 px added to the line
            // heights is padding, with 4 px of it above the first line.
            float contentHeight = isMinimized.Value ? 0f : (logHeight + 8f);
            float totalHeight = titleHeight + contentHeight;

            Color origColor = GUI.color;

            // The wooden style draws the "woodpanel_settings" sprite from Jotunn, looked up once
            // and cached. It falls back to the plain background texture when the sprite is not
            // found. This branch does not apply the fade or the BackgroundAlpha setting.
            if (useWoodpanelStyle.Value)
            {
                if (woodSprite == null && GUIManager.Instance != null)
                {
                    woodSprite = GUIManager.Instance.GetSprite("woodpanel_settings");
                }

                if (woodSprite != null)
                {
                    DrawSlicedSprite(new Rect(x, y, width, totalHeight), woodSprite);
                }
                else
                {
                    GUI.DrawTexture(new Rect(x, y, width, totalHeight), bgTexture);
                }
            }
            else
            {
                // The background alpha is the configured opacity multiplied by the fade factor, so
                // the box fades smoothly instead of vanishing at once.
                GUI.color = new Color(0.04f, 0.04f, 0.05f, backgroundAlpha.Value * alphaMult);
                GUI.DrawTexture(new Rect(x, y, width, totalHeight), bgTexture);

                GUI.color = new Color(0.2f, 0.16f, 0.12f, 0.85f * alphaMult);
                GUI.DrawTexture(new Rect(x, y, width, titleHeight), titleTexture);
                GUI.color = origColor;

                // A 2 px line at the top and a 1 px line under the title are always drawn. The
                // side and bottom borders wrap the whole box only when ShowContentBorder is on;
                // otherwise the sides cover just the title bar.
                GUI.color = new Color(0.55f, 0.42f, 0.26f, 0.95f * alphaMult);
                GUI.DrawTexture(new Rect(x, y, width, 2), borderTexture);
                GUI.DrawTexture(new Rect(x, y + titleHeight, width, 1), borderTexture);

                if (showContentBorder.Value)
                {
                    GUI.DrawTexture(new Rect(x, y + totalHeight - 2, width, 2), borderTexture);
                    GUI.DrawTexture(new Rect(x, y, 2, totalHeight), borderTexture);
                    GUI.DrawTexture(new Rect(x + width - 2, y, 2, totalHeight), borderTexture);
                }
                else
                {
                    GUI.DrawTexture(new Rect(x, y, 2, titleHeight), borderTexture);
                    GUI.DrawTexture(new Rect(x + width - 2, y, 2, titleHeight), borderTexture);
                }
                GUI.color = origColor;
            }

            // The title leaves the rightmost 90 px of the bar free for the three buttons.
            Rect titleRect = new Rect(x + 8, y, width - 90, titleHeight);
            GUI.Label(titleRect, "<color=#ff9900><b>Combat Log</b></color>", titleStyle);

            float btnW = 20f;
            float btnH = 18f;
            float btnY = y + 2f;

            // "P" means pinned and "A" means auto-hide. The middle glyph shows ▲ when minimised
            // and a dash when expanded.
            string pinGlyph = isPinned.Value ? "P" : "A";
            string toggleGlyph = isMinimized.Value ? "▲" : "—";
            string closeGlyph = "✕";

            // The three buttons sit 24 px apart at the right of the title bar. The resize grip is
            // the 16 px square in the bottom right corner of the whole box.
            Rect pinRect = new Rect(x + width - 70f, btnY, btnW, btnH);
            Rect toggleRect = new Rect(x + width - 46f, btnY, btnW, btnH);
            Rect closeRect = new Rect(x + width - 22f, btnY, btnW, btnH);
            Rect resizeRect = new Rect(x + width - 16f, y + totalHeight - 16f, 16f, 16f);

            Vector2 mousePos = Event.current.mousePosition;
            bool pinHover = isMouseMode && pinRect.Contains(mousePos);
            bool toggleHover = isMouseMode && toggleRect.Contains(mousePos);
            bool closeHover = isMouseMode && closeRect.Contains(mousePos);

            string pinLabel = pinHover ? "<color=#ffffff><b>" + pinGlyph + "</b></color>" : "<color=#ffcc66>" + pinGlyph + "</color>";
            string toggleLabel = toggleHover ? "<color=#ffffff><b>" + toggleGlyph + "</b></color>" : "<color=#ffcc66>" + toggleGlyph + "</color>";
            string closeLabel = closeHover ? "<color=#ff4d4d><b>" + closeGlyph + "</b></color>" : "<color=#ffcc66>" + closeGlyph + "</color>";

            // The buttons and mouse handling are only live in mouse mode. Outside it the same
            // glyphs are drawn as labels further down, so the bar looks the same but ignores
            // clicks.
            if (isMouseMode)
            {
                if (GUI.Button(pinRect, pinLabel, btnStyle))
                {
                    isPinned.Value = !isPinned.Value;
                    // Pin, minimise and close each save the config at once, so the choice survives
                    // a restart.
                    Config.Save();
                }
                if (GUI.Button(toggleRect, toggleLabel, btnStyle))
                {
                    isMinimized.Value = !isMinimized.Value;
                    Config.Save();
                }
                if (GUI.Button(closeRect, closeLabel, btnStyle))
                {
                    enableLiveCombatLog.Value = false;
                    Config.Save();
                }

                Event e = Event.current;

                // The drag area is the title bar minus its right 75 px, so a press on one of the
                // buttons never starts a drag.
                Rect dragRect = new Rect(x, y, width - 75f, titleHeight);
                // Resize is tested before drag, and only while expanded, because the grip is only
                // drawn then. Each handled event is consumed with Use so other GUI code does not
                // also react to it.
                if (e.type == EventType.MouseDown && !isMinimized.Value && resizeRect.Contains(e.mousePosition))
                {
                    isResizingLog = true;
                    resizeStartMousePos = e.mousePosition;
                    resizeStartWidth = width;
                    resizeStartHeight = totalHeight;
                    e.Use();
                }
                else if (e.type == EventType.MouseDrag && isResizingLog)
                {
                    Vector2 delta = e.mousePosition - resizeStartMousePos;
                    // Width is clamped to at least 280 px and to no more than the space left
                    // between the box's x position and 10 px before the screen edge.
                    boxWidth.Value = Mathf.Clamp(resizeStartWidth + delta.x, 280f, Screen.width - x - 10f);

                    float newTotalHeight = resizeStartHeight + delta.y;
                    // The dragged height is turned into a line count and clamped to 3 through 25.
                    // For example, with 13 pt text a new height of 200 px gives (200 − 24 − 8) /
                    // 20 = 8.4, which rounds to 8 lines.
                    int computedLines = Mathf.Clamp(Mathf.RoundToInt((newTotalHeight - titleHeight - 8f) / entryHeight), 3, 25);
                    maxLogLines.Value = computedLines;

                    e.Use();
                }
                else if (e.type == EventType.MouseUp && isResizingLog)
                {
                    // Width and line count are written to the config on every drag step but saved
                    // to disk only when the mouse is released.
                    isResizingLog = false;
                    Config.Save();
                    e.Use();
                }
                else if (e.type == EventType.MouseDown && dragRect.Contains(e.mousePosition))
                {
                    isDraggingLog = true;
                    dragStartMousePos = e.mousePosition;
                    dragStartBoxPos = new Vector2(boxPositionX.Value, boxPositionY.Value);
                    e.Use();
                }
                else if (e.type == EventType.MouseDrag && isDraggingLog)
                {
                    Vector2 delta = e.mousePosition - dragStartMousePos;
                    // GUI coordinates start at the top left, matching the box position settings,
                    // so the clamp keeps the whole box on screen.
                    boxPositionX.Value = Mathf.Clamp(dragStartBoxPos.x + delta.x, 0f, Screen.width - width);
                    boxPositionY.Value = Mathf.Clamp(dragStartBoxPos.y + delta.y, 0f, Screen.height - totalHeight);
                    e.Use();
                }
                else if (e.type == EventType.MouseUp && isDraggingLog)
                {
                    isDraggingLog = false;
                    Config.Save();
                    e.Use();
                }
            }
            else
            {
                GUI.Label(pinRect, pinLabel, btnStyle);
                GUI.Label(toggleRect, toggleLabel, btnStyle);
                GUI.Label(closeRect, closeLabel, btnStyle);
            }

            if (!isMinimized.Value)
            {
                // Lines start 4 px below the title bar and stack downward using the heights
                // measured earlier, so wrapped lines push the later ones down.
                float cy = y + titleHeight + 4f;
                if (displayEvents.Count == 0)
                {
                    GUI.Label(new Rect(x + 8f, cy, width - 16f, entryHeight), "<color=#888888><i>No recent combat events</i></color>", textStyle);
                }
                else
                {
                    for (int i = 0; i < messages.Count; i++)
                    {
                        float entryH = heights[i];
                        GUI.Label(new Rect(x + 8f, cy, maxTextWidth, entryH), messages[i], textStyle);
                        cy += entryH;
                    }
                }

                if (isMouseMode)
                {
                    // The grip glyph is drawn only in mouse mode, when resizing is possible.
                    GUI.Label(resizeRect, "<color=#8b7355>◢</color>", btnStyle);
                }
            }
        }

        /// <summary>
        /// Turns one event into a rich text line for the live log. Incoming damage might read
        /// "-12.5 [Wolf (Slash)] (HP: 37.5)", and outgoing damage "+8.0 -&gt; Wolf (Pierce)". Tick
        /// counts, blocked amounts, parries and crit markers are added only when they apply. An
        /// unknown event type gives an empty string.
        /// </summary>
        private static string FormatCombatEventLine(CombatEvent ev)
        {
            switch (ev.eventType)
            {
                case CombatEventType.IncomingDamage:
                    // The damage type is left out when it equals the attacker name, ignoring case.
                    // This avoids lines such as "[Fall (Fall)]" for environmental damage, where
                    // both values are the same label.
                    string typeSuffix = (!string.IsNullOrEmpty(ev.damageType) && !string.Equals(ev.entityName, ev.damageType, StringComparison.OrdinalIgnoreCase))
                        ? " (" + ev.damageType + ")" : "";
                    string blockedTag = ev.blockedAmount > 0f ? string.Format(" [<color=#ffd700>Blocked {0:0.0}</color>]", ev.blockedAmount) : "";
                    string hitsStr = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";
                    return string.Format(
                        "<color=#ff4d4d><b>-{0:0.0}</b></color> [{1}{2}{3}]{4} <color=#e0e0e0>(HP: {5:0.0})</color>",
                        ev.amount,
                        ev.entityName,
                        typeSuffix,
                        hitsStr,
                        blockedTag,
                        ev.healthAfter
                    );

                case CombatEventType.OutgoingDamage:
                    string sym = damageIndicatorSymbol.Value;
                    if (string.IsNullOrEmpty(sym) || sym == "None") sym = "";
                    // The marker is added only for crits or weaknesses, and only when a symbol
                    // other than "None" is configured.
                    string flair = (ev.isCritOrWeakness && !string.IsNullOrEmpty(sym)) ? " <color=#00ff88>" + sym + "</color>" : "";
                    string typeStr = !string.IsNullOrEmpty(ev.damageType) ? " (" + ev.damageType + ")" : "";
                    string hitCount = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";

                    // A minion's or pet's name is shown in front of the amount in purple. Resisted
                    // hits use grey instead of gold for the amount.
                    string source = !string.IsNullOrEmpty(ev.sourceName) ? "<color=#c4b5fd>[" + ev.sourceName + "]</color> " : "";
                    string colorHex = ev.isResisted ? "#aaaaaa" : "#ffcc00";

                    return string.Format(
                        "{0}<color={1}><b>+{2:0.0}</b></color>{3} -> {4}{5}{6}",
                        source,
                        colorHex,
                        ev.amount,
                        flair,
                        ev.entityName,
                        typeStr,
                        hitCount
                    );

                case CombatEventType.IncomingHeal:
                    string healHits = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";
                    return string.Format(
                        "<color=#00ff88><b>+{0:0.0} HP</b></color> [{1}{2}] <color=#e0e0e0>(HP: {3:0.0})</color>",
                        ev.amount,
                        ev.entityName,
                        healHits,
                        ev.healthAfter
                    );

                case CombatEventType.Blocked:
                    string parryTag = ev.isParry ? " [<color=#ffd700>Parry!</color>]" : "";
                    return string.Format(
                        "<color=#33ccff><b>Blocked {0:0.0}</b></color> from {1}{2} <color=#e0e0e0>(HP: {3:0.0})</color>",
                        ev.amount,
                        ev.entityName,
                        parryTag,
                        ev.healthAfter
                    );
            }
            return "";
        }

        /// <summary>
        /// Rebuilds the history panel from the current death report's timeline, not from the live
        /// event list. Heals, blocks and other events each get their own prefix symbol. An empty or
        /// missing timeline gives a "No hit history" line under the heading.
        /// </summary>
        public static void UpdateDamageHistoryText()
        {
            if (Instance == null || Instance.damageHistoryText == null) return;

            string text = "<color=#87CEFA><b>Last 10 Hits Timeline (Reverse Chronological):</b></color>\n";
            List<CombatEvent> logs = currentDeathReport?.timeline;
            if (logs == null || logs.Count == 0)
            {
                text += "<color=white>No hit history in this report.</color>";
            }
            else
            {
                foreach (var ev in logs)
                {
                    if (ev.eventType == CombatEventType.IncomingHeal)
                    {
                        string hitsStr = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";
                        text += string.Format("+ <color=#00ff88><b>{0}</b>: +{1:0.0} HP{2}</color> (HP left: {3:0.0})\n",
                            ev.entityName, ev.amount, hitsStr, ev.healthAfter);
                    }
                    else if (ev.eventType == CombatEventType.Blocked)
                    {
                        text += string.Format("o <color=#33ccff><b>Blocked {0:0.0} dmg</b></color> from {1} (HP left: {2:0.0})\n",
                            ev.amount, ev.entityName, ev.healthAfter);
                    }
                    else
                    {
                        // Every event that is neither a heal nor a block, outgoing damage
                        // included, is printed in the damage format here, with [FATAL] marking the
                        // killing blow.
                        string fatalStr = ev.isFatal ? "<color=#ff3333><b>[FATAL]</b></color> " : "";
                        string typeStr = (!string.IsNullOrEmpty(ev.damageType) && !string.Equals(ev.entityName, ev.damageType, StringComparison.OrdinalIgnoreCase))
                            ? " <color=#B0C4DE>[" + ev.damageType + "]</color>" : "";
                        string blockedStr = ev.blockedAmount > 0f ? string.Format(" (<color=yellow>Blocked: {0:0.0}</color>)", ev.blockedAmount) : "";
                        string hitsStr = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";
                        text += string.Format("- {0}<b>{1}</b>: {2:0.0} dmg{3}{4}{5} (HP left: {6:0.0})\n",
                            fatalStr, ev.entityName, ev.amount, typeStr, blockedStr, hitsStr, ev.healthAfter);
                    }
                }
            }

            SetDamageHistoryText(text);
        }

        /// <summary>
        /// Builds the report as rich text: killer, fatal hit with overkill and blocked amounts,
        /// skills lost, and the status effects active at death. With forSaveFile true, and a
        /// non-empty timeline, it also appends a timeline section. SaveCurrentReport strips the
        /// tags from that output, and OnDropdownChanged later finds these labels and headings again
        /// by plain text.
        /// </summary>
        public static string GenerateReportContent(bool forSaveFile = false)
        {
            if (currentDeathReport == null)
            {
                return "<color=#87CEFA><b>Autopsy Report:</b></color>\nNo autopsy report available yet.";
            }

            string formattedDamage = currentDeathReport.damageType;
            // Overkill and blocked amounts are printed only when above zero, in parentheses. Those
            // are the forms the regexes in OnDropdownChanged look for.
            if (currentDeathReport.overkillAmount > 0f)
            {
                formattedDamage += string.Format(" (<color=red>{0:0.0} Overkill</color>)", currentDeathReport.overkillAmount);
            }

            if (currentDeathReport.fatalBlockedDamage > 0f)
            {
                formattedDamage += string.Format(" (<color=yellow>Blocked: {0:0.0}</color>)", currentDeathReport.fatalBlockedDamage);
            }

            string text = "<color=#87CEFA><b>Killer:</b></color> " + currentDeathReport.killerName + "\n";
            text += "<color=#87CEFA><b>Fatal hit:</b></color> " + formattedDamage + "\n\n";

            text += "<color=#87CEFA><b>Skills Lost:</b></color>\n";
            // An empty skill list is explained by the no-skill-drain flag when it is set.
            // Otherwise a general explanation is printed.
            if (currentDeathReport.skillLosses.Count == 0)
            {
                if (currentDeathReport.hadNoSkillDrainBuff)
                {
                    text += "No skill loss (Prevented by 'No skill drain' buff)\n";
                }
                else
                {
                    text += "No skill loss (Prevented by World Modifier or Mod?)\n";
                }
            }
            else
            {
                foreach (string skill in currentDeathReport.skillLosses)
                {
                    text += skill + "\n";
                }
            }

            text += "\n<color=#87CEFA><b>Active Status Effects at time of death:</b></color>\n";
            if (currentDeathReport.activeStatusEffects.Count == 0)
            {
                text += "- None\n";
            }
            else
            {
                foreach (string status in currentDeathReport.activeStatusEffects)
                {
                    text += "- " + status + "\n";
                }
            }

            if (forSaveFile && currentDeathReport.timeline.Count > 0)
            {
                // This heading text is the first marker OnDropdownChanged searches for to split a
                // saved file. Changing it means older matches will fall through to the shorter
                // fallbacks.
                text += "\n<color=#87CEFA><b>Last 10 Hits Timeline:</b></color>\n";
                foreach (var ev in currentDeathReport.timeline)
                {
                    if (ev.eventType == CombatEventType.IncomingHeal)
                    {
                        string hitsStr = (ev.tickCount > 1) ? string.Format(" ({0} ticks)", ev.tickCount) : "";
                        text += string.Format("+ {0}: +{1:0.0} HP{2} (HP left: {3:0.0})\n",
                            ev.entityName, ev.amount, hitsStr, ev.healthAfter);
                    }
                    else if (ev.eventType == CombatEventType.Blocked)
                    {
                        text += string.Format("o Blocked {0:0.0} dmg from {1} (HP left: {2:0.0})\n",
                            ev.amount, ev.entityName, ev.healthAfter);
                    }
                    else if (ev.eventType == CombatEventType.IncomingDamage)
                    {
                        string fatalStr = ev.isFatal ? "[FATAL] " : "";
                        string blockedStr = ev.blockedAmount > 0f ? string.Format(" (Blocked: {0:0.0})", ev.blockedAmount) : "";
                        string typeStr = (!string.IsNullOrEmpty(ev.damageType) && !string.Equals(ev.entityName, ev.damageType, StringComparison.OrdinalIgnoreCase))
                            ? " [" + ev.damageType + "]" : "";
                        text += string.Format("- {0}{1}: {2:0.0} dmg{3}{4} (HP left: {5:0.0})\n",
                            fatalStr, ev.entityName, ev.amount, typeStr, blockedStr, ev.healthAfter);
                    }
                }
            }

            return text;
        }

        /// <summary>
        /// Refreshes the report text area with the live report, without the timeline, which the
        /// history panel shows instead.
        /// </summary>
        public static void UpdateReportText()
        {
            if (Instance == null || Instance.reportText == null) return;
            Instance.reportText.text = GenerateReportContent(false);
        }
    }
}
