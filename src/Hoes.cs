/*
 * Builds and tracks the hoe's terrain-operation pieces. On the first Apply, Init finds the vanilla
 * hoe piece table, the Stone item and one base prefab per operation, then clones the table under
 * an inactive holder object. Apply clones a base prefab for each size combination not yet built,
 * rewrites its TerrainOp settings, menu text, stone cost and ghost scale, and indexes the variant
 * by name, by prefab and by a settings key. RefreshTable puts one variant per menu slot into the
 * cloned table, and RefreshPlayer pushes that change into the local player's build mode. Variants
 * are also added to ObjectDB's terrain-op lists whenever items are registered.
 */
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using LansaZo.Core;
using UnityEngine;

namespace LansaZo
{
    /// <summary>
    /// Per-combination record filled by Create: the cloned prefab with its TerrainOp and Piece, the
    /// spec it came from, the soft inner radius read by the soft-level patch (0 means no soft
    /// edge), the level shape from HoeOps.LevelShape, and the stone cost from config before any
    /// later change through SetStones.
    /// </summary>
    sealed class HoeVariant
    {
        internal HoeOpSpec Spec;
        internal GameObject Prefab;
        internal TerrainOp Op;
        internal Piece Piece;
        internal float SoftInner;
        internal bool Levels;
        internal float LevelInner;
        internal float LevelOuter;
        internal int BaseStones;
    }

    static class HoePieces
    {
        const string TableName = "_ElralixHoePieceTable";

        /// <summary>
        /// Apply reuses any name already here instead of cloning again, and nothing removes
        /// entries, so prefabs from earlier size lists stay registered.
        /// </summary>
        static readonly Dictionary<string, HoeVariant> ByName =
            new Dictionary<string, HoeVariant>();
        static readonly Dictionary<GameObject, HoeVariant> ByPrefab =
            new Dictionary<GameObject, HoeVariant>();
        /// <summary>
        /// Keyed by SettingsKey; two variants with equal level, level radius, smooth and paint type
        /// share a key, and the one created later wins.
        /// </summary>
        static readonly Dictionary<string, HoeVariant> BySettings =
            new Dictionary<string, HoeVariant>();
        /// <summary>
        /// One base prefab per operation; Init fails unless every menu operation got one.
        /// </summary>
        static readonly Dictionary<HoeOp, GameObject> Bases =
            new Dictionary<HoeOp, GameObject>();
        /// <summary>
        /// Base names whose ghost-scaling summary was already logged, so each base logs once.
        /// </summary>
        static readonly HashSet<string> VisualLogged = new HashSet<string>();

        static GameObject _holder;
        static PieceTable _table;
        static PieceTable _vanillaTable;
        static ItemDrop _stone;
        /// <summary>
        /// After the first attempt Init returns the stored outcome; a failed Init is never retried.
        /// </summary>
        static bool _initDone;
        static bool _initFailed;

        static HoeLists _lists = HoeLists.Default;
        /// <summary>
        /// Cloned so the array exposed through StaminaFactors is not the shared fallback array
        /// itself.
        /// </summary>
        static float[] _stamina = (float[])HoeSizes.Stamina.Fallback.Clone();

        /// <summary>
        /// Either reflected method may be null if not found; RefreshPlayer checks before invoking.
        /// </summary>
        static readonly MethodInfo UpdateAvailable =
            AccessTools.Method(typeof(Player), "UpdateAvailablePiecesList");
        static readonly MethodInfo SetPlaceMode =
            AccessTools.Method(typeof(Player), "SetPlaceMode", new[] { typeof(PieceTable) });

        internal static PieceTable Table { get { return _table; } }
        internal static HoeLists Lists { get { return _lists; } }
        internal static float[] StaminaFactors { get { return _stamina; } }

        internal static bool TryGetVariant(GameObject prefab, out HoeVariant variant)
        {
            variant = null;
            return prefab != null && ByPrefab.TryGetValue(prefab, out variant);
        }

