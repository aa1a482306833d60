/*
 * Creates three custom tools from vanilla prefabs once those prefabs are available, recognises
 * their instances at run time, and hooks melee attacks and auto-pickup while a tool is held. On
 * ItemDrop.Awake an instance's shared data is replaced with the registered prefab's own object.
 * KindOf then classifies an item by that shared object, by drop prefab, by prefab name or by
 * display name, and caches the last answer. The melee patch fills the static ToolSwing state at
 * the start of each local pickaxe or axe swing and clears it when the attack ends. ToolPickup
 * widens the pickup range while a tool is held and restores it afterwards.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    internal static class ToolItems
    {
        /// <summary>
        /// Registered ItemDrops of the custom items; a field stays null when creating or
        /// registering that item failed.
        /// </summary>
        private static ItemDrop _hoe;
        private static ItemDrop _pickaxe;
        private static ItemDrop _axe;

        private static GameObject _hoeGo;
        private static GameObject _pickaxeGo;
        private static GameObject _axeGo;

        // ApplyConfig откладывается до ApplyIfDirty.
        private static bool _dirty;

        // Последний предмет, по которому решали вид.
        private static ItemDrop.ItemData _lastItem;
        private static ItemDrop.ItemData.SharedData _lastShared;
        private static GameObject _lastDrop;
        private static ToolKind _lastKind;

        internal const string RepairStation = "blackforge";

        internal static void Register()
        {
            PrefabManager.OnVanillaPrefabsAvailable += OnVanillaPrefabs;
        }

        private static void OnVanillaPrefabs()
        {
            // Unsubscribes first, so the items are created only once even if the event fires
            // again.
            PrefabManager.OnVanillaPrefabsAvailable -= OnVanillaPrefabs;
            _hoe = Make("ElralixHoe", "Hoe", HoeItem.DisplayName, HoeItem.Description);
            _pickaxe = Make("ElralixPickaxe", "PickaxeBlackMetal", PickaxeItem.DisplayName, PickaxeItem.Description);
            _axe = Make("ElralixAxe", "AxeBlackMetal", AxeItem.DisplayName, AxeItem.Description);
            _hoeGo = _hoe != null ? _hoe.gameObject : null;
            _pickaxeGo = _pickaxe != null ? _pickaxe.gameObject : null;
            _axeGo = _axe != null ? _axe.gameObject : null;
            // Clears the KindOf cache, which may hold an answer computed before the custom prefabs
            // existed.
            _lastItem = null;
            ApplyConfig();
        }

        private static ItemDrop Make(string prefab, string basePrefab, string displayName, string description)
        {
            CustomItem item = new CustomItem(prefab, basePrefab);
            // Without an ItemDrop there is nothing to configure, so the tool is skipped and its
            // fields stay null.
            if (item.ItemDrop == null)
            {
                Plugin.Log.LogError("LansaZo: не удалось создать " + prefab + " из " + basePrefab + ".");
                return null;
            }
            ItemDrop.ItemData.SharedData shared = item.ItemDrop.m_itemData.m_shared;
            shared.m_name = displayName;
            shared.m_description = description;
            if (ItemManager.Instance.AddItem(item))
            {
                AddRepairRecipe(prefab);
                Plugin.Log.LogInfo("LansaZo: предмет " + prefab + " (основа " + basePrefab +
                    ") зарегистрирован, ремонт — " + RepairStation + ".");
                return item.ItemDrop;
            }
            Plugin.Log.LogError("LansaZo: Jotunn не принял предмет " + prefab + ".");
            return null;
        }

        private static void AddRepairRecipe(string prefab)
        {
            // The recipe is disabled and has no requirements. It carries the crafting and repair
            // station for the item rather than a real crafting cost.
            CustomRecipe recipe = new CustomRecipe(new RecipeConfig
            {
                Name = "Recipe_" + prefab,
                Item = prefab,
                Amount = 1,
                Enabled = false,
                CraftingStation = RepairStation,
                RepairStation = RepairStation,
                MinStationLevel = 1,
                Requirements = new RequirementConfig[0]
            });
            if (!ItemManager.Instance.AddRecipe(recipe))
            {
                Plugin.Log.LogWarning("LansaZo: Jotunn не принял рецепт ремонта " + prefab + " — ремонт этого предмета недоступен.");
            }
        }

        // Предмет с нашим префабом дропа получает shared-данные нашего ItemDrop.
        internal static void ShareWithPrefab(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return;
            }
            GameObject drop = item.m_dropPrefab;
            if (ReferenceEquals(drop, null)) return;
            ItemDrop source =
                ReferenceEquals(drop, _hoeGo) ? _hoe :
                ReferenceEquals(drop, _pickaxeGo) ? _pickaxe :
                ReferenceEquals(drop, _axeGo) ? _axe : null;
            // Replacing m_shared makes this item use the registered prefab's shared object, so
            // later edits to that object reach this item too. The identity check avoids
            // reassigning when the item already uses it.
            if (source != null && !ReferenceEquals(item.m_shared, source.m_itemData.m_shared))
            {
                item.m_shared = source.m_itemData.m_shared;
            }
        }

        internal static void MarkDirty() { _dirty = true; }

        internal static void ApplyIfDirty()
        {
            if (!_dirty) return;
            _dirty = false;
            ApplyConfig();
        }

        internal static void ApplyConfig()
        {
            HoeItem.Apply(_hoe);
            PickaxeItem.Apply(_pickaxe);
            AxeItem.Apply(_axe);
            ToolConfig.WarnBadLists();
        }

        // Ключ кэша — ссылки на предмет, shared и префаб дропа.
        internal static ToolKind KindOf(ItemDrop.ItemData item)
        {
            if (item == null)
            {
                return ToolKind.None;
            }
            // Single-entry cache: the same item with the same shared data and drop prefab returns
            // the stored kind. A change to either field, such as the one made by ShareWithPrefab,
            // forces reclassification.
            if (ReferenceEquals(item, _lastItem) && ReferenceEquals(item.m_shared, _lastShared) && ReferenceEquals(item.m_dropPrefab, _lastDrop))
            {
                return _lastKind;
            }
            ToolKind kind = Classify(item);
            _lastItem = item;
            _lastShared = item.m_shared;
            _lastDrop = item.m_dropPrefab;
            _lastKind = kind;
            return kind;
        }

        private static ToolKind Classify(ItemDrop.ItemData item)
        {
            if (item.m_shared != null)
            {
                if (_hoe != null && ReferenceEquals(item.m_shared, _hoe.m_itemData.m_shared)) return ToolKind.Hoe;
                if (_pickaxe != null && ReferenceEquals(item.m_shared, _pickaxe.m_itemData.m_shared)) return ToolKind.Pickaxe;
                if (_axe != null && ReferenceEquals(item.m_shared, _axe.m_itemData.m_shared)) return ToolKind.Axe;
            }
            GameObject drop = item.m_dropPrefab;
            if (!ReferenceEquals(drop, null))
            {
                if (ReferenceEquals(drop, _hoeGo)) return ToolKind.Hoe;
                if (ReferenceEquals(drop, _pickaxeGo)) return ToolKind.Pickaxe;
                if (ReferenceEquals(drop, _axeGo)) return ToolKind.Axe;
            }
            // Unity's == treats a destroyed prefab as null, so its name is not read and
            // ToolNames.Kind receives null.
            ToolKind byPrefab = ToolNames.Kind(drop != null ? drop.name : null);
            // A kind found from the prefab name wins. With no shared data there is no display name
            // to try, so the result stands even when it is None.
            if (byPrefab != ToolKind.None || item.m_shared == null)
            {
                return byPrefab;
            }
            // Последняя попытка — по отображаемому имени.
            string n = item.m_shared.m_name;
            if (n == HoeItem.DisplayName) return ToolKind.Hoe;
            if (n == PickaxeItem.DisplayName) return ToolKind.Pickaxe;
            return n == AxeItem.DisplayName ? ToolKind.Axe : ToolKind.None;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "Awake")]
    internal static class ItemDropSharePatch
    {
        /// <summary>
        /// Every newly awakened ItemDrop is checked, so world drops of the custom tools also get
        /// the registered shared data.
        /// </summary>
        private static void Postfix(ItemDrop __instance)
        {
            ToolItems.ShareWithPrefab(__instance.m_itemData);
        }
    }

    internal static class ToolPickup
    {
        private static Player _player;
        private static float _original;
        private static bool _applied;

        internal static void Tick()
        {
            Player player = Player.m_localPlayer;
            // If the local player changed, the saved original belongs to another player, so the
            // state is dropped without restoring it.
            if (_applied && !ReferenceEquals(player, _player))
            {
                _applied = false;
                _player = null;
            }
            if (player == null)
            {
                return;
            }
            // Zero means no override: the tool feature is off, or neither a pickaxe nor an axe is
            // held. A configured range of 0 or less also counts as no override.
            float wanted = 0f;
            if (ToolConfig.Enabled.Value)
            {
                ToolKind kind = ToolInput.HeldKind();
                if (kind == ToolKind.Pickaxe)
                {
                    wanted = ToolConfig.PickaxePickupRange.Value;
                }
                else if (kind == ToolKind.Axe)
                {
                    wanted = ToolConfig.AxePickupRange.Value;
                }
            }
            if (wanted > 0f)
            {
                // The original is captured only on the first tick of an override. Switching
                // between pickaxe and axe therefore keeps the true original, not the widened
                // value.
                if (!_applied)
                {
                    _applied = true;
                    _player = player;
                    _original = player.m_autoPickupRange;
                }
                // The value is recomputed every tick from the saved original, so a config change
                // takes effect while the tool is still held.
                float value = Core.PickupRange.Effective(_original, wanted);
                if (player.m_autoPickupRange != value)
                {
                    player.m_autoPickupRange = value;
                }
            }
            else if (_applied)
            {
                player.m_autoPickupRange = _original;
                _applied = false;
                _player = null;
            }
        }
    }

    internal static class ToolSwing
    {
        /// <summary>
        /// Swing state for the current local tool attack. It is set only between the prefix and the
        /// finalizer of DoMeleeAttack.
        /// </summary>
        internal static bool Active;
        internal static ToolKind Kind;
        internal static bool Heavy;
        internal static Player Player;
        internal static bool InArea;
        internal static Vector3 LastTreeHitPoint;
        internal static void MarkTreeHit(HitData hit) { LastTreeHitTime = Time.time; LastTreeHitPoint = hit.m_point; }

        // У невыпуклого MeshCollider точка берётся по bounds.
        internal static Vector3 ClosestPoint(Collider col, Vector3 p)
        {
            MeshCollider mesh = col as MeshCollider;
            if (mesh != null && !mesh.convex)
            {
                // Collider.ClosestPoint does not support non-convex mesh colliders, so the nearest
                // point on the axis-aligned bounds is used instead. That point can lie outside the
                // mesh itself.
                return col.bounds.ClosestPoint(p);
            }
            return col.ClosestPoint(p);
        }

        internal static void Reset()
        {
            Active = false;
            Kind = ToolKind.None;
            Heavy = false;
            Player = null;
            InArea = false;
            if (Logs.Count > 0)
            {
                Logs.Clear();
            }
        }

        internal static bool Fresh(ToolKind kind, HitData hit)
        {
            // A destroyed collider still passes this check, because ReferenceEquals skips Unity's
            // null check.
            return Active && Kind == kind && hit != null && !ReferenceEquals(hit.m_hitCollider, null);
        }

        internal static readonly HashSet<TreeLog> Logs = new HashSet<TreeLog>();
        /// <summary>
        /// Starts far below Time.time, which begins at 0, so before the first MarkTreeHit the
        /// stored time lies far in the past.
        /// </summary>
        internal static float LastTreeHitTime = -1000f;
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    internal static class MeleeSwingPatch
    {
        private static readonly AccessTools.FieldRef<Attack, Humanoid> CharacterRef =
            AccessTools.FieldRefAccess<Attack, Humanoid>("m_character");
        private static readonly AccessTools.FieldRef<Attack, ItemDrop.ItemData> WeaponRef =
            AccessTools.FieldRefAccess<Attack, ItemDrop.ItemData>("m_weapon");
        private static readonly AccessTools.FieldRef<Humanoid, bool> SecondaryRef =
            AccessTools.FieldRefAccess<Humanoid, bool>("m_currentAttackIsSecondary");

        private static void Prefix(Attack __instance, ref float __state)
        {
            // -1 tells Postfix to leave durability alone. Only a heavy pickaxe swing replaces it
            // with the durability before the attack.
            __state = -1f;
            // Reset comes first so that state left by an earlier attack never carries into this
            // one, even when this attack is not tracked.
            ToolSwing.Reset();
            if (ToolConfig.Enabled == null || !ToolConfig.Enabled.Value) return;
            Humanoid character = CharacterRef(__instance);
            // Only the local player's swings are tracked; any other character, or none, leaves the
            // state cleared.
            if (ReferenceEquals(character, null) || !ReferenceEquals(character, Player.m_localPlayer)) return;
            ItemDrop.ItemData weapon = WeaponRef(__instance);
            ToolKind kind = ToolItems.KindOf(weapon);
            if (kind != ToolKind.Pickaxe && kind != ToolKind.Axe) return;
            ToolSwing.Active = true;
            ToolSwing.Kind = kind;
            ToolSwing.Heavy = SecondaryRef(character);
            ToolSwing.Player = (Player)character;
            if (kind == ToolKind.Pickaxe && ToolSwing.Heavy)
            {
                __state = weapon.m_durability;
            }
        }

        private static void Postfix(Attack __instance, float __state)
        {
            if (__state < 0f)
            {
                return;
            }
            ItemDrop.ItemData weapon = WeaponRef(__instance);
            if (weapon == null)
            {
                return;
            }
            // The durability the attack itself used is the value before minus the value after.
            // HeavyStrike.ExtraDurability turns that amount and the heavy cost factor into an
            // extra amount, which is subtracted without letting durability drop below 0.
            float delta = HeavyStrike.ExtraDurability(
                __state - weapon.m_durability, ToolConfig.HeavyCostFactor.Value);
            if (delta > 0f)
            {
                weapon.m_durability = Mathf.Max(0f, weapon.m_durability - delta);
            }
        }

        private static void Finalizer()
        {
            // Harmony runs a finalizer even when the method throws, so ToolSwing is never left
            // active after DoMeleeAttack ends.
            ToolSwing.Reset();
        }
    }

    [HarmonyPatch(typeof(Attack), "AddHitPoint")]
    internal static class PickaxeOneHitPerRockPatch
    {
        private static void Prefix(ref bool multiCollider)
        {
            // During a local pickaxe swing the multiCollider argument is forced to false before
            // AddHitPoint runs. Other tools and other characters are unaffected.
            if (multiCollider && ToolSwing.Active && ToolSwing.Kind == ToolKind.Pickaxe)
            {
                multiCollider = false;
            }
        }
    }
}
