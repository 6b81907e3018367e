/*
 * Tests the uGUI autopsy report window: opening it with the F8 hotkey, its close, reset, save,
 * auto-save, history and combat log buttons, and the dropdown that reloads saved report files.
 * Tests kill the local player with Kill, save with SaveCurrentReport, or open the window directly
 * through the static showReport flag. Text is read from the plug-in's private Text fields, buttons
 * are found by their visible label, and saved files are listed from the test's own
 * AutopsyReportLogs folder.
 */
using System.IO;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

namespace AutopsyReport.Tests;

public class ReportWindowTests : PluginHost
{
    private GameObject Panel => Field<GameObject>("reportPanel");
    private GameObject HistoryPanel => Field<GameObject>("damageHistoryPanel");
    private string ReportText => Field<Text>("reportText").text;
    private string HistoryText => Field<Text>("damageHistoryText").text;

    /// <summary>
    /// The window follows the showReport flag on the next frame.
    /// </summary>
    private void Open()
    {
        showReport = true;
        EngineHost.Frame();
    }

    [Fact]
    public void TheHotkeyOpensTheWindowWhenThereIsAReportAndItsButtonsWork()
    {
        // Binding inventory to Tab is what puts [Tab] into the hint text checked below.
        ZInput.instance = new ZInput { m_boundKeys = { ["inventory"] = "Tab" } };
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        // With no death and no saved file, the hotkey only shows a message and leaves the window
        // closed.
        Assert.Equal("No Autopsy Data available yet!", MessageHud.instance.m_lastMessage);
        Assert.False(Panel.activeSelf);

        Kill(Spawn<Character>("Troll(Clone)", "Troll of the mountain pass that guards the old northern road"));
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Assert.True(Panel.activeSelf);
        Assert.StartsWith("<color=#87CEFA><b>Killer:</b></color> Troll of the mountain", ReportText);
        Assert.Equal("Press [Tab] for mouse (window is draggable).\nPress [F8] to toggle.", Field<Text>("hintText").text);

        Button("Damage History").onClick.Invoke();
        Assert.True(HistoryPanel.activeSelf);
        Assert.Contains("[FATAL]</b></color> <b>Troll of the mountain", HistoryText);
        // The history panel is 560 wide, and its text is 20 narrower at 540.
        Assert.Equal(560f, HistoryPanel.GetComponent<RectTransform>().sizeDelta.x);
        Assert.Equal(540f, Field<Text>("damageHistoryText").GetComponent<RectTransform>().sizeDelta.x);

        Panel.GetComponent<RectTransform>().anchoredPosition = new Vector2(300f, 300f);
        Button("Reset Layout").onClick.Invoke();
        // Reset Layout moves the window back to (0, -20) from wherever it was dragged.
        Assert.Equal(new Vector2(0f, -20f), Panel.GetComponent<RectTransform>().anchoredPosition);

        foreach (string close in new[] { "X", "Close" })
        {
            // Both close buttons hide the window and the history panel; Open reopens it for the
            // next button.
            Button(close).onClick.Invoke();
            EngineHost.Frame();
            Assert.False(Panel.activeSelf || HistoryPanel.activeSelf);
            Open();
        }
        // Escape also closes the window.
        EngineHost.PressKey(KeyCode.Escape);
        EngineHost.Frame();
        Assert.False(Panel.activeSelf);
    }

    [Fact]
    public void SaveWritesTheReportAndTheButtonSaysSoForTwoSeconds()
    {
        Kill(Spawn<Character>("Troll(Clone)", "Troll"));
        Open();
        Button save = Button("Save to File");
        Text label = save.GetComponentInChildren<Text>();
        save.onClick.Invoke();
        // One click writes exactly one file into the logs folder.
        string file = Assert.Single(SavedReports());
        Assert.Equal("<color=#00ff00>Saved!</color>", label.text);
        // Nineteen 0.1 s frames are 1.9 s, still inside the two seconds. Two more frames pass 2.0
        // s, and the label returns.
        Frames(19);
        Assert.Equal("<color=#00ff00>Saved!</color>", label.text);
        Frames(2);
        Assert.Equal("Save to File", label.text);

        File.Delete(file);
        Button autoSave = Button("Auto Save: OFF");
        // Turning auto save on writes the setting to the config file and also saves the current
        // report at once, refilling the folder emptied above.
        autoSave.onClick.Invoke();
        Assert.True(autoSaveEnabled.Value);
        Assert.Contains("AutoSave = True", File.ReadAllText(Path.Combine(ConfigFolder, "zenroVel.AutopsyReport.cfg")));
        Assert.Single(SavedReports());
        Frames(21);
        Assert.Equal(("Auto Save: ON", Color.green), (autoSave.GetComponentInChildren<Text>().text, autoSave.GetComponentInChildren<Text>().color));
        // Turning auto save off saves nothing new.
        autoSave.onClick.Invoke();
        Assert.False(autoSaveEnabled.Value);
        Assert.Equal("Auto Save: OFF", autoSave.GetComponentInChildren<Text>().text);
        Assert.Single(SavedReports());

        // Toggles on then off, then saves twice a second apart. 2.1 s after the second save, the
        // labels must read OFF and Save to File again.
        autoSave.onClick.Invoke();
        autoSave.onClick.Invoke();
        save.onClick.Invoke();
        Frames(10);
        save.onClick.Invoke();
        Frames(21);
        Assert.Equal(("Auto Save: OFF", "Save to File"), (autoSave.GetComponentInChildren<Text>().text, label.text));
    }

