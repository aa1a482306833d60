/*
 * Drives the hoe through the World helper the way a player would: it equips the tool, picks pieces
 * from its table, presses keys and scrolls. Each test then asserts on the selected piece's name,
 * the last HUD message, the ground height, stamina or stones. Each test starts with World.At,
 * which resets settings and tool state and moves the player to a spot of its own. Piece names such
 * as ElralixHoe_Raise_100_25 are what the selection code produces, so comparing them checks which
 * size combination was chosen.
 */
using System.Linq;
using LansaZo.Core;
using UnityEngine;
using Xunit;

namespace LansaZo.Tests
{
    public class HoeTests
    {
        [Fact]
        public void EquippedHoeOffersItsOwnOperationMenu()
        {
            Player player = World.At(-60f, -60f);
            World.Equip("ElralixHoe");
            // With the hoe equipped the build tool becomes the hoe's own table; with the master
            // switch off it is "_HoePieceTable" instead.
            Assert.Equal("_ElralixHoePieceTable", player.GetBuildTool().name);
            // Menu order matters: slot 0 is levelling, 1 raising, 2 path, 3 paving, 4 paving
            // without levelling, and later tests select by these indices.
            Assert.Equal(new[] { "Выровнять", "Поднять", "Тропинка", "Мощение", "Мощение без выравнивания" },
                player.GetBuildTool().m_pieces.Select(p => p.GetComponent<Piece>().m_name));
            Assert.Equal("ElralixHoe_Raise_100_25", World.Selected(1).name);
            // Every generated combination must be registered in ObjectDB under the stable hash of
            // its name, and the registered object must carry that same name.
            foreach (HoeOpSpec spec in HoeOps.Combinations(HoePieces.Lists))
            {
                Assert.Equal(ObjectDB.instance.m_terrainOpsByHash[spec.Name.GetStableHashCode()].gameObject.name, spec.Name);
            }
        }

        [Fact]
        public void WheelWithModifierStepsSizeAndIsSwallowed()
        {
            World.At(-60f, -40f);
            World.Equip("ElralixHoe");
            // The paving piece starts with a projector radius of 1.
            Assert.Equal(1f, World.Selected(3).GetComponentsInChildren<CircleProjector>(true).Single().m_radius);
            ZInput.Press(KeyCode.LeftAlt);
            ZInput.Scroll(1f);
            // While Alt is held the scroll is consumed, so the game reads a wheel value of 0 for
            // the same frame.
            Assert.Equal(0f, ZInput.GetMouseScrollWheel());
            Host.Frames(1);
            // The step shows up after one frame: paving width moves to 4 m, the second of three
            // sizes.
            Assert.Equal("Мотыга: ширина мощения 4 м (2/3), камней: 3 + насыпь по объёму", World.LastMessage);
            Assert.Equal("ElralixHoe_Pave_400_soft", World.Player.GetSelectedPiece().name);
            // The projector radius follows the width: 4 m gives a radius of 2, up from 1.
            Assert.Equal(2f, World.Player.GetSelectedPiece().GetComponentsInChildren<CircleProjector>(true).Single().m_radius);

            // Открытая панель игры: колесо её.
            InventoryGui.Shown = true;
            ZInput.Scroll(1f);
            // With the inventory panel open the wheel passes through unchanged and no size step
            // happens.
            Assert.Equal(1f, ZInput.GetMouseScrollWheel());
            Host.Frames(1);
            InventoryGui.Shown = false;
            ZInput.Release(KeyCode.LeftAlt);
            // The open panel blocked the second scroll, so the piece is still the 4 m one.
            Assert.Equal("ElralixHoe_Pave_400_soft", World.Player.GetSelectedPiece().name);
        }

        [Fact]
        public void ModeKeyTogglesEdgeOrRaiseSlot()
        {
            World.At(-60f, -20f);
            World.Equip("ElralixHoe");
            World.Selected(0);
            World.Press(KeyCode.K);
            Assert.Equal("Мотыга: чёткий край вкл", World.LastMessage);
            // K on the levelling slot toggles the edge, and the piece name switches from the soft
            // to the sharp variant.
            Assert.Equal("ElralixHoe_Level_200_sharp", World.Player.GetSelectedPiece().name);
            World.Selected(1);
            World.Press(KeyCode.K);
            // On the raise slot K instead makes the wheel step the raise amount.
            Assert.Equal("Мотыга: колесо листает шаг поднятия", World.LastMessage);
            ZInput.Press(KeyCode.LeftAlt);
            ZInput.Scroll(1f);
            Host.Frames(1);
            ZInput.Release(KeyCode.LeftAlt);
            // One Alt+scroll now changes the second number of the name (25 to 50), not the first.
            Assert.Equal("ElralixHoe_Raise_100_50", World.Player.GetSelectedPiece().name);
            World.Selected(2);
            World.Press(KeyCode.K);
            // The path operation reports that it has no modes, so K changes nothing there.
            Assert.Equal("Мотыга: у операции «Тропинка» нет режимов", World.LastMessage);
        }

