// Stand-in for the host's own part: what Valheim, BepInEx's chainloader and Jotunn do around the
// plug-in. The game's vanilla prefabs that LansaZo looks up by name, the world (ObjectDB, ZNetScene,
// the one peer's network, a 256 m terrain that is flat at 0 m with a 2 m plateau at x 40..60,
// z -10..10), loading a plug-in, Jotunn's registration, the game start, the local player and frames.
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

/// <summary>
/// Builds an inactive "_VanillaPrefabs" holder of items, a hoe piece table with four terrain
/// pieces, tools, a forge, a beech tree with its log and stub, rocks, a wall and a player, and adds
/// them to ObjectDB and ZNetScene. It then makes a 256-wide heightmap with a 21 by 21 block of
/// vertices raised to PlateauHeight. Boot must come first, since StartGame, SpawnPlayer and Spawn
/// read what it builds. StartGame runs Jotunn's registration before it creates Game. Each frame
/// runs Engine.Frame and then clears ZInput's one-frame keys and wheel.
/// </summary>
public static class Host
{
    public const long PeerID = 1001L;
    public const float PlateauHeight = 2f;
    private static GameObject _prefabs;
    private static readonly List<GameObject> Items = new List<GameObject>();
    private static readonly List<GameObject> Prefabs = new List<GameObject>();

    public static void Boot()
    {
        _prefabs = new GameObject("_VanillaPrefabs");
        _prefabs.SetActive(false);
        CreatePrefabs();

        GameObject world = new GameObject("_World");
        world.AddComponent<ObjectDB>().m_items.AddRange(Items);
        world.AddComponent<ZNetScene>().m_prefabs.AddRange(Prefabs);
        world.AddComponent<ZoneSystem>();
        new ZDOMan(PeerID);
        new ZRoutedRpc(PeerID);

        GameObject terrain = new GameObject("Terrain");
        terrain.SetActive(false);
        Heightmap hm = terrain.AddComponent<Heightmap>();
        hm.m_width = 256;
        terrain.AddComponent<TerrainComp>();
        terrain.SetActive(true);
        for (int z = 118; z <= 138; z++)
        {
            for (int x = 168; x <= 188; x++)
            {
                hm.SetBaseHeight(x, z, PlateauHeight);
            }
        }

        Localization.instance.AddWord("piece_sapling_beech", "Beech sapling");
        Localization.instance.AddWord("item_beech_seeds", "Beech seeds");
    }

    // BepInEx's chainloader: the plug-in's GameObject and component; its constructor and Awake run.
    public static T LoadPlugin<T>() where T : BaseUnityPlugin =>
        new GameObject("BepInEx_Manager").AddComponent<T>();

    // The game's prefabs are there: Jotunn registers the mods' items, then the game starts.
    public static void StartGame()
    {
        Jotunn.Main.OnGamePrefabsReady();
        new GameObject("_GameMain").AddComponent<Game>();
        Frames(1);
    }

