/*
 * Exercises the combat log through real damage calls and reads Log, where index 0 is the newest
 * entry. The cases pin down amounts after damage modifiers and blocking, how damage-over-time
 * ticks merge and whom they are pinned on, which tamed creatures count as the player's, the size
 * limit, and how attackers and causes are named.
 */
using UnityEngine;
using Xunit;
using static AutopsyReport.AutopsyReportPlugin;

namespace AutopsyReport.Tests;

public class CombatLogTests : PluginHost
{
    [Fact]
    public void AHitTakenLogsTheDamageLostWhoDealtItAndTheHealthLeft()
    {
        // A third argument of 3 gives the two stars expected below, and the bow in the inventory
        // gives the (Archer) tag.
        Humanoid draugr = Spawn<Humanoid>("Draugr(Clone)", "Draugr", 3);
        draugr.GetInventory().GetAllItems().Add(new ItemDrop.ItemData { m_shared = { m_itemType = ItemDrop.ItemData.ItemType.Bow } });
        // Resistant halves the loss: slash 20 plus fire 10 is 30, logged as 15, leaving 85 of 100
        // health.
        LocalPlayer.m_damageModifier = HitData.DamageModifier.Resistant;
        LocalPlayer.Damage(Hit(draugr, new HitData.DamageTypes { m_slash = 20f, m_fire = 10f }));

        CombatEvent hit = Assert.Single(Log);
        Assert.Equal((CombatEventType.IncomingDamage, 15f, 85f), (hit.eventType, hit.amount, hit.healthAfter));
        Assert.Equal(("Draugr (Archer) <color=yellow>★★</color>", "Slash/Fire"), (hit.entityName, hit.damageType));

        Character blob = Spawn<Character>("Blob(Clone)", "Blob");
        LocalPlayer.Damage(Hit(blob, new HitData.DamageTypes { m_poison = 4f }));
        // The blob's 4 poison logs 2. The three attackerless Poisoned ticks then fold into one
        // entry named after the blob, holding 3 ticks of 2 halved to 1 each.
        for (int i = 0; i < 3; i++)
        {
            LocalPlayer.Damage(Hit(null, new HitData.DamageTypes { m_poison = 2f }, HitData.HitType.Poisoned));
            EngineHost.Frame(1f);
        }
        Assert.Equal(3, Log.Count);
        Assert.Equal(("Blob", "Poison", true, 3, 3f), (Log[0].entityName, Log[0].damageType, Log[0].isDoT, Log[0].tickCount, Log[0].amount));
    }

    [Fact]
    public void ABlockLogsWhatItTook()
    {
        Character greydwarf = Spawn<Character>("Greydwarf(Clone)", "Greydwarf");
        LocalPlayer.m_blocking = true;
        LocalPlayer.m_blockPower = 10f;
        // Block power 10 fully stops the 8 hit, which is logged as Blocked with health still 100.
        // It takes 10 off the 25 hit, which logs 15 taken with blockedAmount 10.
        LocalPlayer.Damage(Blunt(greydwarf, 8f));
        LocalPlayer.Damage(Blunt(greydwarf, 25f));

        Assert.Equal((CombatEventType.Blocked, 8f, 100f), (Log[1].eventType, Log[1].amount, Log[1].healthAfter));
        Assert.Equal((CombatEventType.IncomingDamage, 15f, 10f), (Log[0].eventType, Log[0].amount, Log[0].blockedAmount));
    }

    [Fact]
    public void ThePlayersHitsAndItsBurnOnACreatureAreLoggedAsDealt()
    {
        Character boar = Spawn<Character>("Boar(Clone)", "Boar");
        // Weak turns fire 10 into the logged 15 and flags a weakness, while Resistant on the next
        // hit flags isResisted instead.
        boar.m_damageModifier = HitData.DamageModifier.Weak;
        boar.Damage(Hit(LocalPlayer, new HitData.DamageTypes { m_fire = 10f }));
        Assert.Equal((CombatEventType.OutgoingDamage, 15f, "Boar", "Fire"), (Log[0].eventType, Log[0].amount, Log[0].entityName, Log[0].damageType));
        Assert.True(Log[0].isCritOrWeakness);

        boar.m_damageModifier = HitData.DamageModifier.Resistant;
        boar.Damage(Blunt(LocalPlayer, 10f));
        Assert.True(Log[0].isResisted);

        boar.m_damageModifier = HitData.DamageModifier.Normal;
        // Two Burning ticks on the boar merge into one outgoing entry of 2 ticks and 4 damage.
        boar.Damage(Hit(null, new HitData.DamageTypes { m_fire = 2f }, HitData.HitType.Burning));
        boar.Damage(Hit(null, new HitData.DamageTypes { m_fire = 2f }, HitData.HitType.Burning));
        Assert.Equal(3, Log.Count);
        Assert.Equal(("Fire", true, 2, 4f), (Log[0].damageType, Log[0].isDoT, Log[0].tickCount, Log[0].amount));

        // With showOutgoingFireDoT off, neither a further burn tick nor a poison tick changes the
        // log.
        showOutgoingFireDoT.Value = false;
        boar.Damage(Hit(null, new HitData.DamageTypes { m_fire = 2f }, HitData.HitType.Burning));
        boar.Damage(Hit(null, new HitData.DamageTypes { m_poison = 2f }, HitData.HitType.Poisoned));
        Assert.Equal(2, Log[0].tickCount);
        Assert.Equal(3, Log.Count);
    }

