using HarmonyLib;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    /// <summary>
    /// Удар топором по дереву: при включённой настройке дерево падает от игрока.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), nameof(TreeBase.Damage))]
    internal static class AxeTreePatch
    {
        private static void Prefix(TreeBase __instance, HitData hit)
        {
            if (!ToolSwing.Fresh(ToolKind.Axe, hit)) return;
            ToolSwing.MarkTreeHit(hit);
            // Направление падения — от игрока к дереву.
            if (ToolConfig.DirectedFall.Value && ToolSwing.Player != null)
            {
                Vector3 playerPos = ToolSwing.Player.transform.position;
                Vector3 pos = __instance.transform.position;
                if (FallDirection.TryAway(playerPos.x, playerPos.z, pos.x, pos.z, out float ax, out float az))
                    hit.m_dir = new Vector3(ax, 0f, az);
            }
        }
    }
}
