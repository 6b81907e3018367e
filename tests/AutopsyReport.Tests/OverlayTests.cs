/*
 * Tests the live combat log overlay drawn with immediate-mode GUI: which lines it draws and in
 * what order, which kinds each show setting hides, when it fades or hides, and how mouse clicks
 * and drags on it change and save settings. Each test hits a boar with 10000 health, so no hit
 * kills it. It then runs frames through EngineHost and reads GUI.drawn, the settings or the config
 * file on disk. Mouse input only acts while Cursor.visible is true, as the click test shows.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

namespace AutopsyReport.Tests;

public class OverlayTests : PluginHost
{
    /// <summary>
    /// Text drawn in place of entries when no entry is shown.
    /// </summary>
    private const string Placeholder = "<color=#888888><i>No recent combat events</i></color>";
    private readonly Character boar;

    public OverlayTests()
    {
        boar = Spawn<Character>("Boar(Clone)", "Boar");
        boar.m_health = 10000f;
    }

    /// <summary>
    /// Read anew on each use, so it reflects what the plug-in last saved to disk.
    /// </summary>
    private string Cfg => File.ReadAllText(Path.Combine(ConfigFolder, "zenroVel.AutopsyReport.cfg"));

    private static void Drag(Vector2 from, Vector2 to)
    {
        // All three queued events are handled on the next frame, so a whole drag completes in one
        // frame.
        EngineHost.QueueMouse(EventType.MouseDown, from);
        EngineHost.QueueMouse(EventType.MouseDrag, to);
        EngineHost.QueueMouse(EventType.MouseUp, to);
        EngineHost.Frame();
    }

    private static void Click(float x)
    {
        // In these tests, y 660 lies on the title row, where x 415, 440 and 465 hit the pin,
        // minimize and close buttons.
        EngineHost.QueueMouse(EventType.MouseDown, new Vector2(x, 660f));
        EngineHost.Frame();
    }

    [Fact]
    public void TheOverlayDrawsTheNewestEntriesInTheirOrder()
    {
        isPinned.Value = true;
        EngineHost.Frame();
        Assert.Equal("<color=#ff9900><b>Combat Log</b></color>", Screen[0]);
        Assert.Contains(Placeholder, Screen);

        // Ten hits of 1 to 10. Only the eight newest, +10.0 down to +3.0, are drawn, newest first
        // by default.
        for (int i = 1; i <= 10; i++) boar.Damage(Blunt(LocalPlayer, i));
        EngineHost.Frame();
        List<string> lines = Screen.Where(t => t.Contains(" -> Boar")).ToList();
        Assert.Equal(8, lines.Count);
        Assert.Equal("<color=#ffcc00><b>+10.0</b></color> -> Boar (Blunt)", lines[0]);
        Assert.StartsWith("<color=#ffcc00><b>+3.0</b></color>", lines[7]);

        // Switching to NewestAtBottom must draw the same lines in reverse order.
        scrollDirection.Value = LogScrollDirection.NewestAtBottom;
        EngineHost.Frame();
        Assert.Equal(Enumerable.Reverse(lines), Screen.Where(t => t.Contains(" -> Boar")));
    }

    [Fact]
    public void EachKindOfEntryFollowsItsShowSetting()
    {
        Character wolf = Spawn<Character>("Wolf(Clone)", "Wolf");
        wolf.m_tamed = true;
        LocalPlayer.m_blocking = true;
        LocalPlayer.m_blockPower = 5f;
        LocalPlayer.Damage(Blunt(boar, 5f));
        LocalPlayer.Damage(Blunt(boar, 20f));
        boar.Damage(Blunt(LocalPlayer, 5f));
        // With the tamed wolf as attacker, the hit is drawn in the minion color.
        boar.Damage(Blunt(wolf, 5f));
        LocalPlayer.Heal(5f);

        var kinds = new (ConfigEntry<bool> setting, string start)[]
        {
            (showBlockedDamage, "<color=#33ccff>"), (showIncomingDamage, "<color=#ff4d4d>"), (showOutgoingDamage, "<color=#ffcc00>"),
            (showMinionDamage, "<color=#c4b5fd>"), (showActiveHeals, "<color=#00ff88>"),
        };
        // Sums the lines that start with any of the five kind colors. With one kind hidden, the
        // others must still sum to 4; across all five kinds this means each event made exactly one
        // line.
        int Shown() => kinds.Sum(k => Screen.Count(t => t.StartsWith(k.start)));
        foreach (var (setting, start) in kinds)
        {
            setting.Value = false;
            EngineHost.Frame();
            Assert.DoesNotContain(Screen, t => t.StartsWith(start));
            Assert.Equal(4, Shown());
            setting.Value = true;
        }
        // With every kind hidden, the placeholder returns even though the log was not cleared.
        foreach (var kind in kinds) kind.setting.Value = false;
        EngineHost.Frame();
        Assert.Contains(Placeholder, Screen);
    }

    [Fact]
    public void TheOverlayFadesAfterItsDelayUnlessPinnedOrInMouseModeAndIsHiddenWithTheHud()
    {
        boar.Damage(Blunt(LocalPlayer, 5f));
        // At 8.75 s after the hit, the first drawn item has alpha 0.36, half the 0.72 drawn while
        // pinned. One second later nothing is drawn.
        EngineHost.Frame(8.75f);
        Assert.Equal(0.36f, GUI.drawn[0].color.a, 3);
        EngineHost.Frame(1f);
        Assert.Empty(GUI.drawn);

        isPinned.Value = true;
        EngineHost.Frame();
        Assert.Equal(0.72f, GUI.drawn[0].color.a, 3);
        isPinned.Value = false;
        // An open menu counts as mouse mode, which keeps the faded log drawn.
        Menu.s_visible = true;
        EngineHost.Frame();
        Assert.NotEmpty(GUI.drawn);

        // The log is hidden while the user has hidden the HUD, while there is no local player, and
        // while the live log setting is off.
        Hud.instance = new Hud { m_userHidden = true };
        EngineHost.Frame();
        Assert.Empty(GUI.drawn);
        Hud.instance = null;
        Player.m_localPlayer = null;
        EngineHost.Frame();
        Assert.Empty(GUI.drawn);
        Player.m_localPlayer = LocalPlayer;
        enableLiveCombatLog.Value = false;
        EngineHost.Frame();
        Assert.Empty(GUI.drawn);
    }

    [Fact]
    public void InMouseModeTheTitleButtonsPinMinimizeAndCloseTheLog()
    {
        boar.Damage(Blunt(LocalPlayer, 5f));
        // Without a visible cursor the click does nothing, and the pin setting stays off.
        Click(415f);
        Assert.False(isPinned.Value);

        Cursor.visible = true;
        Click(415f);
        Assert.True(isPinned.Value);
        Assert.Contains("IsPinned = True", Cfg);
        Click(440f);
        Assert.True(isMinimized.Value);
        Assert.DoesNotContain(Screen, t => t.Contains(" -> Boar"));
        Assert.Contains("<color=#ffffff><b>▲</b></color>", Screen);
        Click(465f);
        Assert.Empty(GUI.drawn);
        Assert.Contains("EnableLiveCombatLog = False", Cfg);
    }

    [Fact]
    public void DraggingTheTitleMovesTheLogAndTheGripResizesItWithinTheScreen()
    {
        Cursor.visible = true;
        // A drag of (5000, -5000) is clamped so the box stays on screen: x stops at 1460 and y at
        // 0, and the new position is saved to the config file.
        Drag(new Vector2(100f, 660f), new Vector2(5100f, -4340f));
        Assert.Equal((1460f, 0f), (boxPositionX.Value, boxPositionY.Value));
        Assert.Contains("BoxPositionX = 1460", Cfg);

        // Dragging the grip 1000 left and 500 down gives width 280 and 25 lines. Dragging it 1000
        // right and 1000 up gives width 450 and 3 lines, and the line count is saved.
        Drag(new Vector2(1910f, 40f), new Vector2(910f, 540f));
        Assert.Equal((280f, 25), (boxWidth.Value, maxLogLines.Value));
        Drag(new Vector2(1730f, 40f), new Vector2(2730f, -960f));
        Assert.Equal((450f, 3), (boxWidth.Value, maxLogLines.Value));
        Assert.Contains("MaxLogLines = 3", Cfg);
    }

    [Fact]
    public void TheWoodStyleDrawsANineSlicePanelAndWordWrapGrowsLongLines()
    {
        useWoodpanelStyle.Value = true;
        boar.m_name = "Boar of the black forest that roots beneath the old birch trees";
        boar.Damage(Blunt(LocalPlayer, 5f));
        EngineHost.Frame();
        // Drawn items with no text are the nine slice images. The 16 by 16 corners sit at (20,
        // 650) and (464, 686), so the panel spans x 20 to 480 and y 650 to 702.
        List<Rect> slices = GUI.drawn.Where(d => d.text == null).Select(d => d.rect).ToList();
        Assert.Equal(9, slices.Count);
        Assert.Equal(new Rect(20f, 650f, 16f, 16f), slices[0]);
        Assert.Equal(new Rect(464f, 686f, 16f, 16f), slices[8]);
        Assert.Equal(20f, GUI.drawn.Single(d => d.text?.Contains(" -> ") == true).rect.height);

        // With word wrap on, the long boar name pushes its line past the single 20 px row height.
        wordWrapCombatLog.Value = true;
        EngineHost.Frame();
        Assert.True(GUI.drawn.Single(d => d.text?.Contains(" -> ") == true).rect.height > 20f);
    }
}