    [Fact]
    public void ATamedCreatureOfThePlayersLogsItsHitsUnderItsName()
    {
        // With three players, a tamed creature counts only while its MonsterAI follows the local
        // player, so the wolf's hit is logged and the stray's is not.
        ZNet.instance.m_nrOfPlayers = 3;
        Character deer = Spawn<Character>("Deer(Clone)", "Deer");
        Character wolf = Spawn<Character>("Wolf(Clone)", "Wolf");
        Character stray = Spawn<Character>("Wolf(Clone)", "Stray");
        wolf.m_tamed = stray.m_tamed = true;
        wolf.gameObject.AddComponent<MonsterAI>().m_follow = LocalPlayer.gameObject;
        deer.Damage(Blunt(wolf, 12f));
        deer.Damage(Blunt(stray, 12f));
        Assert.Equal(("Wolf", "Deer"), (Assert.Single(Log).sourceName, Log[0].entityName));
        ZNet.instance.m_isServer = false;
        deer.Damage(Blunt(stray, 12f));
        Assert.Single(Log);

        // A ZDO follow value equal to the local player's name is also enough.
        stray.gameObject.AddComponent<ZNetView>().m_zdo = new ZDO { m_strings = { [ZDOVars.s_follow] = "Ragnar" } };
        deer.Damage(Blunt(stray, 12f));
        Assert.Equal("Stray", Log[0].sourceName);

        // With showMinionDamage off, even the following wolf's hit is dropped.
        showMinionDamage.Value = false;
        deer.Damage(Blunt(wolf, 12f));
        Assert.Equal(2, Log.Count);
    }

    [Fact]
    public void OnlyTamedCreaturesCountAsMinionsAndAnyTamedOneDoesInSinglePlayer()
    {
        Character deer = Spawn<Character>("Deer(Clone)", "Deer");
        Character wolf = Spawn<Character>("Wolf(Clone)", "Wolf");
        deer.Damage(Blunt(wolf, 12f));
        Assert.Empty(Log);

        // Being tamed is enough on its own here, where the player count is left unset.
        wolf.m_tamed = true;
        deer.Damage(Blunt(wolf, 12f));
        Assert.Equal("Wolf", Assert.Single(Log).sourceName);

        // A MonsterAI with no follow target, no local player and no ZNet instance must not throw,
        // and the missing ZNet instance makes IsPlayerMinionOrPet answer false.
        wolf.gameObject.AddComponent<MonsterAI>();
        Player.m_localPlayer = null;
        deer.Damage(Blunt(wolf, 12f));
        ZNet.instance = null;
        Assert.False(IsPlayerMinionOrPet(wolf, out _));
    }

    [Fact]
    public void DamageOverTimeTicksMergeOnlyWithinTheirWindowAndKeepSourcesApart()
    {
        // Ticks at 0, 3 and 6 s merge, but the next comes 4 s after the last and opens a new
        // entry.
        for (int i = 0; i < 3; i++)
        {
            LocalPlayer.Damage(Hit(null, new HitData.DamageTypes { m_fire = 1f }, HitData.HitType.Burning));
            EngineHost.Frame(3f);
        }
        Assert.Equal(3, Assert.Single(Log).tickCount);
        EngineHost.Frame(1f);
        LocalPlayer.Damage(Hit(null, new HitData.DamageTypes { m_fire = 1f }, HitData.HitType.Burning));
        Assert.Equal(2, Log.Count);

        // Six newer entries in between stop a merge even at the same time, so the tick restarts at
        // a count of 1.
        for (int i = 0; i < 6; i++) AddCombatEvent(new CombatEvent { eventType = CombatEventType.IncomingHeal, entityName = "Heal " + i });
        LocalPlayer.Damage(Hit(null, new HitData.DamageTypes { m_fire = 1f }, HitData.HitType.Burning));
        Assert.Equal(1, Log[0].tickCount);

        CombatEvent Burn(string source) => new CombatEvent { timestamp = Time.time, eventType = CombatEventType.OutgoingDamage, isDoT = true, entityName = "Boar", damageType = "Fire", amount = 1f, sourceName = source };
        // The second unnamed burn skips the newer Wolf entry and merges with the first, so merging
        // searches past newer entries and keeps sources apart.
        AddCombatEvent(Burn(null));
        AddCombatEvent(Burn("Wolf"));
        AddCombatEvent(Burn(null));
        Assert.Equal(("Wolf", 1), (Log[0].sourceName, Log[0].tickCount));
        Assert.Equal((null, 2), (Log[1].sourceName, Log[1].tickCount));
    }

