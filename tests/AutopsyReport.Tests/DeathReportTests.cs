/*
 * Drives deaths of the local player through damage and Kill, then checks the resulting report: the
 * killer name, the fatal hit text with overkill and blocked damage, skill losses, active effects,
 * the timeline and the optional saved file. The constructor gives every test a Swords skill at
 * level 20 and a troll spawned with 2, and OnSpawned restores the player between cases.
 */
using System.IO;
using System.Linq;
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

namespace AutopsyReport.Tests;

public class DeathReportTests : PluginHost
{
    private readonly Skills.Skill swords = new Skills.Skill { m_info = new Skills.SkillDef { m_skill = Skills.SkillType.Swords }, m_level = 20f, m_progress = 0.5f };
    private readonly Character troll;

    public DeathReportTests()
    {
        Localization.instance.AddWord("skill_swords", "Swords");
        LocalPlayer.GetSkills().GetSkillList().Add(swords);
        troll = Spawn<Character>("Troll(Clone)", "Troll", 2);
    }

    [Fact]
    public void DeathBuildsTheReport()
    {
        Localization.instance.AddWord("se_rested", "Rested");
        LocalPlayer.GetSEMan().AddStatusEffect(new StatusEffect { m_name = "$se_rested" });
        LocalPlayer.GetFoods().Add(new Player.Food { m_item = new ItemDrop.ItemData { m_shared = { m_name = "Cooked meat" } } });
        LocalPlayer.m_blocking = true;
        LocalPlayer.m_blockPower = 10f;
        // Block power 10 cuts the 50 hit to 40, leaving 60 health, and the 90 hit to 80, so the
        // fatal hit shows 20 overkill and 10 blocked.
        LocalPlayer.Damage(Blunt(troll, 50f));
        LocalPlayer.Damage(Blunt(troll, 90f));

        DeathReportData report = currentDeathReport;
        Assert.Equal("Troll <color=yellow>★</color>", report.killerName);
        Assert.Equal("80.0 damage <color=#B0C4DE>[Blunt]</color>", report.damageType);
        Assert.Equal((20f, 10f), (report.overkillAmount, report.fatalBlockedDamage));
        Assert.Equal(new[] { "- Swords: -1.00 levels" }, report.skillLosses);
        Assert.Equal(new[] { "Rested", "Cooked meat" }, report.activeStatusEffects);
        Assert.Equal(new[] { (true, 80f), (false, 40f) }, report.timeline.Select(e => (e.isFatal, e.amount)));
        Assert.Contains("Fatal hit:</b></color> 80.0 damage <color=#B0C4DE>[Blunt]</color> (<color=red>20.0 Overkill</color>) (<color=yellow>Blocked: 10.0</color>)", GenerateReportContent());
        // With auto-save not switched on, no log folder is created.
        Assert.False(Directory.Exists(Path.Combine(ConfigFolder, "AutopsyReportLogs")));
    }

    [Fact]
    public void RespawnAfterADeathOpensTheReportOnceAndTheNextHitClearsTheOldOnes()
    {
        LocalPlayer.Damage(Blunt(troll, 30f));
        Kill(troll);
        // Respawning after the death opens the report and restores full health.
        LocalPlayer.OnSpawned();
        Assert.True(showReport);
        Assert.Equal(100f, LocalPlayer.GetHealth());
        Assert.Single(Log);

        // The first hit after respawn clears the earlier entries.
        LocalPlayer.Damage(Blunt(troll, 5f));
        Assert.Equal(5f, Assert.Single(Log).amount);
        showReport = false;
        // With no new death, a further respawn leaves the report shut.
        LocalPlayer.OnSpawned();
        Assert.False(showReport);
    }

    [Fact]
    public void AnAttackerlessKillIsPinnedOnItsCause()
    {
        Character blob = Spawn<Character>("Blob(Clone)", "Blob");
        LocalPlayer.Damage(Hit(blob, new HitData.DamageTypes { m_poison = 10f }));
        // The killing tick has no attacker and is pinned on the blob that poisoned the player.
        LocalPlayer.Damage(Hit(null, new HitData.DamageTypes { m_poison = 200f }, HitData.HitType.Poisoned));
        Assert.Equal("Blob", currentDeathReport.killerName);

        var causes = new (HitData hit, string killer)[]
        {
            (Hit(null, new HitData.DamageTypes { m_poison = 500f }), "Poison"),
            (Hit(null, new HitData.DamageTypes { m_fire = 500f }), "Fire"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 500f }, HitData.HitType.Smoke), "Smoke"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 500f }, HitData.HitType.Tree), "Falling Tree"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 500f }), "Object Collision"),
            (Hit(null, new HitData.DamageTypes { m_frost = 500f }), "Environment"),
        };
        foreach (var (hit, killer) in causes)
        {
            // After each respawn the earlier poisoner no longer counts, so the cause itself is
            // named, with frost reading as Environment rather than the log's Freezing.
            LocalPlayer.OnSpawned();
            LocalPlayer.Damage(hit);
            Assert.Equal(killer, currentDeathReport.killerName);
        }
    }

    [Fact]
    public void ANoSkillDrainEffectKeepsTheSkillsAndTheReportSaysWhy()
    {
        // An effect named No Skill Drain stops the skill loss and adds the reason to the report.
        LocalPlayer.GetSEMan().AddStatusEffect(new StatusEffect { m_name = "No Skill Drain" });
        Kill(troll);

        Assert.Equal(20f, swords.m_level);
        Assert.Empty(currentDeathReport.skillLosses);
        Assert.Contains("Skills Lost:</b></color>\nNo skill loss (Prevented by 'No skill drain' buff)\n", GenerateReportContent());
    }

    [Fact]
    public void TheTimelineHoldsTheFatalHitThenNineEarlierHitsWithTheHealsAmongThem()
    {
        LocalPlayer.m_health = LocalPlayer.m_maxHealth = 1000f;
        for (int i = 1; i <= 12; i++)
        {
            LocalPlayer.Damage(Blunt(troll, i));
            if (i == 11) LocalPlayer.Heal(0.5f);
        }
        Kill(troll, 2000f);

        // Nine earlier hits, 12 down to 4, follow the fatal 2000, with the 0.5 heal placed among
        // them and not counted as one of the nine, so hits 1 to 3 fall out.
        Assert.Equal(new[] { 2000f, 12f, 0.5f, 11f, 10f, 9f, 8f, 7f, 6f, 5f, 4f }, currentDeathReport.timeline.Select(e => e.amount));
        Assert.True(currentDeathReport.timeline[0].isFatal);
    }

    [Fact]
    public void AutoSaveWritesThePlainReportWithItsTimeline()
    {
        autoSaveEnabled.Value = true;
        Kill(troll);

        string file = Assert.Single(SavedReports());
        Assert.Matches(@"AutopsyReport_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d\.txt$", file);
        string text = File.ReadAllText(file);
        Assert.StartsWith("--- AUTOPSY REPORT [", text);
        Assert.Contains("\nKiller: Troll ★\n", text);
        // The saved text drops the color tags but keeps the stars, and shows Kill's 500 damage
        // with HP left as 0.0.
        Assert.Contains("\nLast 10 Hits Timeline:\n- [FATAL] Troll ★: 500.0 dmg [Blunt] (HP left: 0.0)\n", text);
        Assert.DoesNotContain("<", text);
    }
}
