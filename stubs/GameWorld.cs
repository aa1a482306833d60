// Stand-in for the game's world (Valheim's Heightmap, TerrainComp, TerrainOp, ZoneSystem, trees,
// logs, rocks, destructibles, building wear, plants, wards, locations and shields): terrain heights as
// base plus deltas with the vanilla level, raise and paint, and the objects a tool can strike.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TerrainModifier : MonoBehaviour
{
    public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation }
}

// A terrain operation applies itself to the ground where it appears, then goes away.
public class TerrainOp : MonoBehaviour
{
    public static bool m_forceDisableTerrainOps;
    public Settings m_settings = new Settings();
    public GameObject m_spawnOnPlaced;

    public float GetRadius() => m_settings.GetRadius();

    private void Awake()
    {
        if (m_forceDisableTerrainOps)
        {
            return;
        }
        TerrainComp.FindTerrainCompiler(transform.position)?.DoOperation(transform.position, m_settings);
        if (m_spawnOnPlaced != null)
        {
            Instantiate(m_spawnOnPlaced, transform.position, Quaternion.identity);
        }
        Destroy(gameObject);
    }

    [Serializable]
    public class Settings
    {
        public float m_levelOffset;
        public bool m_level;
        public float m_levelRadius = 2f;
        public bool m_square = true;
        public bool m_raise;
        public float m_raiseRadius = 2f;
        public float m_raisePower;
        public float m_raiseDelta;
        public bool m_smooth;
        public float m_smoothRadius = 2f;
        public float m_smoothPower = 3f;
        public bool m_paintCleared = true;
        public bool m_paintHeightCheck;
        public TerrainModifier.PaintType m_paintType;
        public float m_paintRadius = 2f;
        public float m_paintStrength = 1f;
        public float m_paintExp = 1f;
        public bool m_halfOffset;
        public bool m_rotation;

        public float GetRadius()
        {
            float r = 0f;
            if (m_level) r = Math.Max(r, m_levelRadius);
            if (m_raise) r = Math.Max(r, m_raiseRadius);
            if (m_smooth) r = Math.Max(r, m_smoothRadius);
            if (m_paintCleared) r = Math.Max(r, m_paintRadius);
            return r;
        }
    }
}

// Height changes of one heightmap: height = base + level delta + smooth delta, within ±8 m.
public class TerrainComp : MonoBehaviour
{
    private Heightmap m_hmap;
    private int m_width;
    private float[] m_levelDelta;
    private float[] m_smoothDelta;
    private bool[] m_modifiedHeight;
    private int[] m_paint;
    private float m_lastOpRadius;

    private void Awake()
    {
        m_hmap = GetComponent<Heightmap>();
        m_width = m_hmap.m_width;
        int n = (m_width + 1) * (m_width + 1);
        m_levelDelta = new float[n];
        m_smoothDelta = new float[n];
        m_modifiedHeight = new bool[n];
        m_paint = new int[n];
    }

    internal float Delta(int i) => m_levelDelta[i] + m_smoothDelta[i];
    internal TerrainModifier.PaintType? Paint(int i) => m_paint[i] == 0 ? (TerrainModifier.PaintType?)null : (TerrainModifier.PaintType)(m_paint[i] - 1);

    public static TerrainComp FindTerrainCompiler(Vector3 pos) => Heightmap.FindHeightmap(pos)?.GetComponent<TerrainComp>();

    public void DoOperation(Vector3 pos, TerrainOp.Settings modifier) => InternalDoOperation(pos, modifier);

