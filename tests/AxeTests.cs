using System.Linq;
using LansaZo.Core;
using UnityEngine;
using Xunit;

namespace LansaZo.Tests
{
    public class AxeTests
    {
        /// <summary>
        /// Offsets are taken from the player's current position, on the ground plane only.
        /// </summary>
        private static GameObject Spawn(string prefab, float dx, float dz) =>
            Host.Spawn(prefab, World.Player.transform.position + new Vector3(dx, 0f, dz));

        private static void AxeModes(bool uproot, bool careful)
        {
            World.Equip("ElralixAxe");
            // Presses K until both flags match. The requested pair must be reachable through the
            // key's cycle, otherwise this loop does not end.
            while (ToolState.Axe.Uproot != uproot || ToolState.Axe.Careful != careful)
            {
                World.Press(KeyCode.K);
            }
        }

        [Fact]
        public void BlowOnALogHitsEveryLogWithinRadiusOnce()
        {
            World.At(-90f, -90f);
            World.Equip("ElralixAxe");
            TreeLog[] logs = new[] { Spawn("Beech_log", 2f, 0f), Spawn("Beech_log", 3.6f, 0f), Spawn("Beech_log", 6f, 0f) }
                .Select(g => g.GetComponent<TreeLog>()).ToArray();
            foreach (TreeLog log in logs)
            {
                // All three logs start at 200 so the asserted values show which were hit. The logs
                // 2 m and 3.6 m away drop to 105, taking 95 damage each exactly once, and the one
                // 6 m away stays at 200.
                log.m_health = 200f;
            }
            World.Press(KeyCode.Mouse0);
            Assert.Equal(new[] { 105f, 105f, 200f }, logs.Select(l => l.m_health));
        }

        [Fact]
        public void FelledTreeFallsAwayFromThePlayer()
        {
            World.At(-90f, -70f);
            World.Equip("ElralixAxe");
            Vector3 tree = Spawn("Beech1", 1.5f, 1f).transform.position;
            World.Press(KeyCode.Mouse0);
            // The direction from the tree's spot to the nearest log is compared with the
            // player-to-tree direction on x and z, to 3 decimals.
            Vector3 fall = (World.Near<TreeLog>(tree, 4f).transform.position - tree).normalized;
            Vector3 away = (tree - World.Player.transform.position).normalized;
            Assert.Equal(away.x, fall.x, 3);
            Assert.Equal(away.z, fall.z, 3);

            ToolConfig.DirectedFall.Value = false;
            tree = Spawn("Beech1", 1.5f, -5f).transform.position;
            // With directed fall off, the player stands at tree minus (1.5, 0, 1), yet the log is
            // expected straight along +x (normalized x of 1). So the fall no longer follows the
            // player's side.
            World.Player.transform.position = tree - new Vector3(1.5f, 0f, 1f);
            World.Press(KeyCode.Mouse0);
            Assert.Equal(1f, (World.Near<TreeLog>(tree, 4f).transform.position - tree).normalized.x, 3);
        }

        [Fact]
        public void TrunkSparesTheChopperOnlyNearAndSoonAfterHisBlow()
        {
            Player player = World.At(-90f, -50f);
            World.Equip("ElralixAxe");
            Spawn("Beech_log", 2f, 0f).GetComponent<TreeLog>().m_health = 1000f;
            World.Press(KeyCode.Mouse0);
            HitData trunk = new HitData { m_hitType = HitData.HitType.Tree, m_damage = { m_damage = 30f } };
            player.Damage(trunk);
            // Right after the player's own blow, a 30-point trunk hit nearby takes nothing (health
            // stays 100); 20 m away it applies, giving 70.
            Assert.Equal(100f, player.m_health);

            player.transform.position += new Vector3(0f, 0f, 20f);
            player.Damage(trunk);
            Assert.Equal(70f, player.m_health);

            player.transform.position -= new Vector3(0f, 0f, 20f);
            // Waits past the no-self-log window: the seconds divided by the 0.02 s frame, plus 5
            // frames of margin. A 2 s setting would give 105 frames. The same hit then lands, 70
            // to 40.
            Host.Frames((int)(ToolConfig.NoSelfLogSeconds.Value / Time.deltaTime) + 5);
            player.Damage(trunk);
            Assert.Equal(40f, player.m_health);
        }