        [Fact]
        public void FirstLevelPlacementLocksHeightUntilResetOrPutAway()
        {
            World.At(44f, 4f, Host.PlateauHeight);
            World.Equip("ElralixHoe");
            World.Selected(0);
            World.Press(KeyCode.Mouse0);
            // The first levelling placement locks the target height and announces it, with L as
            // the reset key.
            Assert.Equal("Мотыга: высота зафиксирована (2 м), L — сброс", World.LastMessage);
            World.Player.transform.position = new Vector3(30f, 0f, 4f);
            World.Give("Stone", 50);
            Host.Frames(1);
            // After moving to lower ground the ghost still sits at the locked plateau height.
            Assert.Equal(Host.PlateauHeight, World.Ghost.transform.position.y);
            World.Press(KeyCode.L);
            Host.Frames(1);
            // After L the lock is gone and the ghost follows the ground at 0.
            Assert.Equal(0f, World.Ghost.transform.position.y);

            World.Press(KeyCode.Mouse0);
            Assert.True(ToolState.Hoe.HeightLocked);
            World.Player.UnequipItem(World.Player.RightItem);
            Host.Frames(1);
            // Unequipping the hoe clears the lock as well.
            Assert.False(ToolState.Hoe.HeightLocked);
        }

        [Fact]
        public void SoftEdgeBlendsToUntouchedGroundAndSharpLevelsToTheEdge()
        {
            World.At(30f, -6f);
            World.Equip("ElralixHoe");
            World.Selected(0);
            // The first press locks the height at ground level 0; the second press, on the
            // plateau, levels it down to that height.
            World.Press(KeyCode.Mouse0);
            World.Player.transform.position = new Vector3(45f, Host.PlateauHeight, -6f);
            Host.Frames(1);
            World.Press(KeyCode.Mouse0);
            Assert.Equal(0f, World.Ground(48f, -6f));
            Assert.Equal(0f, World.Ground(49f, -6f));
            float blend = World.Ground(49f, -5f);
            // With a soft edge, ground just off the levelled strip lies between flat and plateau.
            Assert.InRange(blend, 0.5f, 1f);
            Assert.Equal(Host.PlateauHeight, World.Ground(50f, -6f));

            // K switches to a sharp edge before the next placement.
            World.Press(KeyCode.K);
            World.Player.transform.position = new Vector3(45f, Host.PlateauHeight, 6f);
            Host.Frames(1);
            World.Press(KeyCode.Mouse0);
            Assert.Equal(0f, World.Ground(49f, 7f));
            Assert.Equal(0f, World.Ground(50f, 6f));
            // The sharp edge levels right up to x = 50 and leaves the plateau untouched from x =
            // 51.
            Assert.Equal(Host.PlateauHeight, World.Ground(51f, 6f));
        }

        [Fact]
        public void FillUnderTheGhostCostsStone()
        {
            World.At(44f, -2f, Host.PlateauHeight);
            World.Equip("ElralixHoe");
            Piece level = World.Selected(0);
            World.Press(KeyCode.Mouse0);
            // On the plateau nothing needs filling, so the levelling piece has no resource cost.
            Assert.Empty(level.m_resources);

            World.Player.transform.position = new Vector3(20f, 0f, -30f);
            // Enough frames pass for at least one HoeFillCost.Interval, after which the fill cost
            // under the ghost is recomputed.
            Host.Frames((int)(HoeFillCost.Interval / Time.deltaTime) + 1);
            Assert.Equal(5, level.m_resources.Single().m_amount);
            World.Press(KeyCode.Mouse0);
            // The fill now needs 5 stones and the player has none, so placement fails and the
            // ground stays at 0.
            Assert.Equal("$msg_missingrequirement", World.LastMessage);
            Assert.Equal(0f, World.Ground(23f, -30f));

            World.Give("Stone", 6);
            World.Press(KeyCode.Mouse0);
            Assert.Equal(Host.PlateauHeight, World.Ground(23f, -30f));
            // With 6 stones the fill goes through and 6 − 5 = 1 stone is left.
            Assert.Equal(1, World.Player.GetInventory().CountItems("$item_stone"));
        }

        [Fact]
        public void BuildStaminaFollowsTheSizeFactor()
        {
            World.At(-60f, 20f);
            World.Equip("ElralixHoe");
            World.Selected(0);
            World.Press(KeyCode.Mouse0);
            // The first levelling costs 5 stamina (100 to 95).
            Assert.Equal(95f, World.Player.m_stamina);
            ZInput.Press(KeyCode.LeftAlt);
            ZInput.Scroll(1f);
            Host.Frames(1);
            ZInput.Scroll(1f);
            Host.Frames(1);
            ZInput.Release(KeyCode.LeftAlt);
            World.Press(KeyCode.Mouse0);
            // After two Alt+scroll size steps the same action costs 10 (95 to 85).
            Assert.Equal(85f, World.Player.m_stamina);
        }

        [Fact]
        public void MasterSwitchOffSilencesKeysAndGivesVanillaTable()
        {
            World.At(-60f, 40f);
            World.Equip("ElralixHoe");
            ToolConfig.Enabled.Value = false;
            Host.Frames(1);
            // Turning Enabled off takes effect after one frame and restores the vanilla hoe table.
            Assert.Equal("_HoePieceTable", World.Player.GetBuildTool().name);
            World.Press(KeyCode.K);
            Assert.Null(World.LastMessage);

            World.Player.UnequipItem(World.Player.RightItem);
            World.Equip("ElralixPickaxe");
            World.Press(KeyCode.K);
            Assert.Null(World.LastMessage);
            // With the switch off, holding the pickaxe leaves pickup range at its base 2 rather
            // than 6.
            Assert.Equal(2f, World.Player.m_autoPickupRange);
        }
    }
}
