// Stand-in for the game's items, characters and building (Valheim's ItemDrop, Inventory, HitData,
// Attack, Character, Humanoid, Player, VisEquipment, Piece, PieceTable, ObjectDB, Game, MessageHud):
// equipping, the melee swing, build mode with its ghost, requirements and stamina.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface IDestructible
{
    void Damage(HitData hit);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // An item in the world knows its prefab by its name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_itemData.m_dropPrefab == null && ObjectDB.instance != null)
        {
            m_itemData.m_dropPrefab = ObjectDB.instance.GetItemPrefab(Utils.GetPrefabName(gameObject.name));
        }
    }

    [Serializable]
    public class ItemData
    {
        public int m_stack = 1;
        public float m_durability = 100f;
        public SharedData m_shared = new SharedData();
        [NonSerialized] public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public int m_maxStackSize = 1;
            public float m_maxDurability = 100f;
            public float m_useDurabilityDrain = 1f;
            public HitData.DamageTypes m_damages;
            public PieceTable m_buildPieces;
            public Attack m_attack = new Attack();
            public Attack m_secondaryAttack = new Attack();
            public GameObject m_spawnOnHitTerrain;
        }
    }
}

public class Inventory
{
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Stacks here grow with no cap and the inventory has no size limit; the game caps each stack
    /// at m_maxStackSize, keeps to its grid of slots and returns null when the item does not fit.
    /// </summary>
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        ItemDrop.ItemData stack = m_inventory.FirstOrDefault(i => i.m_shared.m_name == item.m_shared.m_name && item.m_shared.m_maxStackSize > 1);
        if (stack != null)
        {
            stack.m_stack += amount;
            return stack;
        }
        item.m_stack = amount;
        item.m_dropPrefab = prefab;
        item.m_durability = item.m_shared.m_maxDurability;
        m_inventory.Add(item);
        return item;
    }

    public int CountItems(string name) => m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack);

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToArray())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack == 0)
            {
                m_inventory.Remove(item);
            }
        }
    }
}

public class HitData
{
    public enum HitType { Undefined, PlayerHit, EnemyHit, Tree }

    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_radius;
    public Collider m_hitCollider;
    public ZDOID m_attacker;
    public HitType m_hitType;

    public HitData Clone() => (HitData)MemberwiseClone();

    [Serializable]
    public struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
        }

        // What hurts a body: chop and pickaxe damage only work on trees and stone.
        public float GetBodyDamage() => m_damage + m_blunt + m_slash + m_pierce;
        public float GetTotalDamage() => GetBodyDamage() + m_chop + m_pickaxe;
    }
}

[Serializable]
public class Attack
{
    public string m_attackAnimation = "";
    public float m_attackStamina = 10f;
    public float m_attackRange = 2.5f;
    public float m_attackAngle = 90f;
    private Humanoid m_character;
    private ItemDrop.ItemData m_weapon;

    private sealed class HitPoint
    {
        public GameObject go;
        public Collider collider;
        public Vector3 point;
        public float distance;
    }

    public Attack Clone() => (Attack)MemberwiseClone();

    public bool Start(Humanoid character, ItemDrop.ItemData weapon)
    {
        m_character = character;
        m_weapon = weapon;
        // The blow lands at once here; in the game, Start only begins the attack animation, and
        // the hit is resolved later from that animation's trigger event.
        DoMeleeAttack();
        return true;
    }