    /// <summary>
    /// Only level, raise and paint are applied; the smooth settings, height check, half offset and
    /// rotation are ignored here, though GetRadius still counts the smooth radius, while the game
    /// also smooths the ground.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InternalDoOperation(Vector3 pos, TerrainOp.Settings modifier)
    {
        float y = transform.position.y;
        if (modifier.m_level)
        {
            float target = pos.y + modifier.m_levelOffset - y;
            Vertices(pos, modifier.m_levelRadius, modifier.m_square, (i, h, d) => SetHeight(i, h, target));
        }
        if (modifier.m_raise)
        {
            float target = pos.y - y + modifier.m_raiseDelta;
            Vertices(pos, modifier.m_raiseRadius, false, (i, h, d) =>
            {
                if (modifier.m_raiseDelta >= 0f ? h < target : h > target)
                {
                    SetHeight(i, h, h + (target - h) * Mathf.Clamp01(1f - Mathf.Pow(d / modifier.m_raiseRadius, Math.Max(modifier.m_raisePower, 1f))));
                }
            });
        }
        if (modifier.m_paintCleared)
        {
            Vertices(pos, modifier.m_paintRadius, false, (i, h, d) => m_paint[i] = (int)modifier.m_paintType + 1);
        }
        m_lastOpRadius = modifier.GetRadius();
    }

    private void SetHeight(int i, float current, float wanted)
    {
        m_levelDelta[i] = Mathf.Clamp(m_levelDelta[i] + m_smoothDelta[i] + wanted - current, -8f, 8f);
        m_smoothDelta[i] = 0f;
        m_modifiedHeight[i] = true;
    }

    // Each vertex within the radius (a square's half side when square): index, height, distance in metres.
    private void Vertices(Vector3 pos, float radius, bool square, Action<int, float, float> apply)
    {
        m_hmap.WorldToVertex(pos, out int cx, out int cz);
        float s = m_hmap.m_scale;
        int r = Mathf.CeilToInt(radius / s);
        for (int z = Math.Max(0, cz - r); z <= Math.Min(m_width, cz + r); z++)
        {
            for (int x = Math.Max(0, cx - r); x <= Math.Min(m_width, cx + r); x++)
            {
                float d = (float)Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz)) * s;
                if (square ? Math.Max(Math.Abs(x - cx), Math.Abs(z - cz)) * s <= radius : d <= radius)
                {
                    apply(z * (m_width + 1) + x, m_hmap.GetHeight(x, z), d);
                }
            }
        }
    }
}

public static class HeightmapBuilder
{
    public class HMBuildData
    {
        public List<float> m_baseHeights;
    }
}

public class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512 }

    public int m_width = 64;
    public float m_scale = 1f;
    public Biome m_biome = Biome.Meadows;
    private HeightmapBuilder.HMBuildData m_buildData;

    private void Awake()
    {
        m_buildData = new HeightmapBuilder.HMBuildData { m_baseHeights = new List<float>(new float[(m_width + 1) * (m_width + 1)]) };
    }

    // The generator's height of a vertex, before any terrain operation.
    public void SetBaseHeight(int x, int z, float height) => m_buildData.m_baseHeights[z * (m_width + 1) + x] = height;

    public void WorldToVertex(Vector3 worldPos, out int x, out int y)
    {
        Vector3 local = worldPos - transform.position;
        x = Mathf.FloorToInt(local.x / m_scale + 0.5f) + m_width / 2;
        y = Mathf.FloorToInt(local.z / m_scale + 0.5f) + m_width / 2;
    }

    public float GetHeight(int x, int z)
    {
        int i = z * (m_width + 1) + x;
        TerrainComp comp = GetComponent<TerrainComp>();
        return m_buildData.m_baseHeights[i] + (comp != null ? comp.Delta(i) : 0f);
    }

    internal int VertexIndex(Vector3 worldPos)
    {
        WorldToVertex(worldPos, out int x, out int z);
        return z * (m_width + 1) + x;
    }

    private bool Covers(Vector3 point, float margin)
    {
        float half = m_width * m_scale / 2f + margin;
        Vector3 local = point - transform.position;
        return Math.Abs(local.x) <= half && Math.Abs(local.z) <= half;
    }

    public static Heightmap FindHeightmap(Vector3 point) =>
        UnityEngine.Object.FindObjectsOfType<Heightmap>().FirstOrDefault(h => h.Covers(point, 0f));

    public static void FindHeightmap(Vector3 point, float radius, List<Heightmap> heightmaps) =>
        heightmaps.AddRange(UnityEngine.Object.FindObjectsOfType<Heightmap>().Where(h => h.Covers(point, radius)));

    /// <summary>
    /// The point and both other arguments are ignored, so the whole heightmap has one biome here,
    /// whereas the game's heightmap takes the biome at a point from its corner biomes.
    /// </summary>
    public Biome GetBiome(Vector3 point, float oceanLevel = 0.02f, bool waterAlwaysOcean = false) => m_biome;

    public static Biome FindBiome(Vector3 point) => FindHeightmap(point)?.m_biome ?? Biome.None;

    public bool IsCultivated(Vector3 point) =>
        GetComponent<TerrainComp>()?.Paint(VertexIndex(point)) == TerrainModifier.PaintType.Cultivate;

    // Untouched ground grows; painted ground (dirt, paving, cleared) does not.
    public float GetVegetationMask(Vector3 point)
    {
        TerrainModifier.PaintType? paint = GetComponent<TerrainComp>()?.Paint(VertexIndex(point));
        return paint == null || paint == TerrainModifier.PaintType.Reset ? 1f : 0f;
    }
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    private readonly HashSet<string> m_globalKeys = new HashSet<string>();

    private void Awake()
    {
        instance = this;
    }

    public bool GetGlobalKey(string name) => m_globalKeys.Contains(name);

    /// <summary>
    /// Ground outside every heightmap reads 0 here, and the height comes from the nearest vertex
    /// with no interpolation between vertices as the game's heightmap does.
    /// </summary>
    public float GetGroundHeight(Vector3 p)
    {
        Heightmap hm = Heightmap.FindHeightmap(p);
        if (hm == null)
        {
            return 0f;
        }
        hm.WorldToVertex(p, out int x, out int z);
        return hm.GetHeight(x, z) + hm.transform.position.y;
    }
}

