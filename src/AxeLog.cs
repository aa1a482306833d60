/*
 * After an axe hit on a log goes through, finds other logs within a configured radius and applies
 * a copy of the same hit to each log the area selection picks. The prefix enters every log into
 * the swing-wide ToolSwing.Logs and blocks a second hit on the same log within one swing. The
 * postfix spreads the hit only when the prefix let a first hit through. ToolSwing.InArea stops the
 * copied hits from spreading again when they re-enter this same patch.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LansaZo.Core;

namespace LansaZo
{
    /// <summary>
    /// При ударе топором ищет рядом такие же брёвна и бьёт их тем же ударом.
    /// </summary>
    [HarmonyPatch(typeof(TreeLog), nameof(TreeLog.Damage))]
    internal static class AxeLogPatch
    {
        /// <summary>
        /// Built lazily on first use; 0 means it has not been computed yet.
        /// </summary>
        private static int _mask;

        /// <summary>
        /// Fixed size of 64, so colliders beyond that count in a crowded spot are not considered.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[64];
        /// <summary>
        /// Logs, LogColliders and Points are parallel lists: index i holds a log, its chosen
        /// collider and that collider's closest point to the hit.
        /// </summary>
        private static readonly List<TreeLog> Logs = new List<TreeLog>();
        private static readonly List<Collider> LogColliders = new List<Collider>();
        private static readonly List<P3> Points = new List<P3>();
        private static readonly List<int> Picked = new List<int>();

        private static bool Prefix(TreeLog __instance, HitData hit, ref bool __state)
        {
            __state = false;
            if (!ToolSwing.Fresh(ToolKind.Axe, hit)) return true;
            ToolSwing.MarkTreeHit(hit);
            // Add returning false means this log was already hit during this swing, so the game's
            // own damage is skipped.
            if (!ToolSwing.Logs.Add(__instance)) return false;
            __state = true;
            return true;
        }

        private static void Postfix(TreeLog __instance, HitData hit, bool __state)
        {
            if (!__state || ToolSwing.InArea) return;
            float radius = ToolConfig.LogAreaRadius.Value;
            if (radius <= 0f) return;
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid");

            Vector3 center = hit.m_point;
            int n = Physics.OverlapSphereNonAlloc(center, radius, Buffer, _mask, QueryTriggerInteraction.Ignore);
            Logs.Clear();
            LogColliders.Clear();
            Points.Clear();
            for (int i = 0; i < n; i++)
            {
                Collider col = Buffer[i];
                if (col == null) continue;
                TreeLog log = col.GetComponentInParent<TreeLog>();
                if (log == null || log == __instance || ToolSwing.Logs.Contains(log)) continue;
                Vector3 cp = ToolSwing.ClosestPoint(col, center);
                // A log with several colliders keeps only the collider whose closest point lies
                // nearest the hit. For example, if one collider's point is 1.2 m away and
                // another's is 0.5 m away, the 0.5 m one wins.
                int existing = Logs.IndexOf(log);
                if (existing >= 0)
                {
                    if (P3.DistSq(new P3(center.x, center.y, center.z), new P3(cp.x, cp.y, cp.z))
                        < P3.DistSq(new P3(center.x, center.y, center.z), Points[existing]))
                    {
                        Points[existing] = new P3(cp.x, cp.y, cp.z);
                        LogColliders[existing] = col;
                    }
                    continue;
                }
                Logs.Add(log);
                LogColliders.Add(col);
                Points.Add(new P3(cp.x, cp.y, cp.z));
            }
            // Picked is filled with indices into Points, so those indices select from all three
            // parallel lists.
            AreaSelect.Pick(Points, new P3(center.x, center.y, center.z), radius, Picked);
            if (Picked.Count == 0) return;

            ToolSwing.InArea = true;
            try
            {
                foreach (int i in Picked)
                {
                    TreeLog log = Logs[i];
                    // An earlier copied hit may already have destroyed this log, or may have
                    // entered it into ToolSwing.Logs through the prefix.
                    if (log == null || ToolSwing.Logs.Contains(log)) continue;
                    HitData copy = hit.Clone();
                    P3 p = Points[i];
                    // Each copy lands at that log's nearest point and names that log's collider as
                    // the one hit.
                    copy.m_point = new Vector3(p.X, p.Y, p.Z);
                    copy.m_hitCollider = LogColliders[i];
                    log.Damage(copy);
                }
            }
            finally
            {
                // The flag is reset in finally so that an exception thrown by Damage cannot leave
                // area spreading switched off.
                ToolSwing.InArea = false;
            }
        }
    }
}