    // Everything destructible within reach in front of the character takes the blow; a swing that
    // meets nothing strikes the ground ahead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoMeleeAttack()
    {
        Transform t = m_character.transform;
        Vector3 origin = t.position + Vector3.up, forward = t.forward;
        Collider[] found = new Collider[128];
        int n = Physics.OverlapSphereNonAlloc(origin, m_attackRange, found,
            LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid"));
        List<HitPoint> hits = new List<HitPoint>();
        for (int i = 0; i < n; i++)
        {
            Vector3 point = found[i].ClosestPoint(origin);
            Vector3 flat = point - origin;
            flat.y = 0f;
            Component target = found[i].GetComponentInParent<IDestructible>() as Component;
            if (target != null && (flat.magnitude < 0.01f || Vector3.Dot(flat.normalized, forward) >= Math.Cos(m_attackAngle * Math.PI / 360.0)))
            {
                AddHitPoint(hits, target.gameObject, found[i], point, (point - origin).magnitude, true);
            }
        }
        foreach (HitPoint hp in hits)
        {
            HitData hit = new HitData
            {
                m_damage = m_weapon.m_shared.m_damages,
                m_point = hp.point,
                m_dir = forward,
                m_hitCollider = hp.collider,
                m_attacker = m_character.GetZDOID()
            };
            hp.go.GetComponent<IDestructible>()?.Damage(hit);
        }
        GameObject dig = m_weapon.m_shared.m_spawnOnHitTerrain;
        if (hits.Count == 0 && dig != null && ZoneSystem.instance != null)
        {
            Vector3 ground = t.position + forward * 1.5f;
            ground.y = ZoneSystem.instance.GetGroundHeight(ground);
            SpawnOnHitTerrain(ground, dig);
        }
        if (hits.Count > 0 || dig != null)
        {
            m_weapon.m_durability = Mathf.Max(0f, m_weapon.m_durability - m_weapon.m_shared.m_useDurabilityDrain);
        }
    }

    // One entry per struck object unless every collider counts on its own; the nearest point wins.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void AddHitPoint(List<HitPoint> list, GameObject go, Collider collider, Vector3 point, float distance, bool multiCollider)
    {
        HitPoint same = list.FirstOrDefault(h => h.go == go);
        if (same == null || multiCollider)
        {
            list.Add(new HitPoint { go = go, collider = collider, point = point, distance = distance });
        }
        else if (distance < same.distance)
        {
            same.collider = collider;
            same.point = point;
            same.distance = distance;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private GameObject SpawnOnHitTerrain(Vector3 hitPoint, GameObject prefab) =>
        UnityEngine.Object.Instantiate(prefab, hitPoint, Quaternion.identity);
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    protected ZNetView m_nview;

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    public ZDOID GetZDOID() => m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public void Damage(HitData hit) => m_nview.InvokeRPC("Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (m_nview.IsOwner())
        {
            // Only body damage comes off health here, with no resistances, armour, blocking or
            // death; the game's RPC_Damage applies the character's damage modifiers and armour
            // before lowering health.
            m_health -= hit.m_damage.GetBodyDamage();
        }
    }
}

public class Humanoid : Character
{
    public float m_stamina = 100f;
    private bool m_currentAttackIsSecondary;
    protected ItemDrop.ItemData m_rightItem;
    private readonly Inventory m_inventory = new Inventory();

    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;

    // The animation plays the attack; without one there is no attack.
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        Attack attack = m_rightItem == null ? null : secondaryAttack ? m_rightItem.m_shared.m_secondaryAttack : m_rightItem.m_shared.m_attack;
        if (attack == null || string.IsNullOrEmpty(attack.m_attackAnimation) || m_stamina < attack.m_attackStamina)
        {
            return false;
        }
        m_stamina -= attack.m_attackStamina;
        m_currentAttackIsSecondary = secondaryAttack;
        return attack.Clone().Start(this, m_rightItem);
    }

    public virtual void EquipItem(ItemDrop.ItemData item)
    {
        // Every item goes to the right hand here and nothing is returned; the game picks the slot
        // by item type and returns whether equipping worked.
        m_rightItem = item;
    }

    public virtual void UnequipItem(ItemDrop.ItemData item)
    {
        if (m_rightItem == item)
        {
            m_rightItem = null;
        }
    }
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public float m_autoPickupRange = 2f;
    public float m_placeDistance = 3f;
    public bool PlacementCostDisabled;
    private PieceTable m_buildPieces;
    private readonly List<GameObject> m_availablePieces = new List<GameObject>();
    private int m_selectedPiece;
    private GameObject m_placementGhost;
    private GameObject m_ghostSource;

    public long GetPlayerID() => m_nview.GetZDO().m_uid.UserID;

    /// <summary>
    /// The message is recorded in MessageHud.Shown and printed; type, amount, icon and showInChat
    /// are ignored, whereas the game shows the message on the HUD at the given position.
    /// </summary>
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null, bool showInChat = false)
    {
        MessageHud.Shown.Add(msg);
        System.Console.WriteLine("[HUD] " + msg);
    }

    public override void EquipItem(ItemDrop.ItemData item)
    {
        base.EquipItem(item);
        SetPlaceMode(item.m_shared.m_buildPieces);
    }

    public override void UnequipItem(ItemDrop.ItemData item)
    {
        base.UnequipItem(item);
        SetPlaceMode(null);
    }

    public PieceTable GetBuildTool() => m_buildPieces;

    public void SetSelectedPiece(int index) => m_selectedPiece = index;

    public Piece GetSelectedPiece() => m_availablePieces.Count == 0
        ? null
        : m_availablePieces[Math.Min(m_selectedPiece, m_availablePieces.Count - 1)].GetComponent<Piece>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetPlaceMode(PieceTable buildPieces)
    {
        m_buildPieces = buildPieces;
        UpdateAvailablePiecesList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAvailablePiecesList()
    {
        m_availablePieces.Clear();
        if (m_buildPieces != null)
        {
            m_availablePieces.AddRange(m_buildPieces.m_pieces.Where(p => p != null && p.GetComponent<Piece>().m_enabled));
        }
    }

    // Keys: in build mode the left button places the selected piece, otherwise it swings; the right button is the secondary attack.
    private void Update()
    {
        if (this != m_localPlayer)
        {
            return;
        }
        if (m_buildPieces == null)
        {
            DestroyGhost();
            if (ZInput.GetKeyDown(KeyCode.Mouse0, false) || ZInput.GetKeyDown(KeyCode.Mouse1, false))
            {
                StartAttack(null, ZInput.GetKeyDown(KeyCode.Mouse1, false));
            }
            return;
        }
        UpdatePlacementGhost(false);
        Piece piece = GetSelectedPiece();
        if (piece != null && m_placementGhost != null && ZInput.GetKeyDown(KeyCode.Mouse0, false))
        {
            TryPlacePiece(piece);
        }
    }

    private void DestroyGhost()
    {
        if (m_placementGhost != null)
        {
            Destroy(m_placementGhost);
        }
        m_placementGhost = null;
        m_ghostSource = null;
    }

    // The ghost of the selected piece stands on the ground where the player aims.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePlacementGhost(bool flashGuardStone)
    {
        Piece piece = GetSelectedPiece();
        if (piece == null || piece.gameObject != m_ghostSource)
        {
            DestroyGhost();
        }
        if (piece == null)
        {
            return;
        }
        if (m_placementGhost == null)
        {
            TerrainOp.m_forceDisableTerrainOps = true;
            m_placementGhost = Instantiate(piece.gameObject, transform.position, Quaternion.identity);
            TerrainOp.m_forceDisableTerrainOps = false;
            m_ghostSource = piece.gameObject;
        }
        Vector3 aim = transform.position + transform.forward * m_placeDistance;
        aim.y = ZoneSystem.instance.GetGroundHeight(aim);
        m_placementGhost.transform.position = aim;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TryPlacePiece(Piece piece)
    {
        bool free = PlacementCostDisabled || ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey());
        if (!free && !HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        Transform ghost = m_placementGhost.transform;
        PlacePiece(piece, ghost.position, ghost.rotation, true, false);
        if (!free)
        {
            foreach (Piece.Requirement req in piece.m_resources)
            {
                GetInventory().RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.m_amount);
            }
        }
        m_stamina -= GetBuildStamina();
        return true;
    }

    /// <summary>
    /// The mode is ignored, so every mode asks for the full amounts in the inventory; in the game,
    /// the modes ask for different things, and building also depends on the crafting station.
    /// </summary>
    public bool HaveRequirements(Piece piece, RequirementMode mode) => piece.m_resources.All(
        r => r.m_resItem == null || GetInventory().CountItems(r.m_resItem.m_itemData.m_shared.m_name) >= r.m_amount);

    // doAttack: the build tool swings and wears; otherwise the piece just appears.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlacePiece(Piece piece, Vector3 pos, Quaternion rot, bool doAttack, bool silent)
    {
        GameObject placed = Instantiate(piece.gameObject, pos, rot);
        Piece created = placed.GetComponent<Piece>();
        created?.SetCreator(GetPlayerID());
        if (doAttack && m_rightItem != null)
        {
            m_rightItem.m_durability -= m_rightItem.m_shared.m_useDurabilityDrain;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private float GetBuildStamina() => m_rightItem != null ? m_rightItem.m_shared.m_attack.m_attackStamina : 0f;
}

// What the character holds, as the world sees it.
public class VisEquipment : MonoBehaviour
{
    private GameObject m_rightItemInstance;
    private int m_currentRightItemHash;

    private void Update()
    {
        ItemDrop.ItemData right = GetComponent<Humanoid>()?.RightItem;
        SetRightHandEquipped(right?.m_dropPrefab != null ? right.m_dropPrefab.name.GetStableHashCode() : 0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool SetRightHandEquipped(int hash)
    {
        if (m_currentRightItemHash == hash)
        {
            return false;
        }
        m_currentRightItemHash = hash;
        if (m_rightItemInstance != null)
        {
            Destroy(m_rightItemInstance);
        }
        GameObject prefab = hash != 0 ? ObjectDB.instance.GetItemPrefab(hash) : null;
        // The model hangs from the character's root transform here; the game attaches it to the
        // right-hand bone.
        m_rightItemInstance = prefab != null ? Instantiate(prefab, transform, false) : null;
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public string m_name = "";
    public string m_description = "";
    public bool m_enabled = true;
    public bool m_canRotate = true;
    public CraftingStation m_craftingStation;
    public Requirement[] m_resources = new Requirement[0];
    public Heightmap.Biome m_onlyInBiome;
    public bool m_cultivatedGroundOnly;
    public bool m_vegetationGroundOnly;
    private long m_creator;

    public void SetCreator(long uid) => m_creator = uid;
    public bool IsPlacedByPlayer() => m_creator != 0L;

    // The world key that makes building free.
    public string FreeBuildKey() => "nobuildcost";

    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new List<GameObject>();
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : UnityEngine.Object
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public CraftingStation m_repairStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<TerrainOp> m_terrainOps = new List<TerrainOp>();
    public Dictionary<int, TerrainOp> m_terrainOpsByHash = new Dictionary<int, TerrainOp>();

    private void Awake()
    {
        instance = this;
    }

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(i => i != null && i.name == name);

    public GameObject GetItemPrefab(int hash) => m_items.FirstOrDefault(i => i != null && i.name.GetStableHashCode() == hash);
}

public class Game : MonoBehaviour
{
    public static Game instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        instance = this;
    }

    // The local player comes from the Player prefab, owned by this peer.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        GameObject go = Instantiate(ZNetScene.instance.GetPrefab("Player"), spawnPoint, Quaternion.identity);
        Player.m_localPlayer = go.GetComponent<Player>();
        return Player.m_localPlayer;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    // Everything the HUD has shown, oldest first.
    public static readonly List<string> Shown = new List<string>();
}
