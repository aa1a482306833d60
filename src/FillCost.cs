/*
 * Estimates how many stones filling the ground under the hoe ghost would need and adds them to the
 * selected variant's shown cost. Update recomputes at most once per Interval seconds, unless it is
 * forced or the variant changes. Clear puts the variant back to its base cost. Volume and Sample
 * share static state: the heightmap list, the grid centre and the cell size. Because of this,
 * Sample gives correct results only while HoeVolume.Raise is running inside Volume.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using LansaZo.Core;

namespace LansaZo
{
    /// <summary>
    /// Считает камень на насыпь под фантомом мотыги по высотам ландшафта.
    /// </summary>
    internal static class HoeFillCost
    {
        internal const float Interval = 0.2f;

        /// <summary>Текущая стоимость насыпи в камнях.</summary>
        internal static int Fill => _variant == null ? 0 : _fill;

        /// <summary>
        /// Accessor for the heightmap's private build data, which holds the base heights used as
        /// the raise cap.
        /// </summary>
        private static readonly AccessTools.FieldRef<Heightmap, HeightmapBuilder.HMBuildData> BuildData =
            AccessTools.FieldRefAccess<Heightmap, HeightmapBuilder.HMBuildData>("m_buildData");
        private static readonly List<Heightmap> Maps = new List<Heightmap>();
        /// <summary>
        /// Created once, so every Volume call reuses the same delegate.
        /// </summary>
        private static readonly HoeVolume.HeightSample Sampler = Sample;
        private static HoeVariant _variant;
        private static int _fill;
        /// <summary>
        /// A time far in the past makes the next Update recompute no matter what Interval is.
        /// </summary>
        private static float _time = -1000f;
        private static float _cx, _cz, _scale = 1f;

        /// Пересчёт не чаще раза в Interval, кроме принудительного.
        internal static void Update(Player player, HoeVariant v, Vector3 ghostPos, bool force)
        {
            if (v == null || !v.Levels) { Clear(); return; }

            float now = Time.time;
            // A different variant first gets the old one's base cost restored, then forces a
            // recompute.
            if (v != _variant) { Clear(); _variant = v; force = true; }
            if (!force && now - _time < Interval) return;
            _time = now;

            int baseStones = v.BaseStones;
            int perLevel = ToolConfig.RaiseStoneBase.Value;
            // A RaiseStoneBase of 0 or less means the fill is free.
            _fill = perLevel > 0 ? HoeVolume.Stones(perLevel, Volume(v, ghostPos)) : 0;
            // The shown price is base plus fill; for example, base 4 and fill 7 give 11.
            HoePieces.SetStones(v, baseStones + _fill);
        }

        /// <summary>Возвращает варианту базовую стоимость.</summary>
        internal static void Clear()
        {
            if (_variant != null)
            {
                HoePieces.SetStones(_variant, _variant.BaseStones);
                _variant = null;
            }
            _fill = 0;
            _time = -1000f;
        }

        /// Объём насыпи в пределах внешнего кольца.
        private static float Volume(HoeVariant v, Vector3 pos)
        {
            Vector3 point = pos + Vector3.up * v.Op.m_settings.m_levelOffset;
            Maps.Clear();
            // The search radius is one metre beyond the outer ring, so heightmaps that overlap the
            // ring's edge are also found.
            Heightmap.FindHeightmap(point, v.LevelOuter + 1f, Maps);
            if (Maps.Count == 0) return 0f;

            Heightmap hm = Maps[0];
            // Размер клетки берётся у карты, а не считается равным 1 м.
            _scale = hm.m_scale > 0f ? hm.m_scale : 1f;
            hm.WorldToVertex(point, out int x, out int z);
            // Центр привязан к вершине сетки.
            Vector3 hmPos = hm.transform.position;
            // Centres on the vertex. With width 64, scale 1, the map at x=100 and vertex x=40, the
            // result is _cx = 100 + (40−32)·1 = 108.
            int half = hm.m_width / 2;
            _cx = hmPos.x + (x - half) * _scale;
            _cz = hmPos.z + (z - half) * _scale;
            // The radii become vertex counts by dividing by the cell size, and the cell area is
            // passed as scale squared.
            return HoeVolume.Raise(point.y, v.LevelInner / _scale, v.LevelOuter / _scale, _scale, _scale * _scale, Sampler);
        }

        /// Высота вершины со смещением (dx, dz) от центра и предел подъёма над исходной высотой.
        private static bool Sample(int dx, int dz, out float height, out float maxHeight)
        {
            height = 0f;
            maxHeight = float.MaxValue;
            Vector3 world = new Vector3(_cx + dx * _scale, 0f, _cz + dz * _scale);
            for (int i = 0; i < Maps.Count; i++)
            {
                Heightmap hm = Maps[i];
                if (hm == null) continue;
                hm.WorldToVertex(world, out int x, out int z);
                // Each side of the vertex grid is one longer than the width in cells.
                int verts = hm.m_width + 1;
                if (x < 0 || z < 0 || x >= verts || z >= verts) continue;
                float my = hm.transform.position.y;
                height = hm.GetHeight(x, z) + my;
                HeightmapBuilder.HMBuildData data = BuildData(hm);
                List<float> built = data != null ? data.m_baseHeights : null;
                int center = z * verts + x;
                // The cap applies only when the base-height list matches the grid size; otherwise
                // maxHeight stays at float.MaxValue and there is no cap.
                if (built != null && built.Count == verts * verts)
                    maxHeight = built[center] + my + SoftLevel.MaxDelta;
                return true;
            }
            // False means none of the found heightmaps covers this vertex.
            return false;
        }
    }
}
