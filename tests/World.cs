/*
 * Test harness shared by every test class: its static constructor boots the host once per process,
 * loads the plugin, starts the game and spawns a single player. At resets settings, hands,
 * inventory and tool state, and the other helpers equip items, press keys and read back messages,
 * ground height and the ghost. Parallel runs are disabled because all tests drive this one static
 * player and the shared tool state.
 */
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using LansaZo;
using LansaZo.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LansaZo.Tests
{
    // One boot per process: the stand-in game with the plug-in loaded, the local player, and what a player does.
    internal static class World
    {
        /// <summary>
        /// The one player every test uses; At returns this same instance.
        /// </summary>
        internal static readonly Player Player;

        static World()
        {
            Host.Boot();
            Host.LoadPlugin<Plugin>();
            Host.StartGame();
            // A yaw of 90° faces the player along +x, the same direction At restores.
            Player = Host.SpawnPlayer(Vector3.zero, 90f);
            Host.Frames(2);
        }

        // Settings back to their defaults, hands empty, full stamina and health, the player at a spot facing +x.
        internal static Player At(float x, float z, float y = 0f)
        {
            // Every static ConfigEntryBase field on ToolConfig is set back to its default through
            // BoxedValue.
            foreach (ConfigEntryBase entry in typeof(ToolConfig).GetFields(AccessTools.all)
                .Select(f => f.GetValue(null)).OfType<ConfigEntryBase>())
            {
                entry.BoxedValue = entry.DefaultValue;
            }
            if (Player.RightItem != null)
            {
                Player.UnequipItem(Player.RightItem);
            }
            // Removes up to 1000 stones and seeds so cost checks start from an empty inventory.
            Player.GetInventory().RemoveItem("$item_stone", 1000);
            Player.GetInventory().RemoveItem("$item_beech_seeds", 1000);
            foreach (SizeSlot slot in System.Enum.GetValues(typeof(SizeSlot)))
            {
                // Stepping by −10 with a count of 10 clamps every slot to index 0.
                ToolState.Hoe.Sizes.Step(slot, -10, 10);
            }
            if (ToolState.Hoe.SharpEdge)
            {
                // CycleMode toggles, so it is called only when the sharp edge is on.
                ToolState.Hoe.CycleMode(true);
            }
            while (ToolState.Pickaxe.Mode != PickaxeMode.Normal)
            {
                // Cycling with wide digging allowed always comes back round to Normal.
                ToolState.Pickaxe.CycleMode(true);
            }
            while (ToolState.Axe.Uproot || ToolState.Axe.Careful)
            {
                ToolState.Axe.CycleMode(true, true);
            }
            // The piece table is refreshed so its selection matches the reset sizes.
            HoePieces.OnSelectionChanged();
            Player.m_stamina = 100f;
            Player.m_health = 100f;
            Player.transform.position = new Vector3(x, y, z);
            Player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            // After clearing, LastMessage is null until this test shows a message.
            MessageHud.Shown.Clear();
            // Two frames let the reset settings and the new position take effect before the test
            // acts.
            Host.Frames(2);
            return Player;
        }

        internal static ItemDrop.ItemData Equip(string prefab)
        {
            ItemDrop.ItemData item = Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), 1);
            // One frame passes after equipping so the tool's hooks have run before the test
            // continues.
            Player.EquipItem(item);
            Host.Frames(1);
            return item;
        }

        internal static void Give(string prefab, int amount) =>
            Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount);

        // A key pressed for one frame and let go.
        internal static void Press(KeyCode key)
        {
            ZInput.Press(key);
            Host.Frames(1);
            ZInput.Release(key);
        }

        /// <summary>
        /// The most recent HUD message, or null when none has been shown since At.
        /// </summary>
        internal static string LastMessage => MessageHud.Shown.LastOrDefault();

        /// <summary>
        /// Ground height at a point; the y of the query is ignored, so 0 is passed.
        /// </summary>
        internal static float Ground(float x, float z) => ZoneSystem.instance.GetGroundHeight(new Vector3(x, 0f, z));

        /// <summary>
        /// The private placement ghost, read through AccessTools.
        /// </summary>
        internal static GameObject Ghost => AccessTools.FieldRefAccess<Player, GameObject>(Player, "m_placementGhost");

        internal static Piece Selected(int index)
        {
            Player.SetSelectedPiece(index);
            // One frame passes so the selection has taken effect before it is read back.
            Host.Frames(1);
            return Player.GetSelectedPiece();
        }

        internal static T Near<T>(Vector3 at, float radius) where T : Component =>
            Object.FindObjectsOfType<T>().FirstOrDefault(c => Vector3.Distance(c.transform.position, at) <= radius);
    }
}
