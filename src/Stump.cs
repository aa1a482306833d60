/*
 * Handles a tree felled with the axe, on the peer that owns the tree. The RPC_Damage prefix reads
 * the attacker's published flags and, if they show an axe, stores a FellContext in Current. The
 * SpawnLog patch runs while that damage call is still going: it marks the tree as felled and, when
 * uprooting, creates the stump and destroys it at once. The RPC_Damage postfix then sends a routed
 * RPC to the attacker's owner with the tree prefab, position, yaw and whether the stump was
 * uprooted. Finalizers clear the shared state afterwards.
 */
using System;
using HarmonyLib;
using UnityEngine;
using LansaZo.Core;

namespace LansaZo
{
    /// <summary>Сведения об ударе, срубившем дерево: кто рубил, корчевать ли пень и где стояло дерево.</summary>
    internal sealed class FellContext
    {
        internal ZDOID Attacker;
        internal bool Uproot;
        internal bool Felled;
        internal bool Uprooted;
        internal string TreePrefab;
        internal Vector3 Position;
        internal Quaternion Rotation;
        internal Vector3 Scale;
    }

    /// <summary>
    /// На владельце дерева запоминает удар топором, а после падения сообщает рубившему игроку, где стояло дерево.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
    internal static class TreeFellOwnerPatch
    {
        internal const string RpcName = "LansaZo_TreeFelled";
        /// <summary>
        /// Non-null only during an RPC_Damage call whose attacker holds the axe; TreeStubPatch
        /// reads it to connect SpawnLog to that hit.
        /// </summary>
        internal static FellContext Current;

        private static readonly AccessTools.FieldRef<TreeBase, ZNetView> NViewRef =
            AccessTools.FieldRefAccess<TreeBase, ZNetView>("m_nview");

        private static void Prefix(TreeBase __instance, HitData hit, ref FellContext __state)
        {
            __state = null;
            // Cleared first, so a context left from an earlier call cannot carry over.
            Current = null;
            if (hit == null || ToolConfig.Enabled == null || !ToolConfig.Enabled.Value) return;
            ZNetView nview = NViewRef(__instance);
            // Only the peer that owns the tree records the context.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            int flags = AxeFlagsSync.Read(hit.m_attacker);
            if (!AxeFlagBits.HoldsAxe(flags)) return;
            Transform t = __instance.transform;
            __state = new FellContext
            {
                Attacker = hit.m_attacker,
                Uproot = ToolConfig.Uproot.Value && AxeFlagBits.Uproot(flags),
                TreePrefab = Utils.GetPrefabName(__instance.gameObject.name),
                Position = t.position,
                Rotation = t.rotation,
                Scale = t.localScale
            };
            Current = __state;
        }

        private static void Postfix(FellContext __state)
        {
            if (__state == null || !__state.Felled || !ToolConfig.Forester.Value) return;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(__state.Attacker) : null;
            if (zdo == null || ZRoutedRpc.instance == null) return;
            long owner = zdo.GetOwner();
            // An owner id of 0 is skipped, so no RPC is sent in that case.
            if (owner == 0L) return;
            ZPackage pkg = new ZPackage();
            pkg.Write(__state.Attacker);
            pkg.Write(__state.TreePrefab);
            pkg.Write(__state.Position);
            // Only the yaw angle of the rotation is sent.
            pkg.Write(__state.Rotation.eulerAngles.y);
            pkg.Write(__state.Uprooted);
            ZRoutedRpc.instance.InvokeRoutedRPC(owner, RpcName, pkg);
        }

        private static void Finalizer()
        {
            // The finalizer also runs when RPC_Damage throws, so Current never outlives the call.
            Current = null;
        }
    }

    /// <summary>
    /// При корчевании пень не остаётся: он создаётся на месте дерева и сразу разрушается.
    /// </summary>
    [HarmonyPatch(typeof(TreeBase), "SpawnLog")]
    internal static class TreeStubPatch
    {
        private static bool _failLogged;

        private static void Prefix(TreeBase __instance, ref GameObject __state)
        {
            __state = null;
            FellContext ctx = TreeFellOwnerPatch.Current;
            if (ctx == null) return;
            ctx.Felled = true;
            GameObject stub = __instance.m_stubPrefab;
            // The stump is handled here only when uprooting was requested and the stump prefab has
            // a Destructible; otherwise SpawnLog proceeds untouched.
            if (!ctx.Uproot || stub == null || stub.GetComponent<Destructible>() == null) return;
            __state = stub;
            // Clearing the field means the game's SpawnLog sees no stump prefab while it runs.
            __instance.m_stubPrefab = null;
        }

        private static void Postfix(GameObject __state)
        {
            FellContext ctx = TreeFellOwnerPatch.Current;
            if (__state == null || ctx == null) return;
            try
            {
                GameObject stub = UnityEngine.Object.Instantiate(__state, ctx.Position, ctx.Rotation);
                ZNetView nview = stub.GetComponent<ZNetView>();
                if (nview != null) nview.SetLocalScale(ctx.Scale);
                // Destroying the stump immediately after creating it leaves no stump behind; a
                // null hit is passed.
                stub.GetComponent<Destructible>().Destroy(null);
                ctx.Uprooted = true;
            }
            catch (Exception ex)
            {
                // Only the first failure is logged.
                if (!_failLogged)
                {
                    _failLogged = true;
                    Plugin.Log.LogError("LansaZo: корчевание пня не выполнено: " + ex);
                }
            }
        }

        private static void Finalizer(TreeBase __instance, GameObject __state)
        {
            // Restores the stump prefab even if SpawnLog or the postfix threw, so the tree's field
            // is not left null.
            if (__state != null && __instance != null) __instance.m_stubPrefab = __state;
        }
    }
}