        /// <summary>Мягкий внутренний радиус варианта по его настройкам операции.</summary>
        internal static bool TryGetSoft(TerrainOp.Settings settings, out float inner)
        {
            // Returns false with inner 0 for null settings, for settings that match no variant,
            // and for a variant whose SoftInner is not positive.
            HoeVariant v;
            if (settings != null && BySettings.TryGetValue(SettingsKey(settings), out v) && v.SoftInner > 0f)
            {
                inner = v.SoftInner;
                return true;
            }
            inner = 0f;
            return false;
        }

        // Поставленная операция несёт копию настроек префаба: вариант узнаётся по их содержимому.
        static string SettingsKey(TerrainOp.Settings s)
        {
            // Example: levelling on, level radius 4, smoothing off, dirt paint gives
            // "True/4/False/Dirt".
            return s.m_level + "/" + s.m_levelRadius + "/" + s.m_smooth + "/" + s.m_paintType;
        }

        internal static HoeVariant SelectedVariant(Player player)
        {
            // Only the cloned table counts, so with Enabled off (vanilla table) this always
            // returns null.
            if (player == null || _table == null || player.GetBuildTool() != _table) return null;
            var sel = player.GetSelectedPiece();
            HoeVariant v;
            return sel != null && ByPrefab.TryGetValue(sel.gameObject, out v) ? v : null;
        }

        static bool Init()
        {
            if (_initDone || _initFailed) return _initDone;

            var hoe = PrefabManager.Cache.GetPrefab<ItemDrop>("Hoe");
            _vanillaTable = hoe != null ? hoe.m_itemData.m_shared.m_buildPieces : null;
            _stone = PrefabManager.Cache.GetPrefab<ItemDrop>("Stone");
            if (_vanillaTable == null || _stone == null)
            {
                _initFailed = true;
                // The failure is logged once, because later calls return at the first check.
                Plugin.Log.LogError("LansaZo: мотыга — не найдены ванильная таблица Hoe или " +
                    "предмет Stone, операции не созданы.");
                return false;
            }

            // База операций: деталь ванильной таблицы, иначе префаб из кэша Jotunn.
            FindBase(HoeOp.Level, "mud_road_v2");
            // Pave and PaveCover both start from paved_road_v2 but are separate keys, so five keys
            // are filled.
            FindBase(HoeOp.Raise, "raise_v2");
            FindBase(HoeOp.Path, "path_v2");
            FindBase(HoeOp.Pave, "paved_road_v2");
            FindBase(HoeOp.PaveCover, "paved_road_v2");

            // A name that exists neither in the vanilla table nor in the Jotunn cache leaves a key
            // unfilled, and Init then gives up for good.
            if (Bases.Count != HoeOps.MenuOrder.Length)
            {
                _initFailed = true;
                Plugin.Log.LogError("LansaZo: мотыга — нет ванильных деталей mud_road_v2 / " +
                    "raise_v2 / path_v2 / paved_road_v2, операции не созданы.");
                return false;
            }

            _holder = new GameObject("LansaZoHoePrefabs");
            // Children instantiated under an inactive parent stay inactive, so the cloned prefabs
            // never live in the scene; DontDestroyOnLoad keeps them across scene loads.
            _holder.SetActive(false);
            Object.DontDestroyOnLoad(_holder);

            var cloneObj = Object.Instantiate(_vanillaTable.gameObject, _holder.transform, false);
            cloneObj.name = TableName;
            _table = cloneObj.GetComponent<PieceTable>();
            // Replacing the list keeps the clone from sharing or holding the vanilla pieces;
            // RefreshTable fills it.
            _table.m_pieces = new List<GameObject>();

            // Subscribed only here, and Init reaches this line at most once, so each handler is
            // added once.
            ItemManager.OnItemsRegistered += RegisterInObjectDB;
            ItemManager.OnItemsRegisteredFejd += RegisterInObjectDB;
            _initDone = true;
            return true;
        }

