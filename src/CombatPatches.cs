/*
 * Harmony patches that watch the local player's incoming hits, blocks and heals, the damage the
 * player and their minions deal, and the player's death, keeping the results in shared static
 * fields and in AutopsyReportPlugin. The BlockAttack patch opens a window in which the BlockDamage
 * patch captures the blocked amount. The Damage and ApplyDamage prefixes store the last hit,
 * damage total, block and overkill. The ApplyDamage and RPC_Heal postfixes turn each non-fatal
 * event into a CombatEvent. The UpdateFood and UpdateStatusEffect patches mark which food or
 * effect a heal came from. The OnDeath prefix snapshots skills and effects, and its postfix
 * compares them after death to build the DeathReportData.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace AutopsyReport;

/// <summary>
/// Marks the time the local player spends inside BlockAttack, so a BlockDamage call made in that
/// span can be tied to the player's block.
/// </summary>
[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
public static class HumanoidBlockAttackPatch
{
    /// <summary>
    /// True only between this prefix and postfix for the local player, and read by
    /// HitDataBlockDamagePatch.
    /// </summary>
    public static bool isPlayerBlocking = false;
    /// <summary>
    /// Written by the BlockDamage prefix, cleared in the local player's Damage prefix and after
    /// each ApplyDamage postfix, and copied into lastBlockedDamage by the ApplyDamage prefix.
    /// </summary>
    public static float currentBlockedDamage = 0f;

    [HarmonyPrefix]
    public static void Prefix(Humanoid __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            isPlayerBlocking = true;
        }
    }

    [HarmonyPostfix]
    public static void Postfix(Humanoid __instance)
    {
        if (__instance == Player.m_localPlayer)
        {
            // Lowering the flag here keeps BlockDamage calls made outside the local player's block
            // from overwriting the captured amount.
            isPlayerBlocking = false;
        }
    }
}

/// <summary>
/// Captures the damage argument only while the local player is blocking, and a second call in the
/// same window overwrites the first.
/// </summary>
[HarmonyPatch(typeof(HitData), nameof(HitData.BlockDamage))]
public static class HitDataBlockDamagePatch
{
    [HarmonyPrefix]
    public static void Prefix(float damage)
    {
        if (HumanoidBlockAttackPatch.isPlayerBlocking)
        {
            HumanoidBlockAttackPatch.currentBlockedDamage = damage;
        }
    }
}

/// <summary>
/// Its static fields hold the most recent incoming hit data for the local player, which the
/// ApplyDamage and OnDeath patches read and write.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.Damage))]
public static class CharacterDamagePatch
{
    public static HitData lastHit = null;
    public static string lastAttackerName = null;
    /// <summary>
    /// The last named attackers whose hits carried poison or fire, used to credit later
    /// attacker-less ticks of that type, and cleared by PlayerSpawnPatch on respawn.
    /// </summary>
    public static string lastPoisonAttackerName = null;
    public static string lastFireAttackerName = null;
    /// <summary>
    /// These three are filled by the ApplyDamage prefix, not by this patch.
    /// </summary>
    public static float lastMitigatedDamage = 0f;
    public static float lastBlockedDamage = 0f;
    public static float lastOverkill = 0f;

    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        if (__instance == Player.m_localPlayer)
        {
            lastHit = hit;
            if (hit.GetAttacker() != null)
            {
                lastAttackerName = AutopsyReportPlugin.FormatAttackerName(hit.GetAttacker(), hit);
                if (hit.m_damage.m_poison > 0f)
                {
                    lastPoisonAttackerName = lastAttackerName;
                }
                if (hit.m_damage.m_fire > 0f)
                {
                    lastFireAttackerName = lastAttackerName;
                }
            }
            // Clears any block amount left from an earlier hit, so only a block captured after
            // this point is attached to this hit in ApplyDamage.
            HumanoidBlockAttackPatch.currentBlockedDamage = 0f;
        }
        else if (hit != null && (hit.GetAttacker() == Player.m_localPlayer || (hit.GetAttacker() != null && AutopsyReportPlugin.IsPlayerMinionOrPet(hit.GetAttacker(), out _))))
        {
            // A hit on another character by the player or their minion marks that target until now
            // plus 15s for fire, 30s for poison and 15s for spirit, so attacker-less ticks on it
            // can later be credited to the player. The ApplyDamage postfix writes shorter windows
            // into the same dictionaries, and whichever runs last sets the expiry.
            if (hit.m_damage.m_fire > 0f) AutopsyReportPlugin.playerBurningTargets[__instance] = Time.time + 15f;
            if (hit.m_damage.m_poison > 0f) AutopsyReportPlugin.playerPoisonTargets[__instance] = Time.time + 30f;
            if (hit.m_damage.m_spirit > 0f) AutopsyReportPlugin.playerSpiritTargets[__instance] = Time.time + 15f;
        }
    }
}
/// <summary>
/// The prefix must record state before OnDeath runs so the postfix can measure what changed during
/// it.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
public static class PlayerDeathPatch
{
    /// <summary>
    /// Skill type mapped to its whole level plus level percentage, taken just before OnDeath.
    /// </summary>
    private static Dictionary<Skills.SkillType, float> preDeathSkills = new Dictionary<Skills.SkillType, float>();
    /// <summary>
    /// Raw, unlocalized names of active status effects and eaten foods.
    /// </summary>
    private static List<string> activeStatusEffects = new List<string>();

    [HarmonyPrefix]
    public static void Prefix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        AutopsyReportPlugin.Log.LogInfo("Player died. Gathering autopsy data...");

        preDeathSkills.Clear();
        foreach (var skill in __instance.GetSkills().GetSkillList())
        {
            // A skill at level 20 with a level percentage of 0.5 is stored as 20.5.
            preDeathSkills[skill.m_info.m_skill] = skill.m_level + skill.GetLevelPercentage();
        }

        activeStatusEffects.Clear();
        foreach (var se in __instance.GetSEMan().GetStatusEffects())
        {
            activeStatusEffects.Add(se.m_name);
        }
        // Foods go into the same list, so they are listed as active effects and also pass the
        // no-drain name check in the postfix.
        foreach (var food in __instance.GetFoods())
        {
            activeStatusEffects.Add(food.m_item.m_shared.m_name);
        }
    }

    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        string killerName = "Unknown";
        string damageTypeStr = "Unknown damage";
        string damageTypeSummary = AutopsyReportPlugin.GetDamageTypeSummary(CharacterDamagePatch.lastHit);

        // With no recorded hit the killer stays "Unknown" and the damage stays "Unknown damage".
        if (CharacterDamagePatch.lastHit != null)
        {
            if (CharacterDamagePatch.lastHit.GetAttacker() != null)
            {
                killerName = AutopsyReportPlugin.FormatAttackerName(CharacterDamagePatch.lastHit.GetAttacker(), CharacterDamagePatch.lastHit);
            }
            else
            {
                // Without an attacker, the first matching test wins in this order: poison, fire,
                // smoke, fall, drowning, tree, stalactite, cart, then blunt over 0.05 or impact,
                // with "Environment" as the fallback. The ApplyDamage postfix tests fall and
                // drowning before poison and fire and also checks frost, so the two can name the
                // same hit differently.
                if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Poisoned || CharacterDamagePatch.lastHit.m_damage.m_poison > 0f)
                {
                    // A poison tick with no attacker is credited to the last creature whose hit
                    // carried poison, falling back to "Poison".
                    killerName = !string.IsNullOrEmpty(CharacterDamagePatch.lastPoisonAttackerName) ? CharacterDamagePatch.lastPoisonAttackerName : "Poison";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Burning || CharacterDamagePatch.lastHit.m_damage.m_fire > 0f)
                {
                    killerName = !string.IsNullOrEmpty(CharacterDamagePatch.lastFireAttackerName) ? CharacterDamagePatch.lastFireAttackerName : "Fire";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Smoke)
                {
                    killerName = "Smoke";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Fall)
                {
                    killerName = "Fall Damage";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Drowning)
                {
                    killerName = "Drowning";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Tree)
                {
                    killerName = "Falling Tree";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Stalagtite)
                {
                    killerName = "Falling Stalactite";
                }
                else if (CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Cart)
                {
                    killerName = "Rolling Cart";
                }
                else if (CharacterDamagePatch.lastHit.m_damage.m_blunt > 0.05f || CharacterDamagePatch.lastHit.m_hitType == HitData.HitType.Impact)
                {
                    killerName = "Object Collision";
                }
                else
                {
                    killerName = "Environment";
                }
            }

            // With a lastMitigatedDamage of 12.34 and a summary of "Fire", the text becomes "12.3
            // damage <color=#B0C4DE>[Fire]</color>"; an empty summary adds nothing.
            string dmgAddition = !string.IsNullOrEmpty(damageTypeSummary) ? " <color=#B0C4DE>[" + damageTypeSummary + "]</color>" : "";
            damageTypeStr = CharacterDamagePatch.lastMitigatedDamage.ToString("0.0") + " damage" + dmgAddition;
        }

        AutopsyReportPlugin.DeathReportData data = new AutopsyReportPlugin.DeathReportData();
        data.killerName = killerName;
        data.damageType = damageTypeStr;
        data.overkillAmount = CharacterDamagePatch.lastOverkill;
        data.fatalBlockedDamage = CharacterDamagePatch.lastBlockedDamage;

        // Only skills present in the pre-death snapshot are compared.
        foreach (var skill in __instance.GetSkills().GetSkillList())
        {
            float postLevel = skill.m_level + skill.GetLevelPercentage();
            // A positive difference between the level before death and after it is the amount lost.
            if (preDeathSkills.TryGetValue(skill.m_info.m_skill, out float preLevel))
            {
                float drop = preLevel - postLevel;
                // Drops of 0.001 or less are ignored as float noise. For example, 20.5 before and
                // 19.45 after gives a drop of 1.05, listed as "- Name: -1.05 levels".
                if (drop > 0.001f)
                {
                    // The localization key is "$skill_" followed by the lowercased enum name.
                    string skillName = Localization.instance.Localize("$skill_" + skill.m_info.m_skill.ToString().ToLower());
                    data.skillLosses.Add(string.Format("- {0}: -{1:0.00} levels", skillName, drop));
                }
            }
        }

        foreach (string seName in activeStatusEffects)
        {
            string loc = Localization.instance.Localize(seName);
            data.activeStatusEffects.Add(loc);

            // Names are lowercased and stripped of spaces before the substring test, so "No Skill
            // Drain" becomes "noskilldrain" and sets hadNoSkillDrainBuff.
            string sn = seName.ToLower().Replace(" ", "");
            if (sn.Contains("noskilldrain") || sn.Contains("harddeath") || sn.Contains("softdeath"))
            {
                data.hadNoSkillDrainBuff = true;
            }
        }

        // The fatal hit goes first in the timeline, with health 0 and isFatal set. The ApplyDamage
        // postfix logs only hits that leave health above 0, so this entry is the one record of
        // that hit.
        if (CharacterDamagePatch.lastHit != null)
        {
            data.timeline.Add(new AutopsyReportPlugin.CombatEvent
            {
                timestamp = Time.time,
                eventType = AutopsyReportPlugin.CombatEventType.IncomingDamage,
                amount = CharacterDamagePatch.lastMitigatedDamage,
                damageType = damageTypeSummary,
                entityName = killerName,
                healthAfter = 0f,
                blockedAmount = CharacterDamagePatch.lastBlockedDamage,
                isFatal = true
            });
        }

        // Events are copied in the order recentCombatEvents gives them. Damage and block events
        // count toward a cap of 9, after which the loop stops; heals are added without counting,
        // and outgoing events are skipped.
        int addedEvents = 0;
        foreach (var evt in AutopsyReportPlugin.recentCombatEvents)
        {
            if (evt.eventType == AutopsyReportPlugin.CombatEventType.IncomingDamage ||
                evt.eventType == AutopsyReportPlugin.CombatEventType.Blocked)
            {
                data.timeline.Add(evt);
                addedEvents++;
                if (addedEvents >= 9) break;
            }
            else if (evt.eventType == AutopsyReportPlugin.CombatEventType.IncomingHeal)
            {
                data.timeline.Add(evt);
            }
        }

        // hasNewAutopsyData tells PlayerSpawnPatch to act on this report at the next spawn.
        AutopsyReportPlugin.currentDeathReport = data;
        AutopsyReportPlugin.hasNewAutopsyData = true;

        AutopsyReportPlugin.Log.LogInfo("Autopsy data compiled and snapshot frozen successfully.");

        // The text is refreshed only after the new report is stored.
        AutopsyReportPlugin.UpdateReportText();
        AutopsyReportPlugin.UpdateDamageHistoryText();

        if (AutopsyReportPlugin.autoSaveEnabled.Value)
        {
            AutopsyReportPlugin.SaveCurrentReport();
        }
    }
}

/// <summary>
/// isFoodRegen is true only while UpdateFood runs, so a heal applied inside that call is labelled
/// as food regen by the RPC_Heal postfix.
/// </summary>
[HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
public static class PlayerUpdateFoodPatch
{
    public static bool isFoodRegen = false;

    [HarmonyPrefix]
    public static void Prefix()
    {
        isFoodRegen = true;
    }

    [HarmonyPostfix]
    public static void Postfix()
    {
        isFoodRegen = false;
    }
}

/// <summary>
/// currentTickingEffect holds the SE_Stats whose update is running, so a heal applied during that
/// update is credited to it; it is null otherwise.
/// </summary>
[HarmonyPatch(typeof(SE_Stats), nameof(SE_Stats.UpdateStatusEffect))]
public static class SE_StatsUpdateStatusEffectPatch
{
    public static SE_Stats currentTickingEffect = null;

    [HarmonyPrefix]
    public static void Prefix(SE_Stats __instance)
    {
        currentTickingEffect = __instance;
    }

    [HarmonyPostfix]
    public static void Postfix()
    {
        currentTickingEffect = null;
    }
}

/// <summary>
/// Logs heals on the local player as IncomingHeal events, naming their source.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
public static class CharacterRPC_HealPatch
{
    [HarmonyPostfix]
    public static void Postfix(Character __instance, float hp)
    {
        if (__instance != Player.m_localPlayer) return;
        // Heals of 0.05 or less are not logged.
        if (hp <= 0.05f) return;

        bool isFood = PlayerUpdateFoodPatch.isFoodRegen;

        // Filter: Drop passive/background food regen if disabled
        if (isFood && !AutopsyReportPlugin.logPassiveFoodRegen.Value)
        {
            return;
        }

        var currentEffect = SE_StatsUpdateStatusEffectPatch.currentTickingEffect;
        if (currentEffect != null)
        {
            // The object name and m_name are joined and lowercased. Any corpse or tombstone effect
            // drops the heal entirely instead of only relabelling it.
            string seName = (currentEffect.name ?? "").ToLower() + "_" + (currentEffect.m_name ?? "").ToLower();
            if (seName.Contains("corpse") || seName.Contains("tombstone"))
            {
                return;
            }
        }

        // The default label is "Healing", and food regen is never relabelled.
        string healSource = isFood ? "Food Regen" : "Healing";

        if (!isFood)
        {
            if (currentEffect != null)
            {
                // Names starting with "$" are localization keys and get localized; other names are
                // used as they are.
                healSource = currentEffect.m_name.StartsWith("$") ? Localization.instance.Localize(currentEffect.m_name) : currentEffect.m_name;
            }
            else
            {
                // With no effect ticking, the first active SE_Stats with any positive
                // health-over-time, per-tick or up-front value is taken as the source, skipping
                // corpse and tombstone effects. If none match, the label stays "Healing".
                var seMan = __instance.GetSEMan();
                if (seMan != null)
                {
                    foreach (var se in seMan.GetStatusEffects())
                    {
                        string seName = (se.name ?? "").ToLower() + "_" + (se.m_name ?? "").ToLower();
                        if (seName.Contains("corpse") || seName.Contains("tombstone"))
                        {
                            continue;
                        }
                        if (se is SE_Stats stats && (stats.m_healthOverTime > 0f || stats.m_healthPerTick > 0f || stats.m_healthUpFront > 0f))
                        {
                            healSource = se.m_name.StartsWith("$") ? Localization.instance.Localize(se.m_name) : se.m_name;
                            break;
                        }
                    }
                }
            }
        }

        // Read in the postfix, so the value already includes this heal.
        float healthAfter = __instance.GetHealth();

        AutopsyReportPlugin.AddCombatEvent(new AutopsyReportPlugin.CombatEvent
        {
            timestamp = Time.time,
            eventType = AutopsyReportPlugin.CombatEventType.IncomingHeal,
            amount = hp,
            entityName = healSource,
            healthAfter = healthAfter,
            healSource = healSource
        });
    }
}

/// <summary>
/// The prefix and postfix share hpBefore within one ApplyDamage call on the local player, and the
/// prefix also fills CharacterDamagePatch's last-hit fields that OnDeath reads.
/// </summary>
[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
public static class CharacterApplyDamagePatch
{
    public static float hpBefore = 0f;
    public static float currentMitigatedDamage = 0f;

    [HarmonyPrefix]
    public static void Prefix(Character __instance, HitData hit)
    {
        if (__instance == Player.m_localPlayer)
        {
            hpBefore = __instance.GetHealth();
            // The hit's total damage as passed to ApplyDamage, which OnDeath reports as the damage
            // amount.
            currentMitigatedDamage = hit.m_damage.GetTotalDamage();
            CharacterDamagePatch.lastMitigatedDamage = currentMitigatedDamage;
            CharacterDamagePatch.lastHit = hit;
            // This copies whatever block was captured since the Damage prefix cleared the value.
            CharacterDamagePatch.lastBlockedDamage = HumanoidBlockAttackPatch.currentBlockedDamage;

            // Calculate overkill if damage was too high to survive / hit 0 HP
            float remainingHealth = hpBefore - currentMitigatedDamage;
            // With 30 health and 45 damage, remainingHealth is -15 and overkill is 15; with 20
            // damage, overkill is 0.
            CharacterDamagePatch.lastOverkill = Mathf.Max(0f, -remainingHealth);
        }
    }

    [HarmonyPostfix]
    public static void Postfix(Character __instance, HitData hit, HitData.DamageModifier mod)
    {
        if (__instance == Player.m_localPlayer)
        {
            float hpAfter = __instance.GetHealth();
            // Damage taken is measured as the drop in health and floored at 0. For example, 50
            // before and 38 after gives 12.
            float receivedDamage = Mathf.Max(0f, hpBefore - hpAfter);
            float blockedDamage = HumanoidBlockAttackPatch.currentBlockedDamage;

            // The captured block is used up here so it cannot be attached to the next hit.
            HumanoidBlockAttackPatch.currentBlockedDamage = 0f;

            // Fatal hits are left to PlayerDeathPatch. A hit fully stopped by a block, with 0.05
            // or less taken but a block above 0, is still logged.
            if (hpAfter > 0f && (receivedDamage > 0.05f || blockedDamage > 0f))
            {
                string damageTypeSummary = AutopsyReportPlugin.GetDamageTypeSummary(hit);
                string attackerName = "Environment";

                if (hit.GetAttacker() != null)
                {
                    attackerName = AutopsyReportPlugin.FormatAttackerName(hit.GetAttacker(), hit);

                    // Named attackers also refresh the last attacker names here, for later ticks
                    // and for OnDeath.
                    CharacterDamagePatch.lastAttackerName = attackerName;
                    if (hit.m_damage.m_poison > 0f)
                    {
                        CharacterDamagePatch.lastPoisonAttackerName = attackerName;
                    }
                    if (hit.m_damage.m_fire > 0f)
                    {
                        CharacterDamagePatch.lastFireAttackerName = attackerName;
                    }
                }
                else
                {
                    // The fallback summary is used only when GetDamageTypeSummary returned an
                    // empty string. If no test matches, the name stays "Environment".
                    if (hit.m_hitType == HitData.HitType.Fall)
                    {
                        attackerName = "Fall Damage";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Fall";
                    }
                    else if (hit.m_hitType == HitData.HitType.Drowning)
                    {
                        attackerName = "Drowning";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Water";
                    }
                    else if (hit.m_damage.m_poison > 0f || hit.m_hitType == HitData.HitType.Poisoned)
                    {
                        attackerName = !string.IsNullOrEmpty(CharacterDamagePatch.lastPoisonAttackerName) ? CharacterDamagePatch.lastPoisonAttackerName : "Poison";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Poison";
                    }
                    else if (hit.m_damage.m_fire > 0f || hit.m_hitType == HitData.HitType.Burning)
                    {
                        attackerName = !string.IsNullOrEmpty(CharacterDamagePatch.lastFireAttackerName) ? CharacterDamagePatch.lastFireAttackerName : "Fire";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Fire";
                    }
                    else if (hit.m_damage.m_frost > 0f || hit.m_hitType == HitData.HitType.Freezing)
                    {
                        attackerName = "Freezing";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Frost";
                    }
                    else if (hit.m_hitType == HitData.HitType.Smoke)
                    {
                        attackerName = "Smoke";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Smoke";
                    }
                    else if (hit.m_hitType == HitData.HitType.Tree)
                    {
                        attackerName = "Falling Tree";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Blunt";
                    }
                    else if (hit.m_hitType == HitData.HitType.Stalagtite)
                    {
                        attackerName = "Falling Stalactite";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Pierce";
                    }
                    else if (hit.m_hitType == HitData.HitType.Cart)
                    {
                        attackerName = "Rolling Cart";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Blunt";
                    }
                    else if (hit.m_damage.m_blunt > 0.05f || hit.m_hitType == HitData.HitType.Impact)
                    {
                        attackerName = "Object Collision";
                        if (string.IsNullOrEmpty(damageTypeSummary)) damageTypeSummary = "Blunt";
                    }
                }

                // A borrowed poison or fire attacker name is not "Poison" or "Fire", so such a hit
                // counts as DoT only through its hit type.
                bool isDoT = hit.m_hitType == HitData.HitType.Burning ||
                             hit.m_hitType == HitData.HitType.Poisoned ||
                             hit.m_hitType == HitData.HitType.Freezing ||
                             hit.m_hitType == HitData.HitType.Drowning ||
                             hit.m_hitType == HitData.HitType.Smoke ||
                             attackerName == "Drowning" ||
                             attackerName == "Smoke" ||
                             attackerName == "Freezing" ||
                             (attackerName == "Fire" && hit.GetAttacker() == null) ||
                             (attackerName == "Poison" && hit.GetAttacker() == null);

                AutopsyReportPlugin.AddCombatEvent(new AutopsyReportPlugin.CombatEvent
                {
                    timestamp = Time.time,
                    eventType = receivedDamage > 0.05f ? AutopsyReportPlugin.CombatEventType.IncomingDamage : AutopsyReportPlugin.CombatEventType.Blocked,
                    amount = receivedDamage > 0.05f ? receivedDamage : blockedDamage,
                    entityName = attackerName,
                    damageType = damageTypeSummary,
                    blockedAmount = blockedDamage,
                    healthAfter = hpAfter,
                    isDoT = isDoT
                });
            }
            // lastDamageTime is set on every ApplyDamage call on the local player, logged or not,
            // including the fatal one.
            AutopsyReportPlugin.lastDamageTime = Time.time;
        }
        else if (hit.GetAttacker() == Player.m_localPlayer)
        {
            // Outgoing immediate hits from player
            if (AutopsyReportPlugin.showOutgoingDamage.Value)
            {
                // The local player's direct hits on others are logged only when showOutgoingDamage
                // is on and the total is above 0.05.
                float totalHit = hit.m_damage.GetTotalDamage();
                if (totalHit > 0.05f)
                {
                    string targetName = AutopsyReportPlugin.FormatAttackerName(__instance, hit);
                    string damageTypeSummary = AutopsyReportPlugin.GetDamageTypeSummary(hit);
                    // A Weak, VeryWeak or SlightlyWeak modifier marks the target as weak to the
                    // hit, and the three resistant modifiers mark it as resisted; any other
                    // modifier sets neither.
                    bool isCrit = mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak || mod == HitData.DamageModifier.SlightlyWeak;
                    bool isResist = mod == HitData.DamageModifier.Resistant || mod == HitData.DamageModifier.VeryResistant || mod == HitData.DamageModifier.SlightlyResistant;

                    // Track burning, poison and spirit targets to attribute their DoT ticks
                    if (hit.m_damage.m_fire > 0f)
                    {
                        // These windows of 10s, 20s and 10s overwrite the longer ones the Damage
                        // prefix may have set for the same target.
                        AutopsyReportPlugin.playerBurningTargets[__instance] = Time.time + 10f;
                    }
                    if (hit.m_damage.m_poison > 0f)
                    {
                        AutopsyReportPlugin.playerPoisonTargets[__instance] = Time.time + 20f;
                    }
                    if (hit.m_damage.m_spirit > 0f)
                    {
                        AutopsyReportPlugin.playerSpiritTargets[__instance] = Time.time + 10f;
                    }

                    AutopsyReportPlugin.AddCombatEvent(new AutopsyReportPlugin.CombatEvent
                    {
                        timestamp = Time.time,
                        eventType = AutopsyReportPlugin.CombatEventType.OutgoingDamage,
                        amount = totalHit,
                        damageType = damageTypeSummary,
                        entityName = targetName,
                        isCritOrWeakness = isCrit,
                        isResisted = isResist
                    });
                }
            }
        }
        else if (hit.GetAttacker() != null && AutopsyReportPlugin.IsPlayerMinionOrPet(hit.GetAttacker(), out string minionName))
        {
            // Minion hits depend on showMinionDamage alone and record the minion's name as
            // sourceName.
            if (AutopsyReportPlugin.showMinionDamage.Value)
            {
                float totalHit = hit.m_damage.GetTotalDamage();
                if (totalHit > 0.05f)
                {
                    string targetName = AutopsyReportPlugin.FormatAttackerName(__instance, hit);
                    string damageTypeSummary = AutopsyReportPlugin.GetDamageTypeSummary(hit);
                    bool isCrit = mod == HitData.DamageModifier.Weak || mod == HitData.DamageModifier.VeryWeak || mod == HitData.DamageModifier.SlightlyWeak;
                    bool isResist = mod == HitData.DamageModifier.Resistant || mod == HitData.DamageModifier.VeryResistant || mod == HitData.DamageModifier.SlightlyResistant;

                    // Track burning, poison and spirit targets to attribute their DoT ticks
                    if (hit.m_damage.m_fire > 0f) AutopsyReportPlugin.playerBurningTargets[__instance] = Time.time + 10f;
                    if (hit.m_damage.m_poison > 0f) AutopsyReportPlugin.playerPoisonTargets[__instance] = Time.time + 20f;
                    if (hit.m_damage.m_spirit > 0f) AutopsyReportPlugin.playerSpiritTargets[__instance] = Time.time + 10f;

                    AutopsyReportPlugin.AddCombatEvent(new AutopsyReportPlugin.CombatEvent
                    {
                        timestamp = Time.time,
                        eventType = AutopsyReportPlugin.CombatEventType.OutgoingDamage,
                        amount = totalHit,
                        damageType = damageTypeSummary,
                        entityName = targetName,
                        isCritOrWeakness = isCrit,
                        isResisted = isResist,
                        sourceName = minionName
                    });
                }
            }
        }
        else if (__instance != Player.m_localPlayer && hit.GetAttacker() == null)
        {
            // Damage to targets from Environment (potentially by active player DoT)
            if (AutopsyReportPlugin.showOutgoingDamage.Value)
            {
                // An attacker-less hit on another character counts as player DoT only while its
                // target holds an unexpired entry; a fire tick at time 112 against an expiry of
                // 110 is ignored. The tests run fire, then poison, then spirit, and the first
                // whose condition holds decides, even if its own toggle is off and matchedType
                // stays null.
                string matchedType = null;
                if ((hit.m_hitType == HitData.HitType.Burning || hit.m_damage.m_fire > 0f) && AutopsyReportPlugin.playerBurningTargets.TryGetValue(__instance, out float expireFire) && Time.time <= expireFire)
                {
                    if (AutopsyReportPlugin.showOutgoingFireDoT.Value) matchedType = "Fire";
                }
                else if ((hit.m_hitType == HitData.HitType.Poisoned || hit.m_damage.m_poison > 0f) && AutopsyReportPlugin.playerPoisonTargets.TryGetValue(__instance, out float expirePoison) && Time.time <= expirePoison)
                {
                    if (AutopsyReportPlugin.showOutgoingPoisonDoT.Value) matchedType = "Poison";
                }
                else if (hit.m_damage.m_spirit > 0f && AutopsyReportPlugin.playerSpiritTargets.TryGetValue(__instance, out float expireSpirit) && Time.time <= expireSpirit)
                {
                    if (AutopsyReportPlugin.showOutgoingSpiritDoT.Value) matchedType = "Spirit";
                }

                if (!string.IsNullOrEmpty(matchedType))
                {
                    // The amount is the hit's total damage, not the target's health change.
                    float actualDmg = hit.m_damage.GetTotalDamage();
                    if (actualDmg > 0.05f)
                    {
                        string targetName = AutopsyReportPlugin.FormatAttackerName(__instance, hit);
                        AutopsyReportPlugin.AddCombatEvent(new AutopsyReportPlugin.CombatEvent
                        {
                            timestamp = Time.time,
                            eventType = AutopsyReportPlugin.CombatEventType.OutgoingDamage,
                            amount = actualDmg,
                            damageType = matchedType,
                            entityName = targetName,
                            isDoT = true
                        });
                    }
                }
            }
        }
    }
}
