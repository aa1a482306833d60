/*
 * Harmony patches that tie the hoe and pickaxe logic into the game. For hoe variants with a soft
 * inner radius, a soft-edged level replaces vanilla levelling. The ghost of a levelling piece is
 * pinned to a locked height, the first levelling placement sets that lock, and placement is
 * refused when the fill cost cannot be paid. Build stamina is scaled per variant, and the scroll
 * wheel can be swallowed. During pickaxe swings tracked by ToolSwing, point hits on rocks become
 * area hits with scaled heavy damage, and the config decides which terrain prefab a hit spawns.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    /// <summary>Мягкий край выравнивания: рельеф выравнивается здесь через SoftLevel, а ванильное
    ///    выравнивание на время операции выключается. Finalizer возвращает флаг и радиус последней
    ///    операции — даже если операция упала с исключением.</summary>
    [HarmonyPatch(typeof(TerrainComp), "InternalDoOperation")]
    static class SoftLevelPatch
    {
        /// <summary>
        /// Accessors for private TerrainComp fields that SoftLevel writes into directly.
        /// </summary>
        static readonly AccessTools.FieldRef<TerrainComp, Heightmap> Hmap =
            AccessTools.FieldRefAccess<TerrainComp, Heightmap>("m_hmap");
        static readonly AccessTools.FieldRef<TerrainComp, int> Width =
            AccessTools.FieldRefAccess<TerrainComp, int>("m_width");
        static readonly AccessTools.FieldRef<TerrainComp, float[]> LevelDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_levelDelta");
        static readonly AccessTools.FieldRef<TerrainComp, float[]> SmoothDelta =
            AccessTools.FieldRefAccess<TerrainComp, float[]>("m_smoothDelta");
        static readonly AccessTools.FieldRef<TerrainComp, bool[]> Modified =
            AccessTools.FieldRefAccess<TerrainComp, bool[]>("m_modifiedHeight");
        static readonly AccessTools.FieldRef<TerrainComp, float> LastOpRadius =
            AccessTools.FieldRefAccess<TerrainComp, float>("m_lastOpRadius");

        /// <summary>
        /// Only the first failure is logged; later ones fall back to vanilla levelling silently.
        /// </summary>
        static bool _errorLogged;

        static void Prefix(TerrainComp __instance, Vector3 pos, TerrainOp.Settings modifier, ref bool __state)
        {
            __state = false;
            // Only levelling operations whose settings match a variant with a positive soft inner
            // radius are taken over.
            if (!modifier.m_level || !HoePieces.TryGetSoft(modifier, out float inner)) return;

            try
            {
                Heightmap hmap = Hmap(__instance);
                if (hmap == null) return;

                Vector3 center = pos + Vector3.up * modifier.m_levelOffset;
                hmap.WorldToVertex(center, out int cx, out int cz);
                float scale = hmap.m_scale > 0f ? hmap.m_scale : 1f;
                // The target height is relative to the terrain component's position, as the height
                // arrays expect.
                float height = (center - __instance.transform.position).y;

                // Radii go from metres to vertex units by dividing by the heightmap scale: inner 2
                // m and level radius 4 m at scale 1 give 2 and 4. The grid side passed is m_width
                // + 1.
                SoftLevel.Apply(Width(__instance) + 1, cx, cz, height, inner / scale,
                    modifier.m_levelRadius / scale, scale, hmap.GetHeight,
                    LevelDelta(__instance), SmoothDelta(__instance), Modified(__instance));

                // The settings object is the one the original method reads, so clearing m_level
                // makes it skip its own levelling. __state marks it for restoring in the
                // finalizer.
                modifier.m_level = false;
                __state = true;
            }
            catch (Exception e)
            {
                // On an exception __state stays false and m_level is untouched, so the original
                // levels as in vanilla.
                if (!_errorLogged)
                {
                    _errorLogged = true;
                    Plugin.Log.LogError("LansaZo: мягкий край выравнивания не выполнен, " +
                        "выравнивание пойдёт ванильным (чёткий край): " + e);
                }
            }
        }

        static void Finalizer(TerrainComp __instance, TerrainOp.Settings modifier, bool __state)
        {
            // Runs even if the original threw, so the settings never keep m_level off. Since this
            // finalizer returns nothing, the exception still propagates. The last-op radius is
            // written from the settings after levelling is turned back on.
            if (__state)
            {
                modifier.m_level = true;
                LastOpRadius(__instance) = modifier.GetRadius();
            }
        }
    }

    [HarmonyPatch(typeof(Player), "UpdatePlacementGhost")]
    static class LockedHeightGhostPatch
    {
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static void Postfix(Player __instance, bool flashGuardStone)
        {
            // Acts only for the local player, with a levelling variant selected and an active
            // ghost.
            if (__instance != Player.m_localPlayer) return;

            var variant = HoePieces.SelectedVariant(__instance);
            if (variant == null || !HoeOps.LevelsGround(variant.Spec.Op)) return;

            var ghost = Ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return;

            if (ToolState.Hoe.HeightLocked)
            {
                var t = ghost.transform;
                var p = t.position;
                // The ghost's y is overwritten after every ghost update while the height lock is
                // on, so the ghost cannot follow the ground.
                if (p.y != ToolState.Hoe.LockedHeight)
                {
                    p.y = ToolState.Hoe.LockedHeight;
                    t.position = p;
                }
            }

            // The fill cost follows the ghost position with the final flag false, and is skipped
            // when flashGuardStone is set.
            if (!flashGuardStone) HoeFillCost.Update(__instance, variant, ghost.transform.position, false);
        }
    }

    /// <summary>Постановка выравнивающей операции мотыги: стоимость досыпки пересчитывается по призраку,
    ///    без материалов постановка отменяется.</summary>
    [HarmonyPatch(typeof(Player), "TryPlacePiece")]
    static class HoeFillPlacePatch
    {
        static readonly AccessTools.FieldRef<Player, GameObject> Ghost =
            AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            if (piece == null || __instance != Player.m_localPlayer) return true;

            if (!HoePieces.TryGetVariant(piece.gameObject, out var variant)) return true;
            if (!HoeOps.LevelsGround(variant.Spec.Op)) return true;

            var ghost = Ghost(__instance);
            if (ghost == null || !ghost.activeSelf) return true;

            HoeFillCost.Update(__instance, variant, ghost.transform.position, true);
            if (__instance.PlacementCostDisabled || ZoneSystem.instance == null ||
                ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()) ||
                __instance.HaveRequirements(piece, Player.RequirementMode.CanBuild))
                return true;

            __instance.Message(MessageHud.MessageType.Center, "$msg_missingrequirement", 0, null, false);
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(Player), "PlacePiece")]
    static class LockHeightOnPlacePatch
    {
        /// <summary>
        /// The first levelling placement without a lock locks the placed y, and later placements
        /// keep it until it is reset. The message rounds to 0.1 m: 12.345 shows as 12.3.
        /// </summary>
        static void Postfix(Player __instance, Piece piece, Vector3 pos)
        {
            if (piece == null || __instance != Player.m_localPlayer) return;
            if (ToolState.Hoe.HeightLocked) return;

            if (!HoePieces.TryGetVariant(piece.gameObject, out var variant)) return;
            if (!HoeOps.LevelsGround(variant.Spec.Op)) return;

            ToolState.Hoe.LockHeight(pos.y);
            HoeControl.Say("Мотыга: высота зафиксирована (" + ToolTexts.Meters(Mathf.Round(pos.y * 10f) / 10f) +
                "), " + ToolConfig.ResetKey.Value + " — сброс");
        }
    }

    [HarmonyPatch(typeof(Player), "GetBuildStamina")]
    static class HoeStaminaPatch
    {
        static void Postfix(Player __instance, ref float __result)
        {
            // Only a selected variant from the cloned table changes the cost; other pieces and the
            // vanilla table keep the vanilla stamina.
            var variant = HoePieces.SelectedVariant(__instance);
            if (variant == null) return;

            __result *= HoeCost.StaminaFactor(HoePieces.StaminaFactors,
                HoeOps.StaminaIndex(variant.Spec, HoePieces.Lists));
        }
    }

    [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
    static class WheelPatch
    {
        static void Postfix(ref float __result)
        {
            // A zero scroll value is passed through without asking ToolInput. If the check throws,
            // the value stays unchanged and every failure is logged.
            if (__result == 0f) return;
            try
            {
                if (ToolInput.ShouldSwallowWheel()) __result = 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("LansaZo: патч колеса: " + e.Message);
            }
        }
    }

    static class PickaxeItem
    {
        internal const string DisplayName = "Кирка Синдри";
        internal const string Description = "Кирка, которая берёт жилу целиком: один удар скалывает " +
            "всё вокруг точки попадания, тяжёлый удар — ещё шире. Добычи с жилы столько же, сколько " +
            "у обычной кирки.";

        internal static void Apply(ItemDrop drop)
        {
            if (drop == null) return;
            var shared = drop.m_itemData.m_shared;
            shared.m_maxDurability = ToolConfig.Durability.Value;
            shared.m_damages.m_pickaxe = ToolConfig.PickaxeDamage.Value;
            // The heavy attack is rebuilt from a clone of the primary attack each time Apply runs,
            // so only the config fields set here differ from it.
            ApplyHeavy(shared);
            PickaxeDig.Apply(drop);
        }

        static void ApplyHeavy(ItemDrop.ItemData.SharedData shared)
        {
            var basic = shared.m_attack;
            if (basic == null) return;
            var heavy = basic.Clone();
            string anim = ToolConfig.HeavyAnimation.Value != null ? ToolConfig.HeavyAnimation.Value.Trim() : "";
            // With Enabled off, the heavy attack gets an empty animation name.
            heavy.m_attackAnimation = ToolConfig.Enabled.Value ? anim : "";
            heavy.m_attackStamina = HeavyStrike.Stamina(basic.m_attackStamina, ToolConfig.HeavyCostFactor.Value);
            shared.m_secondaryAttack = heavy;
        }
    }

    static class PickaxeArea
    {
        internal static bool Applies(HitData hit)
        {
            // A hit that already has a positive radius is not taken, so a hit this code has
            // widened is not scaled again.
            return ToolSwing.Fresh(ToolKind.Pickaxe, hit) && hit.m_radius <= 0f;
        }

        internal static float Radius()
        {
            return HeavyStrike.Radius(ToolSwing.Heavy, ToolConfig.AreaRadius.Value, ToolConfig.HeavyRadius.Value);
        }

        internal static void ScaleHeavy(HitData hit)
        {
            float factor = HeavyStrike.RockDamageFactor(ToolSwing.Heavy, ToolConfig.HeavyDamageFactor.Value);
            // A factor of exactly 1 leaves the damage untouched.
            if (factor != 1f) hit.m_damage.Modify(factor);
        }
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    static class PickaxeMineRock5Patch
    {
        static void Prefix(HitData hit)
        {
            // Scales the damage and sets the area radius on the hit, then lets the original damage
            // method run with it.
            if (!PickaxeArea.Applies(hit)) return;
            PickaxeArea.ScaleHeavy(hit);
            hit.m_radius = PickaxeArea.Radius();
        }
    }

    [HarmonyPatch(typeof(Destructible), "Damage")]
    static class PickaxeDestructiblePatch
    {
        static void Prefix(HitData hit)
        {
            // Same widening as for MineRock5: scale, set the radius, run the original.
            if (!PickaxeArea.Applies(hit)) return;
            PickaxeArea.ScaleHeavy(hit);
            hit.m_radius = PickaxeArea.Radius();
        }
    }

    [HarmonyPatch(typeof(MineRock), "Damage")]
    static class PickaxeMineRockPatch
    {
        static readonly AccessTools.FieldRef<MineRock, Collider[]> AreasRef =
            AccessTools.FieldRefAccess<MineRock, Collider[]>("m_hitAreas");
        static readonly AccessTools.FieldRef<MineRock, ZNetView> NViewRef =
            AccessTools.FieldRefAccess<MineRock, ZNetView>("m_nview");
        static readonly List<P3> Points = new List<P3>();
        static readonly List<int> Index = new List<int>();
        static readonly List<int> Picked = new List<int>();

        static bool Prefix(MineRock __instance, HitData hit)
        {
            if (!PickaxeArea.Applies(hit)) return true;

            var areas = AreasRef(__instance);
            var nview = NViewRef(__instance);
            if (areas == null || nview == null || !nview.IsValid()) return true;

            float radius = PickaxeArea.Radius();
            Vector3 at = hit.m_point;

            // The static lists are cleared here so data from an earlier hit does not carry over.
            Points.Clear();
            Index.Clear();
            for (int i = 0; i < areas.Length; i++)
            {
                var c = areas[i];
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                Vector3 p = ToolSwing.ClosestPoint(c, at);
                Points.Add(new P3(p.x, p.y, p.z));
                Index.Add(i);
            }

            AreaSelect.Pick(Points, new P3(at.x, at.y, at.z), radius, Picked);
            if (Picked.Count == 0) return true;

            PickaxeArea.ScaleHeavy(hit);
            hit.m_radius = radius;

            foreach (int i in Picked) nview.InvokeRPC("Hit", hit, Index[i]);

            return false;
        }
    }

    [HarmonyPatch(typeof(Attack), "SpawnOnHitTerrain")]
    static class PickaxeTerrainPatch
    {
        static bool Prefix(ref GameObject prefab, ref GameObject __result)
        {
            if (!ToolSwing.Active || ToolSwing.Kind != ToolKind.Pickaxe) return true;

            switch (PickaxeTerrain.For(ToolState.PickaxeModeNow, ToolConfig.WideDigRadius.Value))
            {
                case TerrainAction.None:
                    __result = null;
                    return false;
                case TerrainAction.Wide:
                    var dig = PickaxeDig.Current();
                    if (dig != null) prefab = dig;
                    return true;
                default:
                    return true;
            }
        }
    }
}
