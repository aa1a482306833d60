/*
 * Cancels tree-type damage to the local player when the player recently hit a tree close by.
 * LogGuard.IsProtected decides this from the current time, the last tree-hit time and the distance
 * to the last hit point, using the configured window and radius.
 */
using HarmonyLib;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    /// <summary>
    /// Дерево или бревно не ранит игрока, если он недавно рубил рядом.
    /// </summary>
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    internal static class AxeNoSelfLogPatch
    {
        private static bool Prefix(Character __instance, HitData hit)
        {
            if (hit == null || hit.m_hitType != HitData.HitType.Tree) return true;
            if (__instance != Player.m_localPlayer) return true;
            // A configuration entry that is not yet bound lets the damage through.
            if (ToolConfig.Enabled == null || !ToolConfig.Enabled.Value || !ToolConfig.NoSelfLogDamage.Value)
                return true;
            float distance = Vector3.Distance(__instance.transform.position, ToolSwing.LastTreeHitPoint);
            return !LogGuard.IsProtected(
                Time.time, ToolSwing.LastTreeHitTime, ToolConfig.NoSelfLogSeconds.Value,
                distance, ToolConfig.NoSelfLogRadius.Value);
        }
    }
}
