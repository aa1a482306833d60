/*
 * Swaps the pickaxe's ground-hit terrain operation for a wider one and lights a specific pickaxe
 * while it is held in the right hand. Apply takes the pickaxe's own dig operation as a template
 * once, then clones it for the configured radius. Each clone is cached by a name derived from that
 * radius and is written into the ObjectDB terrain-op list and hash table again whenever Jotunn
 * reports items registered. Current exposes the chosen clone. The Harmony postfix attaches a point
 * light under the right-hand item instance.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace LansaZo
{
    // Операции «широкой копки» — клоны операции копки кирки с радиусом из конфига, кэш по имени.
    // Клоны живут на неактивном холдере, переживающем смену сцены, и регистрируются в ObjectDB.

    internal static class PickaxeDig
    {
        /// <summary>
        /// Inactive parent that lives across scene loads; clones under it stay inactive in the
        /// hierarchy, so they exist only as templates.
        /// </summary>
        private static GameObject? _holder;
        private static GameObject? _base;
        /// <summary>
        /// Cache of clones keyed by the name built from the radius, so the same radius reuses one
        /// clone.
        /// </summary>
        private static readonly Dictionary<string, TerrainOp> ByName = new();
        private static bool _hooked;
        private static bool _failLogged;
        /// <summary>
        /// Clone chosen by the last Apply; null when the mode is off or no template was found.
        /// </summary>
        private static TerrainOp? _current;

        internal static GameObject? Current() => _current == null ? null : _current.gameObject;

        /// <summary>
        /// Clears the current choice first, so every early return leaves no wide-dig operation
        /// selected.
        /// </summary>
        internal static void Apply(ItemDrop? pickaxe)
        {
            _current = null;
            if (pickaxe == null || ToolConfig.WideDigRadius.Value <= 0f)
            {
                return;
            }

            // Основа — операция, которую кирка спавнит при ударе по земле.
            if (_base == null)
            {
                // The template is taken from the first pickaxe passed in and kept for all later
                // calls.
                GameObject? spawn = pickaxe.m_itemData.m_shared.m_spawnOnHitTerrain;
                if (spawn == null || spawn.GetComponent<TerrainOp>() == null)
                {
                    // Logs the missing template only once, although every later call fails the
                    // same way.
                    if (!_failLogged)
                    {
                        _failLogged = true;
                        Plugin.Log.LogError("LansaZo: у кирки нет операции копки с TerrainOp в корне — «широкая копка» недоступна.");
                    }
                    return;
                }
                _base = spawn;
                _holder = new GameObject("LansaZoPickaxeDig");
                _holder.SetActive(false);
                Object.DontDestroyOnLoad(_holder); // клоны кэшируются по имени — удаление холдера их убило бы
            }

            string name = Core.PickaxeTerrain.DigName(ToolConfig.WideDigRadius.Value);
            if (!ByName.TryGetValue(name, out TerrainOp op))
            {
                // Reads the radius back out of the generated name; that parsed value, not the
                // config value, sizes the clone.
                Core.PickaxeTerrain.TryParseDig(name, out float radius);
                // Instantiated under the holder with worldPositionStays false, so the clone starts
                // inactive and stays in the holder's local space.
                GameObject clone = Object.Instantiate(_base, _holder!.transform, false);
                clone.name = name;
                op = clone.GetComponent<TerrainOp>();
                TerrainOp.Settings s = op.m_settings;
                s.m_raise = true;
                s.m_raiseRadius = radius;
                // Paint radius is derived from the raise radius, so both change together.
                s.m_paintRadius = Core.PickaxeTerrain.PaintRadius(radius);
                ByName[name] = op;
                Plugin.Log.LogInfo($"LansaZo: «широкая копка» — операция {name} (основа {_base.name}).");
            }
            _current = op;

            // Регистрация в m_terrainOps и m_terrainOpsByHash; повторяется после каждой
            // регистрации предметов Jotunn, в том числе в главном меню.
            if (!_hooked)
            {
                _hooked = true;
                // Both events are subscribed once, and each later registration pass re-adds every
                // cached clone.
                ItemManager.OnItemsRegistered += RegisterInObjectDB;
                ItemManager.OnItemsRegisteredFejd += RegisterInObjectDB;
            }
            // Also registers at once, because the ObjectDB may already exist when the radius
            // changes.
            RegisterInObjectDB();
        }

        /// <summary>
        /// Safe to repeat: the Contains check keeps the list free of duplicates, and the hash entry
        /// is simply overwritten.
        /// </summary>
        private static void RegisterInObjectDB()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null)
            {
                return;
            }
            foreach (KeyValuePair<string, TerrainOp> pair in ByName)
            {
                if (!db.m_terrainOps.Contains(pair.Value))
                {
                    db.m_terrainOps.Add(pair.Value);
                }
                // Keyed by the stable hash of the clone's name, which equals the cache key.
                db.m_terrainOpsByHash[StringExtensionMethods.GetStableHashCode(pair.Key)] = pair.Value;
            }
        }
    }

    [HarmonyPatch(typeof(VisEquipment), "SetRightHandEquipped")]
    internal static class PickaxeLightPatch
    {
        /// <summary>
        /// Reads the private right-hand instance field that the game fills when it equips the item.
        /// </summary>
        private static readonly AccessTools.FieldRef<VisEquipment, GameObject> RightRef =
            AccessTools.FieldRefAccess<VisEquipment, GameObject>("m_rightItemInstance");
        private static readonly int PickaxeHash = StringExtensionMethods.GetStableHashCode("ElralixPickaxe");

        private const string LightName = "ElralixPickaxeLight";

        /// <summary>
        /// Runs only when the original reported a change, the equipped hash matches the one
        /// pickaxe, and the light and plugin settings are on.
        /// </summary>
        private static void Postfix(VisEquipment __instance, int hash, bool __result)
        {
            if (!__result || hash != PickaxeHash || Application.isBatchMode || ToolConfig.Light == null || !ToolConfig.Light.Value || !ToolConfig.Enabled.Value)
            {
                return;
            }

            GameObject item = RightRef(__instance);
            // The name check stops a second light being added to an instance that already has one.
            if (item == null || item.transform.Find(LightName) != null)
            {
                return;
            }

            GameObject obj = new GameObject(LightName);
            obj.transform.SetParent(item.transform, false);
            obj.transform.localPosition = new Vector3(0f, 0.3f, 0f);
            Light light = obj.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.78f, 0.52f);
            light.range = 5f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;
        }
    }
}