    [Fact]
    public void ASavedReportLoadsBackFromTheDropdownAndClearingKeepsTheNewest()
    {
        // A level-2 troll is shown with one star in the loaded report.
        Kill(Spawn<Character>("Troll(Clone)", "Troll", 2));
        SaveCurrentReport();
        string saved = Assert.Single(SavedReports());
        // A hand-written report with only a header and a killer line, named as an older save.
        File.WriteAllText(Path.Combine(ConfigFolder, "AutopsyReportLogs", "AutopsyReport_2020-01-02_03-04-05.txt"), "--- AUTOPSY REPORT [2020-01-02 03:04:05] ---\nKiller: Neck\n");
        Open();

        Dropdown dropdown = Field<Dropdown>("historyDropdown");
        // Dropdown labels are file names with the prefix dropped and underscores turned to spaces.
        // Saved entries follow the live entry, newest first.
        string savedName = Path.GetFileNameWithoutExtension(saved).Replace("AutopsyReport_", "").Replace("_", " ");
        Assert.Equal(new[] { "Current Death (Live)", savedName, "2020-01-02 03-04-05" }, dropdown.options);
        dropdown.value = 1;
        // Loaded report text is wrapped in a white color tag.
        Assert.StartsWith("<color=white><color=#87CEFA><b>Killer:</b></color> Troll <color=yellow>★</color>\n<color=#87CEFA><b>Fatal hit:</b></color> 500.0 damage <color=#B0C4DE>[Blunt]</color>", ReportText);
        Assert.Contains("<color=#ff3333><b>[FATAL]</b></color></color> Troll <color=yellow>★</color>: 500.0 dmg <color=#B0C4DE>[Blunt]</color>", HistoryText);
        string loaded = HistoryText;
        // While a file is loaded, the history button keeps the history parsed from that file.
        Button("Damage History").onClick.Invoke();
        Assert.Equal(loaded, HistoryText);
        dropdown.value = 2;
        Assert.Equal("<color=white><color=#87CEFA><b>Killer:</b></color> Neck\n</color>", ReportText);
        // A file with no hit lines shows this note in place of the history.
        Assert.EndsWith("<color=white>No hit history in this report.</color>", HistoryText);

        Button clear = Button("Clear Old Reports");
        // Invoking the pointer-enter trigger shows the button's tooltip.
        clear.GetComponent<EventTrigger>().triggers.Single(t => t.eventID == EventTriggerType.PointerEnter).callback.Invoke(null);
        Assert.Contains(GUIManager.CustomGUIFront.GetComponentsInChildren<Text>(), t => t.text == "Deletes all saved reports except the most recent one.");
        // Clearing keeps only the newest file, resets the dropdown to the live entry with two
        // options left, and shows the live report again.
        clear.onClick.Invoke();
        Assert.Equal(new[] { saved }, SavedReports());
        Assert.Equal((0, 2), (dropdown.value, dropdown.options.Count));
        Assert.StartsWith("<color=#87CEFA><b>Killer:</b></color> Troll", ReportText);
    }

    [Fact]
    public void ASavedFileAloneLetsTheHotkeyOpenTheWindow()
    {
        // With no death yet, the saved file alone is enough for F8 to open the window.
        SaveCurrentReport();
        EngineHost.PressKey(KeyCode.F8);
        Frames(2);
        Assert.True(Panel.activeSelf);
        Assert.Equal("Autopsy Report Opened.", MessageHud.instance.m_lastMessage);
    }

    [Fact]
    public void TheCombatLogSwitchFlipsTheSettingSavesItAndUpdatesTheButton()
    {
        string cfg = Path.Combine(ConfigFolder, "zenroVel.AutopsyReport.cfg");
        Open();
        // Turning the log off turns the label white and writes the setting to disk.
        Button("Combat Log: ON").onClick.Invoke();
        Text label = Field<Text>("combatLogToggleText");
        Assert.Equal(("Combat Log: OFF", Color.white), (label.text, label.color));
        Assert.Contains("EnableLiveCombatLog = False", File.ReadAllText(cfg));

        // F9 turns the log back on, updates the button's text and color, shows a message and saves
        // the setting.
        EngineHost.PressKey(KeyCode.F9);
        EngineHost.Frame();
        Assert.Equal(("Combat Log: ON", Color.green), (label.text, label.color));
        Assert.Equal("Combat Log: Enabled", MessageHud.instance.m_lastMessage);
        Assert.Contains("EnableLiveCombatLog = True", File.ReadAllText(cfg));
    }
}
