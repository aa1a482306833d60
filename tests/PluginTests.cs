/*
 * Checks plugin startup and tool registration: the load log line, that the plugin applies patches
 * from its HarmonyPatch classes, admin-only config tags, the three tools cloned from base items
 * with their own shared data, and config changes reaching item data on the next frame, whether set
 * locally, synced from the server or given as a bad list.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;
using Xunit;

namespace LansaZo.Tests
{
    public class PluginTests
    {
        [Fact]
        public void StartBindsSettingsAndAppliesEveryPatchClass()
        {
            World.At(0f, 0f);
            // Counts only types that carry HarmonyPatch directly, not through inheritance.
            int patchClasses = typeof(Plugin).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
            Assert.Contains($"LansaZo 0.1.0 загружен (клиент, патчей {patchClasses}).", string.Join("\n", ManualLogSource.Written));
            // Gathers every prefix, postfix and finalizer owned by Plugin.Guid and reduces them to
            // their distinct declaring classes.
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(p => p.Prefixes.Concat(p.Postfixes).Concat(p.Finalizers))
                .Where(p => p.owner == Plugin.Guid).Select(p => p.PatchMethod.DeclaringType).Distinct();
            // This count must equal the number of attributed classes counted above.
            Assert.Equal(patchClasses, applied.Count());
            // Durability is tagged admin-only; the mode key is not.
            Assert.Contains(ToolConfig.Durability.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly);
            Assert.DoesNotContain(ToolConfig.ModeKey.Description.Tags, t => t is ConfigurationManagerAttributes a && a.IsAdminOnly);
        }

        [Fact]
        public void ThreeToolsAreRegisteredFromTheirBases()
        {
            World.At(0f, 0f);
            var names = new Dictionary<string, string>
            {
                ["ElralixHoe"] = "Мотыга Ивальди", ["ElralixPickaxe"] = "Кирка Синдри", ["ElralixAxe"] = "Топор Вёлунда"
            };
            foreach (var pair in names)
            {
                ItemDrop drop = ObjectDB.instance.GetItemPrefab(pair.Key).GetComponent<ItemDrop>();
                Assert.Equal(pair.Value, drop.m_itemData.m_shared.m_name);
                Assert.Equal(800f, drop.m_itemData.m_shared.m_maxDurability);
                Recipe recipe = ObjectDB.instance.m_recipes.Single(r => r.m_item == drop);
                Assert.Equal("$piece_blackforge", recipe.m_repairStation.m_name);
                // Each tool is repaired at the black forge, and its recipe is disabled.
                Assert.False(recipe.m_enabled);
            }
            ItemDrop.ItemData.SharedData pickaxe = ObjectDB.instance.GetItemPrefab("ElralixPickaxe").GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal(65f, pickaxe.m_damages.m_pickaxe);
            Assert.Equal("digg_v3", pickaxe.m_spawnOnHitTerrain.name);
            ItemDrop axe = ObjectDB.instance.GetItemPrefab("ElralixAxe").GetComponent<ItemDrop>();
            Assert.Equal(95f, axe.m_itemData.m_shared.m_damages.m_chop);
            // The axe has its own SharedData instance, not the one cached for the base axe.
            Assert.NotSame(axe.m_itemData.m_shared, PrefabManager.Cache.GetPrefab<ItemDrop>("AxeBlackMetal").m_itemData.m_shared);

            // Предмет, появившийся в мире позже, делит данные инструмента.
            GameObject spawned = Object.Instantiate(axe.gameObject, new Vector3(5f, 0f, 5f), Quaternion.identity);
            // A copy instantiated later shares the tool's SharedData, so later setting changes
            // reach items already in the world.
            Assert.Same(axe.m_itemData.m_shared, spawned.GetComponent<ItemDrop>().m_itemData.m_shared);
            ZNetScene.instance.Destroy(spawned);
        }

        [Fact]
        public void ChangedAndSyncedSettingsReachToolsOnNextUpdate()
        {
            World.At(0f, 0f);
            ItemDrop.ItemData.SharedData hoe = ObjectDB.instance.GetItemPrefab("ElralixHoe").GetComponent<ItemDrop>().m_itemData.m_shared;
            ToolConfig.Durability.Value = 1234;
            // A changed setting does not touch item data at once; it is applied on the next frame.
            Assert.Equal(800f, hoe.m_maxDurability);
            Host.Frames(1);
            Assert.Equal(1234f, hoe.m_maxDurability);

            // Server-synced values come in by config key and reach the item the same way.
            SynchronizationManager.ReceiveFromServer(Plugin.Instance.Config, new Dictionary<string, string> { ["Axe.ChopDamage"] = "150" });
            Host.Frames(1);
            Assert.Equal(150f, ObjectDB.instance.GetItemPrefab("ElralixAxe").GetComponent<ItemDrop>().m_itemData.m_shared.m_damages.m_chop);

            // Неверный список: одно предупреждение, размеры по умолчанию.
            int before = ManualLogSource.Written.Count;
            ToolConfig.LevelRadii.Value = "abc, 99";
            Host.Frames(3);
            // Over three frames the bad list logs exactly one warning, not one per frame.
            Assert.Single(ManualLogSource.Written.Skip(before), l => l.Contains("Hoe.LevelRadii = «abc, 99»"));
            // Default sizes are used instead, so the first hoe piece is the 200 soft level.
            Assert.Equal("ElralixHoe_Level_200_soft", HoePieces.Table.m_pieces[0].name);
        }
    }
}
