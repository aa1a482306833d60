/*
 * Keeps a fresh axe swing from damaging player-built pieces or plants while careful mode is on.
 * Both Harmony prefixes send the hit through one shared check and skip the game's Damage method
 * whenever that check returns true.
 */
using HarmonyLib;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    /// <summary>
    /// Бережный режим: удары топором не ломают постройки игроков и посадки.
    /// </summary>
    internal static class AxeCareful
    {
        internal static bool Blocks(Component target, HitData hit)
        {
            // The hit passes unchanged if ToolSwing.Fresh rejects it as an axe swing, if careful
            // mode is off, or if there is no target.
            if (!ToolSwing.Fresh(ToolKind.Axe, hit) || !ToolState.CarefulNow || target == null) return false;
            Piece piece = target.GetComponent<Piece>();
            if (piece != null && piece.IsPlacedByPlayer()) return true;
            return target.GetComponent<Plant>() != null;
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    internal static class AxeCarefulBuildingPatch
    {
        private static bool Prefix(WearNTear __instance, HitData hit)
        {
            return !AxeCareful.Blocks(__instance, hit);
        }
    }

    [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
    internal static class AxeCarefulDestructiblePatch
    {
        private static bool Prefix(Destructible __instance, HitData hit)
        {
            return !AxeCareful.Blocks(__instance, hit);
        }
    }
}