    public static Player SpawnPlayer(Vector3 at, float yaw)
    {
        Player player = Game.instance.SpawnPlayer(at);
        player.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return player;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            Engine.Frame();
            ZInput.EndFrame();
        }
    }

    public static GameObject Spawn(string prefab, Vector3 at) =>
        UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), at, Quaternion.identity);

    private static GameObject Prefab(string name, params Type[] components)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(_prefabs.transform, false);
        foreach (Type t in components)
        {
            go.AddComponent(t);
        }
        Prefabs.Add(go);
        return go;
    }

    private static void Box(GameObject go, string layer, Vector3 center, Vector3 size)
    {
        go.layer = LayerMask.NameToLayer(layer);
        Collider c = go.AddComponent<Collider>();
        c.center = center;
        c.size = size;
    }

    private static ItemDrop.ItemData.SharedData Item(string name, string token, int maxStack)
    {
        GameObject go = Prefab(name, typeof(ItemDrop));
        ItemDrop drop = go.GetComponent<ItemDrop>();
        drop.m_itemData.m_dropPrefab = go;
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        Items.Add(go);
        return drop.m_itemData.m_shared;
    }

    private static GameObject TerrainPiece(string name, string token, Action<TerrainOp.Settings> settings)
    {
        GameObject go = Prefab(name, typeof(Piece), typeof(TerrainOp));
        go.GetComponent<Piece>().m_name = token;
        settings(go.GetComponent<TerrainOp>().m_settings);
        GameObject circle = new GameObject("circle");
        circle.transform.SetParent(go.transform, false);
        circle.AddComponent<CircleProjector>().m_radius = go.GetComponent<TerrainOp>().GetRadius();
        return go;
    }

    private static DropOnDestroyed Drops(string item, int amount) =>
        new DropOnDestroyed { m_item = Items.Find(i => i.name == item), m_amount = amount };

    private static void Parts(GameObject rock)
    {
        for (int i = 0; i < 3; i++)
        {
            GameObject part = new GameObject("part" + i);
            part.transform.SetParent(rock.transform, false);
            part.transform.localPosition = new Vector3(i, 0f, 0f);
            Box(part, "static_solid", new Vector3(0f, 0.5f, 0f), Vector3.one);
        }
    }

    private static void CreatePrefabs()
    {
        Item("Stone", "$item_stone", 50);
        Item("Wood", "$item_wood", 50);
        Item("BeechSeeds", "$item_beech_seeds", 100);

        GameObject table = Prefab("_HoePieceTable", typeof(PieceTable));
        table.GetComponent<PieceTable>().m_pieces.AddRange(new[]
        {
            TerrainPiece("mud_road_v2", "$piece_mud_road", s => { s.m_level = true; s.m_paintType = TerrainModifier.PaintType.Dirt; }),
            TerrainPiece("raise_v2", "$piece_raise", s => { s.m_raise = true; s.m_raiseDelta = 0.5f; s.m_raisePower = 3f; s.m_paintCleared = false; }),
            TerrainPiece("path_v2", "$piece_path", s => s.m_paintType = TerrainModifier.PaintType.Dirt),
            TerrainPiece("paved_road_v2", "$piece_pavedroad", s => { s.m_level = true; s.m_paintType = TerrainModifier.PaintType.Paved; })
        });
        ItemDrop.ItemData.SharedData hoe = Item("Hoe", "$item_hoe", 1);
        hoe.m_buildPieces = table.GetComponent<PieceTable>();
        hoe.m_attack.m_attackStamina = 5f;

        GameObject dig = Prefab("digg_v3", typeof(TerrainOp));
        TerrainOp.Settings ds = dig.GetComponent<TerrainOp>().m_settings;
        ds.m_raise = true;
        ds.m_raiseRadius = 1f;
        ds.m_raiseDelta = -0.5f;
        ds.m_raisePower = 3f;
        ds.m_paintRadius = 1f;
        ItemDrop.ItemData.SharedData pickaxe = Item("PickaxeBlackMetal", "$item_pickaxe_blackmetal", 1);
        pickaxe.m_damages.m_pickaxe = 65f;
        pickaxe.m_attack.m_attackAnimation = "swing_pickaxe";
        pickaxe.m_attack.m_attackStamina = 10f;
        pickaxe.m_spawnOnHitTerrain = dig;

        ItemDrop.ItemData.SharedData axe = Item("AxeBlackMetal", "$item_axe_blackmetal", 1);
        axe.m_damages.m_chop = 95f;
        axe.m_damages.m_slash = 40f;
        axe.m_attack.m_attackAnimation = "swing_axe";
        axe.m_attack.m_attackStamina = 10f;

        Prefab("blackforge", typeof(CraftingStation)).GetComponent<CraftingStation>().m_name = "$piece_blackforge";

        GameObject sapling = Prefab("Beech_Sapling", typeof(ZNetView), typeof(Piece), typeof(Plant), typeof(Destructible));
        sapling.GetComponent<Piece>().m_name = "$piece_sapling_beech";
        sapling.GetComponent<Destructible>().m_health = 10f;
        Box(sapling, "piece_nonsolid", new Vector3(0f, 0.5f, 0f), new Vector3(0.3f, 1f, 0.3f));

        GameObject log = Prefab("Beech_log", typeof(ZNetView), typeof(TreeLog));
        log.GetComponent<TreeLog>().m_drops = Drops("Wood", 10);
        Box(log, "Default", new Vector3(0f, 0.4f, 0f), new Vector3(1f, 0.8f, 1f));

        GameObject stub = Prefab("Beech_Stub", typeof(ZNetView), typeof(Destructible));
        stub.GetComponent<Destructible>().m_drops = Drops("Wood", 2);
        Box(stub, "Default", new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.6f, 0.8f));

        GameObject tree = Prefab("Beech1", typeof(ZNetView), typeof(TreeBase));
        tree.GetComponent<TreeBase>().m_logPrefab = log;
        tree.GetComponent<TreeBase>().m_stubPrefab = stub;
        Box(tree, "Default", new Vector3(0f, 3f, 0f), new Vector3(0.6f, 6f, 0.6f));

        GameObject rock5 = Prefab("rock4_copper", typeof(ZNetView), typeof(MineRock5));
        rock5.GetComponent<MineRock5>().m_drops = Drops("Stone", 1);
        Parts(rock5);
        GameObject rock = Prefab("MineRock_Tin", typeof(ZNetView), typeof(MineRock));
        rock.GetComponent<MineRock>().m_drops = Drops("Stone", 1);
        Parts(rock);
        GameObject boulder = Prefab("Rock_destructible", typeof(ZNetView), typeof(Destructible));
        boulder.GetComponent<Destructible>().m_health = 200f;
        Box(boulder, "static_solid", new Vector3(0f, 0.5f, 0f), Vector3.one);

        GameObject wall = Prefab("woodwall", typeof(ZNetView), typeof(Piece), typeof(WearNTear));
        wall.GetComponent<Piece>().m_name = "$piece_woodwall";
        Box(wall, "piece", new Vector3(0f, 1f, 0f), new Vector3(1f, 2f, 1f));

        Prefab("Player", typeof(ZNetView), typeof(Player), typeof(VisEquipment));
    }
}
