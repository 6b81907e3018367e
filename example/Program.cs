// The start: plays the loader's and the game's part around the plug-in (load, GUI up, a creature
// hitting the local player to death, a respawn) and prints what the screen shows.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AutopsyReport;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

// Sets the config folder first, because the plug-in's base constructor reads it when AddComponent
// creates the plug-in. It then raises the GUI event so the plug-in can build its window before the
// game's singletons and characters exist.
Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
new GameObject("BepInEx_Manager").AddComponent<AutopsyReportPlugin>();
GUIManager.RaiseCustomGUIAvailable();

ZNet.instance = new ZNet();
ZInput.instance = new ZInput();
ZInput.instance.m_boundKeys["inventory"] = "Tab";
Localization.instance.AddWord("enemy_troll", "Troll");
Localization.instance.AddWord("skill_swords", "Swords");

Player player = new GameObject("Player").AddComponent<Player>();
player.m_playerName = "Ragnar";
player.m_blocking = true;
player.m_blockPower = 10f;
player.GetSkills().GetSkillList().Add(new Skills.Skill { m_info = new Skills.SkillDef { m_skill = Skills.SkillType.Swords }, m_level = 24.5f });
Player.m_localPlayer = player;
player.OnSpawned();

Humanoid troll = new GameObject("Troll(Clone)").AddComponent<Humanoid>();
troll.m_name = "$enemy_troll";
troll.m_level = 2;

while (player.GetHealth() > 0f)
{
    // Each hit deals 30 blunt damage. The block power of 10 takes 10 off and the Normal modifier
    // keeps the remaining 20, so 100 health reaches 0 on the fifth hit, with one second of frame
    // time between hits.
    player.Damage(new HitData { m_attacker = troll, m_damage = new HitData.DamageTypes { m_blunt = 30f } });
    EngineHost.Frame(1f);
}
PrintScreen("The troll's hits, up to the fatal one");

// Restores full health; the short frame that follows lets Update and OnGUI redraw.
player.OnSpawned();
EngineHost.Frame();
PrintScreen("After the respawn");

static void PrintScreen(string title)
{
    Console.WriteLine("=== " + title);
    // Only the last frame's drawing remains, since each frame clears GUI.drawn before its repaint.
    foreach (var drawing in GUI.drawn.Where(d => d.text != null))
    {
        Console.WriteLine("  " + Plain(drawing.text));
    }
    foreach (Text text in GUIManager.CustomGUIFront.GetComponentsInChildren<Text>())
    {
        Console.WriteLine("  " + Plain(text.text).Replace("\n", "\n  "));
    }
}

static string Plain(string text) => Regex.Replace(text, "<.*?>", "");
