/*
 * Checks what loading the plug-in leaves behind: the settings file it writes, the Harmony patches
 * it owns, and the hidden report window it builds under Jotunn's front GUI layer. It then checks
 * that destroying the plug-in's object removes every one of those patches.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace AutopsyReport.Tests;

public class LoadTests : PluginHost
{
    [Fact]
    public void LoadBindsTheSettingsPatchesTheGameAndBuildsTheHiddenWindow()
    {
        string cfg = File.ReadAllText(Path.Combine(ConfigFolder, "zenroVel.AutopsyReport.cfg"));
        // Counts lines that start with a key followed by " = ", which is one line per bound
        // setting.
        Assert.Equal(28, Regex.Matches(cfg, @"^\w+ = ", RegexOptions.Multiline).Count);
        Assert.Contains("ToggleHotkey = F8", cfg);
        Assert.Contains("ToggleCombatLogHotkey = F9", cfg);
        Assert.Contains("ScrollDirection = NewestAtTop", cfg);

        var patched = Harmony.GetAllPatchedMethods().Where(PatchedByPlugin).ToList();
        Assert.Equal(9, patched.Count);
        Assert.Contains(AccessTools.Method(typeof(Character), nameof(Character.Damage)), patched);

        GameObject panel = Field<GameObject>("reportPanel");
        Assert.False(panel.activeSelf);
        Assert.Same(GUIManager.CustomGUIFront.transform, panel.transform.parent);
        Assert.Equal(new[] { "Current Death (Live)" }, Field<Dropdown>("historyDropdown").options);
        Assert.False(Field<GameObject>("damageHistoryPanel").activeSelf);
        // GetComponentsInChildren skips inactive objects by default, so the panel is shown first;
        // the buttons are then read in hierarchy order.
        panel.SetActive(true);
        string[] buttons = { "X", "Close", "Auto Save: OFF", "Save to File", "Reset Layout", "Combat Log: ON", "Clear Old Reports", "Damage History" };
        Assert.Equal(buttons, panel.GetComponentsInChildren<Button>().Select(b => b.GetComponentInChildren<Text>().text));
        Assert.StartsWith("Press [TAB] for mouse", Field<Text>("hintText").text);

        // Destroying the plug-in's object runs its OnDestroy, which must unpatch every method the
        // plug-in owns.
        Object.Destroy(Plugin.gameObject);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), PatchedByPlugin);

        // Filters by the plug-in's Harmony owner id, so patches owned by anything else are
        // ignored.
        static bool PatchedByPlugin(System.Reflection.MethodBase method) => Harmony.GetPatchInfo(method).Owners.Contains(AutopsyReportPlugin.PluginId);
    }
}
