/*
 * Replants a sapling where the local player fells a tree. After Game.Start a postfix registers
 * OnFelled under TreeFellOwnerPatch.RpcName; each call reads the felling player, tree prefab,
 * position, Y rotation and an uprooted flag, drops calls meant for another player or for a tree
 * too far away, looks up the sapling and seed in the forestry config, and lets ForesterRule.Decide
 * pick between a one-time hint and planting. Planting runs as a coroutine on Plugin.Instance that
 * waits, snaps to the ground, checks the spot with CheckSpot and retries only while something
 * crowds it. Two static lists shared across calls remember recent spots so one place gets one
 * sapling.
 */
using System.Collections;
using HarmonyLib;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    [HarmonyPatch(typeof(Game), "Start")]
    internal static class ForesterRpcPatch
    {
        /// <summary>
        /// Runs after Game.Start; with no ZRoutedRpc instance nothing is registered and planting
        /// never triggers.
        /// </summary>
        private static void Postfix()
        {
            if (ZRoutedRpc.instance == null) return;
            try
            {
                // An ArgumentException from Register is swallowed so it does not propagate out of
                // this postfix.
                ZRoutedRpc.instance.Register<ZPackage>(TreeFellOwnerPatch.RpcName, Forester.OnFelled);
            }
            catch (System.ArgumentException)
            {
            }
        }
    }

    internal static class Forester
    {
        /// <summary>
        /// Seconds before the first try and between retries; with Attempts = 4 the last try starts
        /// 2 + 3 × 2 = 8 s after the report.
        /// </summary>
        private const float FirstDelay = 2f;
        private const float RetryDelay = 2f;
        private const int Attempts = 4;
        /// <summary>
        /// Seconds a planted spot stays in IsDuplicate's memory.
        /// </summary>
        private const float DuplicateWindow = 30f;
        /// <summary>
        /// Metres; compared squared (900) against sqrMagnitude to skip a square root.
        /// </summary>
        private const float MaxTreeDistance = 30f;

        /// <summary>
        /// Reused result array for OverlapSphereNonAlloc in CheckSpot; at most 30 colliders are
        /// returned per check.
        /// </summary>
        private static readonly Collider[] Buffer = new Collider[30];
        /// <summary>
        /// Parallel lists: RecentSpots[i] was recorded at RecentTimes[i], so IsDuplicate always
        /// adds and removes both at the same index.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> RecentSpots =
            new System.Collections.Generic.List<Vector3>();
        private static readonly System.Collections.Generic.List<float> RecentTimes =
            new System.Collections.Generic.List<float>();

        /// <summary>
        /// Static, so the uproot hint is shown at most once while this class stays loaded.
        /// </summary>
        private static bool _uprootHintShown;
        /// <summary>
        /// Built lazily on the first CheckSpot call; _roofMask still 0 means neither mask has been
        /// built.
        /// </summary>
        private static int _spaceMask;
        private static int _roofMask;

        /// <summary>
        /// Failure text for a crowded spot; PlantLater compares against it to decide whether to
        /// retry.
        /// </summary>
        private const string NoSpace = "мешает соседний предмет (бревно, камень, постройка)";

        /// <summary>
        /// The sender id is not used; the attacker ZDOID inside the package decides whether this
        /// client acts.
        /// </summary>
        internal static void OnFelled(long sender, ZPackage pkg)
        {
            // Batch-mode processes and null packages return before anything is read.
            if (Application.isBatchMode || pkg == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            ZDOID attacker;
            string treePrefab;
            Vector3 position;
            float rotY;
            bool uprooted;
            try
            {
                // Fields must be read in the order they were written; a short or mismatched
                // package throws and the whole call is dropped.
                attacker = pkg.ReadZDOID();
                treePrefab = pkg.ReadString();
                position = pkg.ReadVector3();
                rotY = pkg.ReadSingle();
                uprooted = pkg.ReadBool();
            }
            catch (System.Exception)
            {
                return;
            }
            // Every client receiving the call runs this; only the one whose player matches the
            // attacker goes on.
            if (attacker.IsNone() || attacker != player.GetZDOID()) return;
            // A NaN coordinate would make the distance comparison below false and slip through, so
            // it is rejected first.
            if (float.IsNaN(position.x) || float.IsNaN(position.y) || float.IsNaN(position.z)) return;
            if ((position - player.transform.position).sqrMagnitude > MaxTreeDistance * MaxTreeDistance) return;
            if (!ToolConfig.Forestry().TryGet(treePrefab, out ForestryEntry entry)) return;

            // valid needs Piece and Plant on the sapling prefab and ItemDrop on the seed item;
            // CheckSpot and PlantLater rely on all three.
            GameObject sapling = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(entry.Sapling) : null;
            GameObject seedPrefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(entry.Seed) : null;
            ItemDrop seedComp = seedPrefab != null ? seedPrefab.GetComponent<ItemDrop>() : null;
            bool valid = sapling != null && sapling.GetComponent<Piece>() != null
                && sapling.GetComponent<Plant>() != null && seedComp != null;
            // Seeds are counted by the item's shared name, the same key RemoveItem uses later; an
            // invalid setup forces 0, so Decide returns Nothing.
            int have = valid ? player.GetInventory().CountItems(seedComp.m_itemData.m_shared.m_name) : 0;

            // Both the master switch and the forester switch must be on; Nothing falls through the
            // switch and does nothing.
            switch (ForesterRule.Decide(
                ToolConfig.Enabled.Value && ToolConfig.Forester.Value, valid, uprooted, have))
            {
                case ForesterAction.NeedUproot:
                    if (!_uprootHintShown)
                    {
                        _uprootHintShown = true;
                        Say("Лесник: саженец сажается только при корчевании ("
                            + ToolConfig.ModeKey.Value + " — режим топора)");
                    }
                    break;
                case ForesterAction.Plant:
                    // A report within 0.5 m of a spot remembered in the last 30 s is dropped
                    // before any coroutine starts.
                    if (IsDuplicate(position)) return;
                    // Runs on the plugin's MonoBehaviour so the waits use game time.
                    Plugin.Instance.StartCoroutine(PlantLater(sapling, seedComp, position, rotY));
                    break;
            }
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries, pruning expired ones on the way;
        /// returns true on the first live entry closer than 0.5 m, otherwise records pos with the
        /// current time, so the check also claims the spot. Example: a report at t = 10 at (5,0,5)
        /// makes one at t = 25 at (5.3,0,5) a duplicate; by t = 41 the first entry has expired and
        /// is removed.
        /// </summary>
        private static bool IsDuplicate(Vector3 pos)
        {
            float now = Time.time;
            for (int i = RecentTimes.Count - 1; i >= 0; i--)
            {
                if (now - RecentTimes[i] > DuplicateWindow)
                {
                    RecentTimes.RemoveAt(i);
                    RecentSpots.RemoveAt(i);
                    continue;
                }
                if ((RecentSpots[i] - pos).sqrMagnitude < 0.5f * 0.5f) return true;
            }
            RecentSpots.Add(pos);
            RecentTimes.Add(now);
            return false;
        }

        /// <summary>
        /// Each try re-reads the local player, switches and seed count, ending silently if any is
        /// gone, so a seed is only spent at the moment of placing.
        /// </summary>
        private static IEnumerator PlantLater(GameObject sapling, ItemDrop seed, Vector3 treePos, float rotY)
        {
            string failure = null;
            for (int attempt = 0; attempt < Attempts; attempt++)
            {
                yield return new WaitForSeconds(attempt == 0 ? FirstDelay : RetryDelay);
                Player player = Player.m_localPlayer;
                if (player == null || !ToolConfig.Enabled.Value || !ToolConfig.Forester.Value)
                {
                    yield break;
                }
                string seedName = seed.m_itemData.m_shared.m_name;
                if (player.GetInventory().CountItems(seedName) <= 0) yield break;

                Vector3 pos = treePos;
                // The tree's stored height is replaced by the ground height at that point when the
                // zone system exists.
                if (ZoneSystem.instance != null) pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                failure = CheckSpot(sapling, pos);
                if (failure == null)
                {
                    Piece piece = sapling.GetComponent<Piece>();
                    // One seed is removed per placed sapling, after PlacePiece.
                    player.PlacePiece(piece, pos, Quaternion.Euler(0f, rotY, 0f), false, false);
                    player.GetInventory().RemoveItem(seedName, 1);
                    Say("Лесник: посажен " + Localization.instance.Localize(piece.m_name)
                        + " (−1 " + Localization.instance.Localize(seedName) + ")");
                    yield break;
                }
                // Only a crowded spot is retried, since neighbours may still move; any other
                // reason ends the loop at once.
                if (failure != NoSpace) break;
            }
            // Reports the last reason after a non-retried failure or after all tries found the
            // spot crowded.
            if (failure != null) Say("Лесник: саженец не посажен — " + failure);
        }

        /// <summary>
        /// Returns null when the sapling may stand at pos, otherwise the first failing reason in
        /// this order: ground, piece biome, cultivation, vegetation, ward, no-build zone, plant
        /// biome, heat, cold, roof, crowding.
        /// </summary>
        private static string CheckSpot(GameObject saplingPrefab, Vector3 pos)
        {
            Piece piece = saplingPrefab.GetComponent<Piece>();
            Plant plant = saplingPrefab.GetComponent<Plant>();
            Heightmap hm = Heightmap.FindHeightmap(pos);
            if (hm == null) return "нет земли";
            Heightmap.Biome biome = hm.GetBiome(pos, 0.02f, false);

            if (piece.m_onlyInBiome != Heightmap.Biome.None && (Heightmap.FindBiome(pos) & piece.m_onlyInBiome) == 0)
                return "не тот биом";
            if ((piece.m_cultivatedGroundOnly || plant.m_needCultivatedGround) && !hm.IsCultivated(pos))
                return "нужна возделанная земля";
            if (piece.m_vegetationGroundOnly)
            {
                float vegetation = hm.GetVegetationMask(pos);
                // The Ash Lands test is inverted: a mask above 0.1 fails there, elsewhere a mask
                // below 0.25 fails.
                if (biome == Heightmap.Biome.AshLands ? vegetation > 0.1f : vegetation < 0.25f)
                    return "здесь ничего не растёт";
            }
            if (!PrivateArea.CheckAccess(pos, 0f, false, false)) return "чужой охранный камень";
            if (Location.IsInsideNoBuildLocation(pos)) return "здесь нельзя строить";
            if ((biome & plant.m_biome) == 0) return "не тот биом";
            // Heat and cold checks are both skipped inside a shield generator's area.
            if (!plant.m_tolerateHeat && biome == Heightmap.Biome.AshLands && !ShieldGenerator.IsInsideShield(pos))
                return "слишком жарко";
            if (!plant.m_tolerateCold && (biome == Heightmap.Biome.DeepNorth || biome == Heightmap.Biome.Mountain)
                && !ShieldGenerator.IsInsideShield(pos)) return "слишком холодно";

            if (_roofMask == 0)
            {
                _roofMask = LayerMask.GetMask("Default", "static_solid", "piece");
                _spaceMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece",
                    "piece_nonsolid");
            }
            // Any collider on the roof mask within 100 m straight up counts as a roof.
            if (Physics.Raycast(pos, Vector3.up, 100f, _roofMask)) return "над местом крыша";
            // Within the plant's grow radius, any collider without a Plant, or with a healthy
            // Plant, blocks; plants in any other status do not.
            int count = Physics.OverlapSphereNonAlloc(pos, plant.m_growRadius, Buffer, _spaceMask);
            for (int i = 0; i < count; i++)
            {
                Plant other = Buffer[i].GetComponent<Plant>();
                if (other == null || other.GetStatus() == Plant.Status.Healthy) return NoSpace;
            }
            return null;
        }

        private static void Say(string text)
        {
            // With no local player the message is dropped.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