// What a broken thing leaves: one stack of an item on the ground.
[Serializable]
public class DropOnDestroyed
{
    public GameObject m_item;
    public int m_amount;

    public void Drop(Vector3 at)
    {
        if (m_item != null && m_amount > 0)
        {
            UnityEngine.Object.Instantiate(m_item, at, Quaternion.identity).GetComponent<ItemDrop>().m_itemData.m_stack = m_amount;
        }
    }
}

public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public float m_fallDistance = 3f;
    public GameObject m_logPrefab;
    public GameObject m_stubPrefab;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_nview.Register<HitData>("Damage", RPC_Damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_nview.InvokeRPC("Damage", hit);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_Damage(long sender, HitData hit)
    {
        if (!m_nview.IsOwner() || m_health <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            SpawnLog(hit.m_dir);
            ZNetScene.instance.Destroy(gameObject);
        }
    }

    // The trunk falls along the blow and comes to rest its fall distance away; the stump stays.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SpawnLog(Vector3 hitDir)
    {
        Vector3 dir = new Vector3(hitDir.x, 0f, hitDir.z).normalized;
        Instantiate(m_logPrefab, transform.position + dir * m_fallDistance, transform.rotation);
        if (m_stubPrefab != null)
        {
            Instantiate(m_stubPrefab, transform.position, transform.rotation);
        }
    }
}

public class TreeLog : MonoBehaviour, IDestructible
{
    public float m_health = 60f;
    public DropOnDestroyed m_drops = new DropOnDestroyed();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            m_drops.Drop(transform.position);
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

public class Destructible : MonoBehaviour, IDestructible
{
    public float m_health = 20f;
    public DropOnDestroyed m_drops = new DropOnDestroyed();

    /// <summary>
    /// Damage applies at once with no network call and no damage modifiers, unlike the game's
    /// Destructible, which routes the hit to the owner and applies its resistances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (m_health <= 0f)
        {
            return;
        }
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f)
        {
            Destroy(hit);
        }
    }

    public void Destroy(HitData hit)
    {
        m_health = 0f;
        m_drops.Drop(transform.position);
        ZNetScene.instance.Destroy(gameObject);
    }
}