        [Fact]
        public void ModeKeyCyclesAllowedAxeModesIntoThePlayersZdo()
        {
            Player player = World.At(-90f, -30f);
            World.Equip("ElralixAxe");
            World.Press(KeyCode.K);
            Assert.Equal("Топор: корчевание вкл, бережный выкл", World.LastMessage);
            Host.Frames(1);
            // A frame is run before reading the ZDO, where the flags are expected packed by
            // AxeFlagBits under AxeFlagsSync.Key.
            Assert.Equal(AxeFlagBits.Pack(true, true), player.GetComponent<ZNetView>().GetZDO().GetInt(AxeFlagsSync.Key));

            ToolConfig.Uproot.Value = false;
            // With uproot disabled by the server, four presses go through the cycle and none may
            // turn uproot on.
            for (int i = 0; i < 4; i++)
            {
                World.Press(KeyCode.K);
                Assert.False(ToolState.Axe.Uproot);
            }
            Assert.Equal(AxeFlagBits.Pack(true, false), player.GetComponent<ZNetView>().GetZDO().GetInt(AxeFlagsSync.Key));
            ToolConfig.Careful.Value = false;
            World.Press(KeyCode.K);
            Assert.Equal("Топор: режимы отключены сервером", World.LastMessage);
        }

        [Fact]
        public void UprootDestroysTheStumpWhichDropsItsWood()
        {
            World.At(-90f, -10f);
            AxeModes(true, false);
            Vector3 tree = Spawn("Beech1", 1.5f, 0f).transform.position;
            World.Press(KeyCode.Mouse0);
            // In uproot mode no Destructible stump remains at the tree spot and an ItemDrop stack
            // of 2 lies there. Without uproot, the stump stays.
            Assert.Null(World.Near<Destructible>(tree, 0.1f));
            Assert.Equal(2, World.Near<ItemDrop>(tree, 0.1f).m_itemData.m_stack);

            AxeModes(false, false);
            tree = Spawn("Beech1", 1.5f, 0f).transform.position;
            World.Press(KeyCode.Mouse0);
            Assert.NotNull(World.Near<Destructible>(tree, 0.1f));
        }

        [Fact]
        public void CarefulModeSparesBuildingsAndPlants()
        {
            World.At(-90f, 10f);
            AxeModes(false, true);
            Piece wallPiece = ZNetScene.instance.GetPrefab("woodwall").GetComponent<Piece>();
            World.Player.PlacePiece(wallPiece, World.Player.transform.position + new Vector3(1.5f, 0f, 0f), Quaternion.identity, false, false);
            WearNTear wall = World.Near<WearNTear>(World.Player.transform.position, 2f);
            World.Press(KeyCode.Mouse0);
            // A wall placed by the player keeps its 100 health and a sapling keeps its 10. A
            // woodwall spawned directly, not placed, still takes damage.
            Assert.Equal(100f, wall.m_health);
            ZNetScene.instance.Destroy(wall.gameObject);

            Destructible sapling = Spawn("Beech_Sapling", 1f, 0f).GetComponent<Destructible>();
            World.Press(KeyCode.Mouse0);
            Assert.Equal(10f, sapling.m_health);
            ZNetScene.instance.Destroy(sapling.gameObject);

            WearNTear wild = Spawn("woodwall", 1.5f, 0f).GetComponent<WearNTear>();
            World.Press(KeyCode.Mouse0);
            Assert.True(wild.m_health < 100f);
        }

        [Fact]
        public void ForesterReplantsAnUprootedTreeWithASeed()
        {
            World.At(-70f, -90f);
            World.Give("BeechSeeds", 3);
            Vector3 tree = Spawn("Beech1", 1.5f, 0f).transform.position;
            World.Equip("ElralixAxe");
            World.Press(KeyCode.Mouse0);
            // Without uproot mode, the forester only reports that replanting needs it, and no
            // sapling is planted.
            Assert.Equal("Лесник: саженец сажается только при корчевании (K — режим топора)", World.LastMessage);

            AxeModes(true, false);
            tree = Spawn("Beech1", 1.5f, 4f).transform.position;
            World.Player.transform.position = tree - new Vector3(1.5f, 0f, 0f);
            World.Press(KeyCode.Mouse0);
            Assert.Null(World.Near<Plant>(tree, 0.1f));
            // 110 frames at 0.02 s is 2.2 s of game time. The sapling appears only after that
            // delay, and it uses one of the three seeds.
            Host.Frames(110);
            Assert.NotNull(World.Near<Plant>(tree, 0.1f));
            Assert.Equal(2, World.Player.GetInventory().CountItems("$item_beech_seeds"));
            Assert.Equal("Лесник: посажен Beech sapling (−1 Beech seeds)", World.LastMessage);

            tree = Spawn("Beech1", 1.5f, 8f).transform.position;
            // A woodwall lifted 8 m above the tree spot counts as a roof, so no sapling is planted
            // there.
            Spawn("woodwall", 1.5f, 8f).transform.position += Vector3.up * 8f;
            World.Player.transform.position = tree - new Vector3(1.5f, 0f, 0f);
            World.Press(KeyCode.Mouse0);
            Host.Frames(110);
            Assert.Equal("Лесник: саженец не посажен — над местом крыша", World.LastMessage);
        }
    }
}