    [Fact]
    public void TheLogKeepsTheNewestFiftyEntries()
    {
        Character boar = Spawn<Character>("Boar(Clone)", "Boar");
        boar.m_health = 10000f;
        // Hit i deals i, 1540 in all, which the 10000 health survives, and keeping 50 entries
        // drops hits 1 to 5.
        for (int i = 1; i <= 55; i++) boar.Damage(Blunt(LocalPlayer, i));

        Assert.Equal(50, Log.Count);
        Assert.Equal((55f, 6f), (Log[0].amount, Log[49].amount));
    }

    [Fact]
    public void AttackerlessHitsAreNamedAfterTheirCauseInOrder()
    {
        // Each hit is checked as it lands, which shows the precedence: Fall, Drowning and Smoke
        // name both cause and type, poison outranks fire and fire outranks frost, frost alone
        // reads as Freezing, a plain blunt hit is Object Collision and lightning is Environment.
        var cases = new (HitData hit, string name, string type)[]
        {
            (Hit(null, new HitData.DamageTypes { m_poison = 1f }, HitData.HitType.Fall), "Fall Damage", "Fall"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 1f }, HitData.HitType.Drowning), "Drowning", "Drowning"),
            (Hit(null, new HitData.DamageTypes { m_fire = 1f, m_poison = 1f }), "Poison", "Fire/Poison"),
            (Hit(null, new HitData.DamageTypes { m_fire = 1f, m_frost = 1f }), "Fire", "Fire/Frost"),
            (Hit(null, new HitData.DamageTypes { m_frost = 1f }), "Freezing", "Frost"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 1f }, HitData.HitType.Smoke), "Smoke", "Smoke"),
            (Hit(null, new HitData.DamageTypes { m_damage = 1f }, HitData.HitType.Tree), "Falling Tree", "Physical"),
            (Hit(null, new HitData.DamageTypes { m_pierce = 1f }, HitData.HitType.Stalagtite), "Falling Stalactite", "Pierce"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 1f }, HitData.HitType.Cart), "Rolling Cart", "Blunt"),
            (Hit(null, new HitData.DamageTypes { m_blunt = 1f }), "Object Collision", "Blunt"),
            (Hit(null, new HitData.DamageTypes { m_lightning = 1f }), "Environment", "Lightning"),
        };
        foreach (var (hit, name, type) in cases)
        {
            LocalPlayer.Damage(hit);
            Assert.Equal((name, type), (Log[0].entityName, Log[0].damageType));
        }
    }

    [Fact]
    public void AttackerNamesCarryOneVariantTagAndTheirLevelStars()
    {
        Humanoid skeleton = Spawn<Humanoid>("Skeleton(Clone)", "Skeleton", 2);
        Assert.Equal("Skeleton (Crossbow) <color=yellow>★</color>", FormatAttackerName(skeleton, new HitData { m_ranged = true, m_skill = Skills.SkillType.Crossbows }));
        skeleton.RightItem = new ItemDrop.ItemData { m_shared = { m_skillType = Skills.SkillType.Bows } };
        Assert.Equal("Skeleton (Archer) <color=yellow>★</color>", FormatAttackerName(skeleton));

        // The argument 3 showed two stars as symbols, but 5 writes its four as a count, and the
        // _Elite prefab name adds (Elite).
        Assert.Equal("Goblin (Elite) <color=yellow>(4★)</color>", FormatAttackerName(Spawn<Character>("Goblin_Elite(Clone)", "Goblin", 5)));
        // These three get no tag or stars, and the player gets none even with a ranged bow hit.
        Assert.Equal("Goblin Brute", FormatAttackerName(Spawn<Character>("GoblinBrute_Elite(Clone)", "Goblin Brute")));
        Assert.Equal("Draugr archer", FormatAttackerName(Spawn<Character>("Draugr_Ranged(Clone)", "Draugr archer")));
        Assert.Equal("Ragnar", FormatAttackerName(LocalPlayer, new HitData { m_ranged = true, m_skill = Skills.SkillType.Bows }));
    }
}
