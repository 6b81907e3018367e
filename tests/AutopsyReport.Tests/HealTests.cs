/*
 * Drives healing through the host's local player and checks the IncomingHeal lines the plug-in
 * logs: how ticks from a healing effect merge into one named line, when passive food regeneration
 * is logged, and which heals are skipped. Each test starts from 20 health, set in the constructor,
 * and reads Log with the newest entry at index 0.
 */
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

namespace AutopsyReport.Tests;

public class HealTests : PluginHost
{
    public HealTests()
    {
        LocalPlayer.m_health = 20f;
        Localization.instance.AddWord("se_mead", "Minor healing mead");
    }

    [Fact]
    public void AMeadsTicksMergeIntoOneLineNamedAfterIt()
    {
        LocalPlayer.GetSEMan().AddStatusEffect(new SE_Stats { m_name = "Regeneration", m_healthOverTime = 1f });
        // Sixty frames of 0.25 s cover 15 s, past the 10 s lifetime: 5 up front plus 50 over time
        // gives 55 in 11 ticks, and 20 + 55 leaves 75 health. Assert.Single also shows the
        // Regeneration effect adds no line of its own.
        LocalPlayer.GetSEMan().AddStatusEffect(new SE_Stats { m_name = "$se_mead", m_ttl = 10f, m_healthUpFront = 5f, m_healthOverTime = 50f });
        Frames(60, 0.25f);

        CombatEvent heal = Assert.Single(Log);
        Assert.Equal((CombatEventType.IncomingHeal, "Minor healing mead", 11, 55f), (heal.eventType, heal.entityName, heal.tickCount, heal.amount));
        Assert.Equal(75f, heal.healthAfter);
    }

    [Fact]
    public void FoodRegenIsLoggedOnlyWhenAskedFor()
    {
        LocalPlayer.GetFoods().Add(new Player.Food { m_item = new ItemDrop.ItemData { m_shared = { m_foodRegen = 2f } } });
        // Ten one-second frames heal 2 once, taking health from 20 to 22, yet nothing is logged
        // while logPassiveFoodRegen is off.
        Frames(10, 1f);
        Assert.Empty(Log);
        Assert.Equal(22f, LocalPlayer.GetHealth());

        logPassiveFoodRegen.Value = true;
        Frames(10, 1f);
        Assert.Equal(("Food Regen", 2f), (Assert.Single(Log).entityName, Log[0].amount));
    }

    [Fact]
    public void TombstoneAndTinyHealsAreSkippedAndOtherHealsAreNamedAfterAHealingEffect()
    {
        LocalPlayer.GetSEMan().AddStatusEffect(new SE_Stats { name = "SE_Tombstone", m_name = "$se_corpserun", m_healthPerTick = 3f });
        // Five seconds of the tombstone effect at 3 per tick add 15, and the 0.05 heal adds its
        // amount but no line: 20 + 15 + 0.05 = 35.05.
        Frames(5, 1f);
        LocalPlayer.Heal(0.05f);
        Assert.Empty(Log);
        Assert.Equal(35.05f, LocalPlayer.GetHealth(), 3);

        LocalPlayer.Heal(4f);
        Assert.Equal("Healing", Log[0].entityName);
        LocalPlayer.GetSEMan().AddStatusEffect(new SE_Stats { m_name = "$se_mead", m_healthOverTime = 10f });
        LocalPlayer.Heal(4f);
        LocalPlayer.Heal(4f);
        Assert.Equal(("Minor healing mead", 2), (Log[0].entityName, Log[0].tickCount));

        // A damage event ends the merge, so the next heal opens a fresh line with one tick,
        // leaving four entries in all.
        LocalPlayer.Damage(Blunt(null, 1f));
        LocalPlayer.Heal(4f);
        Assert.Equal((CombatEventType.IncomingHeal, 1, 4), (Log[0].eventType, Log[0].tickCount, Log.Count));
    }
}