        static void FindBase(HoeOp op, string name)
        {
            // A vanilla-table piece is used only if it has both a TerrainOp and a Piece; otherwise
            // the cache prefab is tried with the same check.
            foreach (var p in _vanillaTable.m_pieces)
                if (p != null && p.name == name && p.GetComponent<TerrainOp>() != null &&
                    p.GetComponent<Piece>() != null)
                {
                    Bases[op] = p;
                    return;
                }

            var prefab = PrefabManager.Cache.GetPrefab<GameObject>(name);
            if (prefab != null && prefab.GetComponent<TerrainOp>() != null &&
                prefab.GetComponent<Piece>() != null)
                Bases[op] = prefab;
        }

        /// <summary>Создать недостающие варианты, обновить их пункты меню и выбрать таблицу мотыги
        ///    по Enabled.</summary>
        internal static void Apply(ItemDrop hoe)
        {
            if (hoe == null || !Init()) return;

            // The size lists and stamina factors are reread from config on every call, so later
            // combinations and lookups use the new values.
            _lists = new HoeLists(
                ToolConfig.Sizes(SizeSlot.LevelRadius),
                ToolConfig.Sizes(SizeSlot.RaiseRadius),
                ToolConfig.Sizes(SizeSlot.RaiseStep),
                ToolConfig.Sizes(SizeSlot.PathWidth),
                ToolConfig.Sizes(SizeSlot.PaveWidth));
            _stamina = ToolConfig.Stamina();

            int created = 0;
            var combos = HoeOps.Combinations(_lists);
            foreach (var spec in combos)
            {
                HoeVariant v;
                if (!ByName.TryGetValue(spec.Name, out v))
                {
                    v = Create(spec);
                    if (v == null) continue;
                    created++;
                }
                // Existing variants are not recreated, but their name, description and stone cost
                // are refreshed, so key bindings and stone settings apply to them too.
                UpdatePiece(v);
            }
            // The registration events fire only when items are registered, so a variant created
            // while ObjectDB already exists is added here directly.
            if (ObjectDB.instance != null) RegisterIn(ObjectDB.instance);

            bool menuChanged = RefreshTable();
            var wanted = (ToolConfig.Enabled.Value ? _table : _vanillaTable);
            bool tableChanged = hoe.m_itemData.m_shared.m_buildPieces != wanted;
            hoe.m_itemData.m_shared.m_buildPieces = wanted;

            if (created > 0 || tableChanged)
                Plugin.Log.LogInfo("LansaZo: мотыга — сочетаний " + combos.Count +
                    ", новых префабов " + created + ", всего " + ByName.Count + "; " +
                    (wanted == _table ? "таблица мотыги Ивальди." : "Enabled=false — у мотыги ванильная таблица."));

            // The player is touched only if the hoe's table was swapped or the menu contents
            // changed.
            RefreshPlayer(tableChanged || menuChanged);
        }

