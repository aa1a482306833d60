/*
 * Checks the pickaxe's area hits on multi-part rocks and on destructibles, the heavy strike on the
 * right button, dig-mode cycling with K, the light in hand and the pickup range. World.At turns
 * the player to face +x, so rocks spawned 1.5 m along +x are in front of the swing.
 */
using System.Linq;
using HarmonyLib;
using LansaZo.Core;
using UnityEngine;
using Xunit;

namespace LansaZo.Tests
{
    public class PickaxeTests
    {
        /// <summary>
        /// Reads per-part health from a MineRock5 and falls back to a MineRock when there is none.
        /// </summary>
        private static float[] Health(GameObject rock) =>
            (rock.GetComponent<MineRock5>()?.m_parts ?? rock.GetComponent<MineRock>().m_parts).m_health;

        // Скала из трёх кусков вдоль +x: ближний в 1 м от точки удара, средний в 1 м за ним, дальний в 2 м.
        private static GameObject RockAhead(string prefab) =>
            Host.Spawn(prefab, World.Player.transform.position + new Vector3(1.5f, 0f, 0f));

        [Fact]
        public void SwingHitsEveryPartWithinAreaRadiusOncePerRock()
        {
            World.At(60f, 60f);
            World.Equip("ElralixPickaxe");
            GameObject rock5 = RockAhead("rock4_copper");
            World.Press(KeyCode.Mouse0);
            // The near and middle parts take 65 pickaxe damage each (100 to 35); the far part, 2 m
            // out, is beyond the area radius and stays at 100.
            Assert.Equal(new[] { 35f, 35f, 100f }, Health(rock5));
            ZNetScene.instance.Destroy(rock5);

            World.Player.transform.position = new Vector3(60f, 0f, 70f);
            GameObject rock = RockAhead("MineRock_Tin");
            World.Press(KeyCode.Mouse0);
            // A MineRock gives the same split as a MineRock5.
            Assert.Equal(new[] { 35f, 35f, 100f }, Health(rock));

            GameObject boulder = Host.Spawn("Rock_destructible", new Vector3(61.5f, 0f, 80f));
            World.Player.transform.position = new Vector3(60f, 0f, 80f);
            World.Press(KeyCode.Mouse0);
            // A single destructible is hit once, ending at 135.
            Assert.Equal(135f, boulder.GetComponent<Destructible>().m_health);
        }

        [Fact]
        public void HeavyStrikeWidensScalesDamageAndCosts()
        {
            World.At(60f, 90f);
            ItemDrop.ItemData pickaxe = World.Equip("ElralixPickaxe");
            GameObject rock5 = RockAhead("rock4_copper");
            World.Press(KeyCode.Mouse1);
            // The heavy strike reaches all three parts, including the far one, and leaves each at
            // 2.5.
            Assert.Equal(new[] { 2.5f, 2.5f, 2.5f }, Health(rock5));
            Assert.Equal(70f, World.Player.m_stamina);
            // It costs 30 stamina (100 to 70) and 3 durability (800 to 797).
            Assert.Equal(797f, pickaxe.m_durability);

            // With the heavy animation setting empty, a second right click spends no more stamina.
            ToolConfig.HeavyAnimation.Value = "";
            Host.Frames(1);
            World.Press(KeyCode.Mouse1);
            Assert.Equal(70f, World.Player.m_stamina);
        }

        [Fact]
        public void ModeKeyCyclesDigModes()
        {
            World.At(80f, -60f);
            World.Equip("ElralixPickaxe");
            World.Press(KeyCode.Mouse0);
            // Normal digging lowers the ground 0.5 at the point 1.5 m ahead but not 2 m past it.
            Assert.Equal(-0.5f, World.Ground(81.5f, -60f), 3);
            Assert.Equal(0f, World.Ground(83.5f, -60f));

            World.Press(KeyCode.K);
            Assert.Equal("Кирка: режим — широкая копка", World.LastMessage);
            World.Player.transform.position = new Vector3(80f, 0f, -40f);
            World.Press(KeyCode.Mouse0);
            // In wide mode the dig also reaches 3.5 m ahead.
            Assert.True(World.Ground(83.5f, -40f) < -0.3f);
            // The wide dig is a terrain op registered under a name built from its radius.
            Assert.Contains(ObjectDB.instance.m_terrainOps, op => op.name == PickaxeTerrain.DigName(3f));
            ToolConfig.WideDigRadius.Value = 0.4f;
            Host.Frames(1);
            // A new radius registers a matching op after one frame; the radius is set back to 3
            // afterwards.
            Assert.Contains(ObjectDB.instance.m_terrainOps, op => op.name == PickaxeTerrain.DigName(0.4f));
            ToolConfig.WideDigRadius.Value = 3f;

            World.Press(KeyCode.K);
            Assert.Equal("Кирка: режим — без копки", World.LastMessage);
            World.Player.transform.position = new Vector3(80f, 0f, -20f);
            World.Press(KeyCode.Mouse0);
            // In no-dig mode the swing leaves the ground at 0.
            Assert.Equal(0f, World.Ground(81.5f, -20f));
            World.Press(KeyCode.K);
            // One more K completes the cycle normal → wide → none → normal.
            Assert.Equal("Кирка: режим — обычная копка", World.LastMessage);
        }

        [Fact]
        public void PickaxeInHandCarriesALight()
        {
            World.At(80f, 0f);
            World.Equip("ElralixPickaxe");
            // Reads the private right-hand instance on VisEquipment to inspect what is drawn in
            // the hand.
            GameObject inHand = AccessTools.FieldRefAccess<VisEquipment, GameObject>(World.Player.GetComponent<VisEquipment>(), "m_rightItemInstance");
            Assert.Equal(LightType.Point, inHand.transform.Find("ElralixPickaxeLight").GetComponent<Light>().type);

            // World.At unequips, so the next Equip builds a fresh in-hand instance under the new
            // setting.
            World.At(80f, 0f);
            ToolConfig.Light.Value = false;
            World.Equip("ElralixPickaxe");
            inHand = AccessTools.FieldRefAccess<VisEquipment, GameObject>(World.Player.GetComponent<VisEquipment>(), "m_rightItemInstance");
            // With Light off the fresh instance has no light child.
            Assert.Null(inHand.transform.Find("ElralixPickaxeLight"));
        }

        [Fact]
        public void PickupRangeWhileToolIsHeld()
        {
            Player player = World.At(80f, 20f);
            World.Equip("ElralixPickaxe");
            Assert.Equal(6f, player.m_autoPickupRange);
            World.At(80f, 20f);
            // Once the tool is put away, the range drops back to 2.
            Assert.Equal(2f, player.m_autoPickupRange);
            ToolConfig.AxePickupRange.Value = 1f;
            World.Equip("ElralixAxe");
            // An axe range set to 1 still leaves the pickup range at 2.
            Assert.Equal(2f, player.m_autoPickupRange);
        }
    }
}