public class WearNTear : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        m_health -= hit.m_damage.GetTotalDamage();
        if (m_health <= 0f)
        {
            ZNetScene.instance.Destroy(gameObject);
        }
    }
}

// The parts of a rock, each a child collider with its own health; a broken part drops its ore.
public class RockParts
{
    internal Collider[] m_areas = new Collider[0];
    internal float[] m_health = new float[0];

    public void Init(Component rock, float health)
    {
        m_areas = rock.GetComponentsInChildren<Collider>();
        m_health = m_areas.Select(_ => health).ToArray();
    }

    public void Damage(int index, float damage, DropOnDestroyed drops)
    {
        if (index < 0 || m_health[index] <= 0f)
        {
            return;
        }
        m_health[index] -= damage;
        if (m_health[index] <= 0f)
        {
            m_areas[index].enabled = false;
            drops.Drop(m_areas[index].transform.position);
        }
    }
}

public class MineRock5 : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropOnDestroyed m_drops = new DropOnDestroyed();
    internal readonly RockParts m_parts = new RockParts();

    private void Awake()
    {
        m_parts.Init(this, m_health);
    }

    // A blow with a radius strikes every part within it; otherwise the part it met.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        for (int i = 0; i < m_parts.m_areas.Length; i++)
        {
            Collider area = m_parts.m_areas[i];
            if (area.enabled && (hit.m_radius > 0f ? Vector3.Distance(area.ClosestPoint(hit.m_point), hit.m_point) <= hit.m_radius : area == hit.m_hitCollider))
            {
                m_parts.Damage(i, hit.m_damage.m_pickaxe, m_drops);
            }
        }
    }
}

public class MineRock : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public DropOnDestroyed m_drops = new DropOnDestroyed();
    internal readonly RockParts m_parts = new RockParts();
    private Collider[] m_hitAreas;
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_parts.Init(this, m_health);
        m_hitAreas = m_parts.m_areas;
        m_nview.Register<HitData, int>("Hit", RPC_Hit);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit) => m_nview.InvokeRPC("Hit", hit, Array.IndexOf(m_hitAreas, hit.m_hitCollider));

    private void RPC_Hit(long sender, HitData hit, int index) => m_parts.Damage(index, hit.m_damage.m_pickaxe, m_drops);
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome }

    public Heightmap.Biome m_biome = Heightmap.Biome.Meadows;
    public float m_growRadius = 0.5f;
    public bool m_needCultivatedGround;
    public bool m_tolerateHeat;
    public bool m_tolerateCold;

    /// <summary>
    /// Only the biome is checked in this stub, so NoSun and NotEnoughSpace never result, while the
    /// game's Plant also tests for a roof and for room to grow.
    /// </summary>
    public Status GetStatus() => (Heightmap.FindBiome(transform.position) & m_biome) == 0 ? Status.WrongBiome : Status.Healthy;
}

// A ward: inside its radius only its owner may build.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    public long m_owner;

    /// <summary>
    /// flash and wardCheck are ignored in this stub, which refuses any point inside an enabled ward
    /// not owned by the local player, while the game also lets the players a ward admits build
    /// there.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius, bool flash, bool wardCheck) =>
        !FindObjectsOfType<PrivateArea>().Any(a => a.enabled && Vector3.Distance(a.transform.position, point) <= a.m_radius + radius
            && (Player.m_localPlayer == null || a.m_owner != Player.m_localPlayer.GetPlayerID()));
}

public class Location : MonoBehaviour
{
    public bool m_noBuild = true;
    public float m_exteriorRadius = 20f;

    public static bool IsInsideNoBuildLocation(Vector3 point) =>
        FindObjectsOfType<Location>().Any(l => l.m_noBuild && Vector3.Distance(l.transform.position, point) <= l.m_exteriorRadius);
}

public class ShieldGenerator : MonoBehaviour
{
    public float m_radius = 10f;

    public static bool IsInsideShield(Vector3 point) =>
        FindObjectsOfType<ShieldGenerator>().Any(s => s.enabled && Vector3.Distance(s.transform.position, point) <= s.m_radius);
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
}