        static HoeVariant Create(HoeOpSpec spec)
        {
            GameObject basePrefab;
            // Without a base for the operation the combination is skipped; Apply does not count
            // it.
            if (!Bases.TryGetValue(spec.Op, out basePrefab)) return null;

            var obj = Object.Instantiate(basePrefab, _holder.transform, false);
            obj.name = spec.Name;

            var variant = new HoeVariant
            {
                Spec = spec,
                Prefab = obj,
                Op = obj.GetComponent<TerrainOp>(),
                Piece = obj.GetComponent<Piece>(),
            };
            var ts = HoeOps.Settings(spec);
            WriteSettings(variant.Op.m_settings, ts);
            variant.SoftInner = ts.SoftInner;
            // BySettings is keyed after WriteSettings, so the key matches the settings copy
            // carried by a placed operation.
            variant.Levels = HoeOps.LevelShape(spec, out variant.LevelInner, out variant.LevelOuter);

            // Clearing m_spawnOnPlaced, rotation and the crafting station holds for every variant,
            // whatever the base prefab had.
            variant.Op.m_spawnOnPlaced = null;
            variant.Piece.m_enabled = true;
            variant.Piece.m_canRotate = false;
            variant.Piece.m_craftingStation = null;

            float baseRadius = basePrefab.GetComponent<TerrainOp>().GetRadius();
            // Example: base radius 4 and variant radius 6 scale the ghost by 1.5; a base radius
            // that is not positive leaves the scale at 1.
            ScaleVisual(obj, basePrefab.name, baseRadius > 0f ? ts.Radius / baseRadius : 1f);

            ByName[spec.Name] = variant;
            ByPrefab[obj] = variant;
            BySettings[SettingsKey(variant.Op.m_settings)] = variant;
            return variant;
        }

        static void WriteSettings(TerrainOp.Settings t, HoeTerrainSettings s)
        {
            t.m_levelOffset = s.LevelOffset;
            t.m_level = s.Level;
            t.m_levelRadius = s.LevelRadius;
            t.m_square = s.Square;
            t.m_raise = s.Raise;
            t.m_raiseRadius = s.RaiseRadius;
            t.m_raisePower = s.RaisePower;
            t.m_raiseDelta = s.RaiseDelta;
            t.m_smooth = s.Smooth;
            t.m_smoothRadius = s.SmoothRadius;
            t.m_smoothPower = s.SmoothPower;
            t.m_paintCleared = s.PaintCleared;
            t.m_paintHeightCheck = false;
            t.m_paintType = s.PaintType == HoePaint.Paved ? TerrainModifier.PaintType.Paved
                : TerrainModifier.PaintType.Dirt;
            t.m_paintRadius = s.PaintRadius;
            t.m_paintStrength = s.PaintStrength;
            t.m_paintExp = s.PaintExp;
            t.m_halfOffset = s.HalfOffset;
            t.m_rotation = false;
        }

        static void UpdatePiece(HoeVariant v)
        {
            var p = v.Piece;
            p.m_name = HoeOps.MenuName(v.Spec.Op);
            // The description includes the current key names, so it changes whenever those key
            // settings change and Apply runs again.
            p.m_description = HoeOps.Description(v.Spec,
                KeyName(ToolConfig.SizeModifier.Value), KeyName(ToolConfig.ModeKey.Value),
                KeyName(ToolConfig.ResetKey.Value));

            v.BaseStones = HoeOps.Stones(v.Spec, ToolConfig.RaiseStoneBase.Value,
                                         ToolConfig.PaveStoneBase.Value);
            SetStones(v, v.BaseStones);
        }

        /// <summary>
        /// Stones 0 gives an empty requirement list; any other count gives a single non-recoverable
        /// Stone requirement.
        /// </summary>
        internal static void SetStones(HoeVariant v, int stones)
        {
            var piece = v.Piece;
            var req = piece.m_resources;
            // The array is replaced only when its contents differ: with stones 3, an existing
            // single Stone x3 entry is kept, while Stone x2 or an extra entry is replaced.
            bool same = stones == 0
                ? (req == null || req.Length == 0)
                : (req != null && req.Length == 1 && req[0].m_resItem == _stone &&
                   req[0].m_amount == stones);
            if (!same)
                piece.m_resources = stones == 0
                    ? new Piece.Requirement[0]
                    : new[] { new Piece.Requirement { m_resItem = _stone, m_amount = stones, m_recover = false } };
        }

        static string KeyName(KeyCode key)
        {
            return key.ToString();
        }

