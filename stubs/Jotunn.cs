// Stand-in for Jotunn: the prefab cache, cloned custom items, item and recipe registration into the
// game's ObjectDB and ZNetScene with the events around it, config synchronisation from a server, and
// the attributes and config types the plug-in names.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";

        // What Jotunn does once the game's prefabs exist: tell the mods, then put their items and
        // recipes into ObjectDB and ZNetScene and tell them again.
        public static void OnGamePrefabsReady()
        {
            PrefabManager.RaiseVanillaPrefabsAvailable();
            ItemManager.Instance.Register(ObjectDB.instance, ZNetScene.instance);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class NetworkCompatibility : Attribute
    {
        public CompatibilityLevel EnforceModOnClients { get; }
        public VersionStrictness EnforceSameVersion { get; }

        public NetworkCompatibility(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion)
        {
            EnforceModOnClients = enforceModOnClients;
            EnforceSameVersion = enforceSameVersion;
        }
    }
}

namespace Jotunn.Configs
{
    // Tag of a config entry; IsAdminOnly entries are synced from the server.
    public sealed class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public sealed class RequirementConfig
    {
        public string Item;
        public int Amount;
    }

    public sealed class RecipeConfig
    {
        public string Name;
        public string Item;
        public int Amount = 1;
        public bool Enabled = true;
        public string CraftingStation;
        public string RepairStation;
        public int MinStationLevel = 1;
        public RequirementConfig[] Requirements = new RequirementConfig[0];
    }
}

namespace Jotunn.Entities
{
    public sealed class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        // A copy of the base prefab under the new name.
        public CustomItem(string name, string basePrefabName)
        {
            GameObject basePrefab = PrefabManager.Cache.GetPrefab<GameObject>(basePrefabName);
            if (basePrefab != null)
            {
                ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, basePrefab);
                ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            }
        }
    }

    public sealed class CustomRecipe
    {
        public RecipeConfig Config { get; }

        public CustomRecipe(RecipeConfig config)
        {
            Config = config;
        }
    }
}

namespace Jotunn.Managers
{
    public sealed class PrefabManager
    {
        public static readonly PrefabManager Instance = new PrefabManager();
        private GameObject _container;

        public static event Action OnVanillaPrefabsAvailable;

        internal static void RaiseVanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();

        // Clones live under an inactive container, so they never wake up as objects of the world.
        public GameObject CreateClonedPrefab(string name, GameObject basePrefab)
        {
            if (_container == null)
            {
                _container = new GameObject("PrefabContainer");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(basePrefab, _container.transform, false);
            clone.name = name;
            return clone;
        }

        public static class Cache
        {
            // Any loaded prefab by name, the first that has a T.
            public static T GetPrefab<T>(string name) where T : UnityEngine.Object
            {
                foreach (GameObject go in Engine.Objects.Where(g => g.name == name))
                {
                    T found = go is T self ? self : go.GetComponent<T>();
                    if (found != null)
                    {
                        return found;
                    }
                }
                return null;
            }
        }
    }

    public sealed class ItemManager
    {
        public static readonly ItemManager Instance = new ItemManager();
        private readonly List<CustomItem> _items = new List<CustomItem>();
        private readonly List<CustomRecipe> _recipes = new List<CustomRecipe>();

        public static event Action OnItemsRegistered;
        // Raised by Jotunn in the main menu; the stand-in host goes straight into the world.
        public static event Action OnItemsRegisteredFejd;

        public bool AddItem(CustomItem item)
        {
            if (item.ItemPrefab == null || item.ItemDrop == null || _items.Any(i => i.ItemPrefab.name == item.ItemPrefab.name))
            {
                return false;
            }
            _items.Add(item);
            return true;
        }

        public bool AddRecipe(CustomRecipe recipe)
        {
            if (string.IsNullOrEmpty(recipe.Config.Item) || _recipes.Any(r => r.Config.Name == recipe.Config.Name))
            {
                return false;
            }
            _recipes.Add(recipe);
            return true;
        }

        internal void Register(ObjectDB db, ZNetScene scene)
        {
            foreach (CustomItem item in _items)
            {
                item.ItemDrop.m_itemData.m_dropPrefab = item.ItemPrefab;
                db.m_items.Add(item.ItemPrefab);
                scene.m_prefabs.Add(item.ItemPrefab);
            }
            foreach (CustomRecipe custom in _recipes)
            {
                RecipeConfig c = custom.Config;
                GameObject item = db.GetItemPrefab(c.Item);
                if (item == null)
                {
                    continue;
                }
                db.m_recipes.Add(new Recipe
                {
                    name = c.Name,
                    m_item = item.GetComponent<ItemDrop>(),
                    m_amount = c.Amount,
                    m_enabled = c.Enabled,
                    m_craftingStation = PrefabManager.Cache.GetPrefab<CraftingStation>(c.CraftingStation),
                    m_repairStation = PrefabManager.Cache.GetPrefab<CraftingStation>(c.RepairStation),
                    m_minStationLevel = c.MinStationLevel,
                    m_resources = c.Requirements.Select(r => new Piece.Requirement
                    {
                        m_resItem = db.GetItemPrefab(r.Item)?.GetComponent<ItemDrop>(),
                        m_amount = r.Amount
                    }).ToArray()
                });
            }
            OnItemsRegistered?.Invoke();
        }
    }

    public sealed class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public bool InitialSynchronization { get; }

        public ConfigurationSynchronizationEventArgs(bool initial)
        {
            InitialSynchronization = initial;
        }
    }

    public static class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        // Values that the server sends: only admin-only entries take them; then the event.
        public static void ReceiveFromServer(ConfigFile config, IDictionary<string, string> values)
        {
            foreach (KeyValuePair<string, string> pair in values)
            {
                int dot = pair.Key.IndexOf('.');
                ConfigEntryBase entry = config[pair.Key.Substring(0, dot), pair.Key.Substring(dot + 1)];
                if (entry.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(t => t.IsAdminOnly))
                {
                    entry.SetSerializedValue(pair.Value);
                }
            }
            // Every call here reports InitialSynchronization as false, while Jotunn sets it to
            // true for the first synchronisation after joining a server.
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(false));
        }
    }
}
