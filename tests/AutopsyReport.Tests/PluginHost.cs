/*
 * Gives each test a fresh temp config folder and a named local player. It also offers helpers to
 * spawn characters, build blunt hits, step frames and read the plug-in's private fields through
 * reflection. Order in the constructor matters: the config path is set before the plug-in
 * component is added, and Jotunn's GUI-ready event is raised after it, so the new plug-in's
 * handler builds the window. The state the tests share is static, which is why parallel test runs
 * are disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AutopsyReport.Tests;

/// <summary>
/// Loads the plug-in as the loader and the game do, with its own config folder and the plug-in's
/// static state reset; Dispose destroys what the test made, so OnDestroy unpatches.
/// </summary>
public abstract class PluginHost : IDisposable
{
    /// <summary>
    /// Includes the plug-in's own object, so destroying these also unloads the plug-in.
    /// </summary>
    private readonly List<GameObject> made = new List<GameObject>();
    /// <summary>
    /// A new GUID per test instance keeps each test's config and saved reports apart.
    /// </summary>
    protected readonly string ConfigFolder = Path.Combine(Path.GetTempPath(), "autopsy-" + Guid.NewGuid().ToString("N"));
    protected readonly AutopsyReportPlugin Plugin;
    protected readonly Player LocalPlayer;

    protected PluginHost()
    {
        // Set before the plug-in is added, so its settings file lands in this test's folder.
        Paths.ConfigPath = ConfigFolder;
        // Static plug-in state outlives each test instance, so it is reset to starting values
        // here; -999 puts the last combat action far in the past.
        showReport = hasNewAutopsyData = clearHitsOnNextDamage = false;
        currentDeathReport = null;
        lastCombatActionTime = -999f;
        recentCombatEvents.Clear();
        playerBurningTargets.Clear();
        playerPoisonTargets.Clear();
        playerSpiritTargets.Clear();
        CharacterDamagePatch.lastHit = null;
        CharacterDamagePatch.lastPoisonAttackerName = CharacterDamagePatch.lastFireAttackerName = null;
        // Clears the event's subscribers, so handlers left by earlier plug-in instances don't run
        // on the next raise.
        typeof(GUIManager).GetField(nameof(GUIManager.OnCustomGUIAvailable), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        ZNet.instance = new ZNet();
        ZInput.instance = null;
        Hud.instance = null;
        InventoryGui.s_visible = Menu.s_visible = Cursor.visible = false;
        MessageHud.instance.m_lastMessage = null;

        Plugin = Make("BepInEx_Manager").AddComponent<AutopsyReportPlugin>();
        // Raised only after the component exists, so the plug-in's handler builds the report
        // window.
        GUIManager.RaiseCustomGUIAvailable();
        LocalPlayer = Spawn<Player>("Player", "Ragnar");
        LocalPlayer.m_playerName = "Ragnar";
        Player.m_localPlayer = LocalPlayer;
    }

    public void Dispose()
    {
        made.ForEach(UnityEngine.Object.Destroy);
        // Destroyed so that the next test's raise creates a fresh GUI layer.
        UnityEngine.Object.Destroy(GUIManager.CustomGUIFront);
        Player.m_localPlayer = null;
        // Deleted recursively, since saved reports live in a subfolder.
        Directory.Delete(ConfigFolder, true);
    }

    protected GameObject Make(string name)
    {
        GameObject gameObject = new GameObject(name);
        made.Add(gameObject);
        return gameObject;
    }

    protected T Spawn<T>(string prefab, string name, int level = 1) where T : Character
    {
        T character = Make(prefab).AddComponent<T>();
        character.m_name = name;
        character.m_level = level;
        return character;
    }

    /// <summary>
    /// The hit type defaults to Undefined when not given.
    /// </summary>
    protected static HitData Hit(Character attacker, HitData.DamageTypes damage, HitData.HitType type = HitData.HitType.Undefined)
    {
        return new HitData { m_attacker = attacker, m_damage = damage, m_hitType = type };
    }

    protected static HitData Blunt(Character attacker, float amount) => Hit(attacker, new HitData.DamageTypes { m_blunt = amount });

    /// <summary>
    /// Returns the plug-in's static list itself, not a copy; tests read the newest entry at index
    /// 0.
    /// </summary>
    protected static List<CombatEvent> Log => recentCombatEvents;

    /// <summary>
    /// What the last frame drew as text, in order.
    /// </summary>
    protected static List<string> Screen => GUI.drawn.Where(d => d.text != null).Select(d => d.text).ToList();

    /// <summary>
    /// GetField returns null for an unknown name, so a misspelled field name ends in a
    /// NullReferenceException.
    /// </summary>
    protected T Field<T>(string name) => (T)typeof(AutopsyReportPlugin).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Plugin);

    /// <summary>
    /// Matches the label's current text, so a button whose label has changed must be found by its
    /// new text. First throws if no button matches.
    /// </summary>
    protected static Button Button(string label) => GUIManager.CustomGUIFront.GetComponentsInChildren<Button>().First(b => b.GetComponentInChildren<Text>().text == label);

    /// <summary>
    /// At the 0.1 s default, Frames(20) advances two seconds.
    /// </summary>
    protected static void Frames(int count, float deltaTime = 0.1f)
    {
        for (int i = 0; i < count; i++) EngineHost.Frame(deltaTime);
    }

    protected void Kill(Character killer, float amount = 500f)
    {
        LocalPlayer.Damage(Blunt(killer, amount));
    }

    /// <summary>
    /// Throws if the plug-in has not created the logs folder yet.
    /// </summary>
    protected string[] SavedReports() => Directory.GetFiles(Path.Combine(ConfigFolder, "AutopsyReportLogs"));
}
