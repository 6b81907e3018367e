/*
 * After a death report is built, the local player's next spawn opens it if autoOpenOnRevive is on,
 * clears the new-data flag so this happens once, marks hits to clear on next damage and forgets
 * the last poison and fire attackers.
 */
using HarmonyLib;
using UnityEngine;

namespace AutopsyReport;

[HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
public static class PlayerSpawnPatch
{
    [HarmonyPostfix]
    public static void Postfix(Player __instance)
    {
        if (__instance != Player.m_localPlayer) return;

        if (AutopsyReportPlugin.hasNewAutopsyData)
        {
            if (AutopsyReportPlugin.autoOpenOnRevive.Value)
            {
                AutopsyReportPlugin.showReport = true;
            }
            AutopsyReportPlugin.hasNewAutopsyData = false;
            AutopsyReportPlugin.clearHitsOnNextDamage = true;
            CharacterDamagePatch.lastPoisonAttackerName = null;
            CharacterDamagePatch.lastFireAttackerName = null;
        }
    }
}