        internal static bool RefreshTable()
        {
            if (_table == null) return false;

            var sharp = ToolState.SharpEdge;
            var pieces = _table.m_pieces;
            bool changed = pieces.Count != HoeOps.MenuOrder.Length;
            if (changed)
            {
                pieces.Clear();
                for (int i = 0; i < HoeOps.MenuOrder.Length; i++) pieces.Add(null);
            }

            for (int i = 0; i < HoeOps.MenuOrder.Length; i++)
            {
                var spec = HoeOps.Select(HoeOps.MenuOrder[i], _lists, ToolState.Hoe.Sizes, sharp);
                HoeVariant v;
                // A slot with no variant for the chosen spec stays null and is removed below; the
                // shorter list then fails the count check on the next call, so it is rebuilt and
                // reported as changed again.
                if (!ByName.TryGetValue(spec.Name, out v)) continue;
                if (pieces[i] != v.Prefab)
                {
                    pieces[i] = v.Prefab;
                    changed = true;
                }
            }

            if (pieces.Contains(null)) pieces.RemoveAll(p => p == null);
            return changed;
        }

        internal static void OnSelectionChanged()
        {
            if (RefreshTable()) RefreshPlayer(true);
        }

        static void RefreshPlayer(bool changed)
        {
            var player = Player.m_localPlayer;
            if (!changed || player == null || _table == null) return;

            var tool = player.RightItem;
            if (ToolItems.KindOf(tool) != ToolKind.Hoe) return;

            var prefab = tool.m_shared.m_buildPieces;
            if (player.GetBuildTool() != prefab)
            {
                SetPlaceMode?.Invoke(player, new object[] { prefab });
                return;
            }

            if (prefab == _table && UpdateAvailable != null)
                UpdateAvailable.Invoke(player, null);
        }

        static void RegisterInObjectDB()
        {
            if (ObjectDB.instance != null) RegisterIn(ObjectDB.instance);
        }

        static void RegisterIn(ObjectDB db)
        {
            // The op is added to the list once, while the hash entry for the spec name is
            // overwritten on each call.
            foreach (var v in ByName.Values)
            {
                if (!db.m_terrainOps.Contains(v.Op)) db.m_terrainOps.Add(v.Op);
                db.m_terrainOpsByHash[v.Spec.Name.GetStableHashCode()] = v.Op;
            }
        }

        static void ScaleVisual(GameObject prefab, string baseName, float factor)
        {
            int circles = 0, projectors = 0, meshes = 0;
            if (Mathf.Abs(factor - 1f) > 0.001f)
            {
                foreach (var cp in prefab.GetComponentsInChildren<CircleProjector>(true))
                {
                    cp.m_radius *= factor;
                    // Segment counts only grow: 32 segments at factor 1.5 become 48, at factor 0.5
                    // they stay 32.
                    cp.m_nrOfSegments = Mathf.Max(cp.m_nrOfSegments,
                        Mathf.CeilToInt(cp.m_nrOfSegments * factor));
                    circles++;
                }

                foreach (var p in prefab.GetComponentsInChildren<Projector>(true))
                {
                    p.orthographicSize *= factor;
                    projectors++;
                }

                var done = new HashSet<Transform>();
                foreach (var r in prefab.GetComponentsInChildren<MeshRenderer>(true))
                {
                    var t = r.transform;
                    // The root and any mesh under a CircleProjector are skipped. Only x and z are
                    // scaled, so height is kept, and each transform is scaled at most once even
                    // with several renderers.
                    if (t == prefab.transform || t.GetComponentInParent<CircleProjector>() != null) continue;
                    if (!done.Add(t)) continue;
                    var s = t.localScale;
                    t.localScale = new Vector3(s.x * factor, s.y, s.z * factor);
                    meshes++;
                }
            }

            if (VisualLogged.Add(baseName))
                Plugin.Log.LogInfo(string.Format(
                    "LansaZo: призрак на основе {0} — CircleProjector {1}, Projector {2}, сеток {3} (масштаб {4:0.##}).",
                    baseName, circles, projectors, meshes, factor));
        }
    }
}
