using System;

namespace LansaZo.Core
{
    // Выбор мотыги: номер размера по слоту, кромка и зафиксированная высота.
    public sealed class HoeState
    {
        public SizeSlot ActiveSlot = SizeSlot.LevelRadius;
        public readonly SizeSelection Sizes = new SizeSelection();

        public bool SharpEdge { get; private set; }
        public bool HeightLocked { get; private set; }
        public float LockedHeight { get; private set; }

        public void LockHeight(float y)
        {
            HeightLocked = true;
            LockedHeight = y;
        }

        public void ResetHeight()
        {
            HeightLocked = false;
            LockedHeight = 0f;
        }

        // Переключает чёткий край, если у операции он есть; возвращает действующее значение.
        public bool CycleMode(bool hasEdge)
        {
            if (hasEdge)
            {
                SharpEdge = !SharpEdge;
            }
            return SharpEdge;
        }
    }

    // Номера размеров по слотам; номер прижимается к длине текущего списка.
    public sealed class SizeSelection
    {
        private readonly int[] _index = new int[Enum.GetValues(typeof(SizeSlot)).Length];

        public int Index(SizeSlot slot, int count)
        {
            return SizeList.Clamp(_index[(int)slot], count);
        }

        // Колесо не проворачивает список по кругу: на краях номер стоит.
        public int Step(SizeSlot slot, int delta, int count)
        {
            _index[(int)slot] = SizeList.Clamp(Index(slot, count) + delta, count);
            return _index[(int)slot];
        }
    }

    // Объём насыпи под призраком выравнивания.
    public static class HoeVolume
    {
        // Высота вершины со смещением (dx, dz) от центра и предел подъёма над исходной высотой.
        public delegate bool HeightSample(int dx, int dz, out float height, out float maxHeight);

        // Эталон ставки RaiseStoneBase: радиус 2 м, шаг 0,5 м.
        public const float ReferenceVolume = 6.28f;

        // inner и outer — в вершинах; cellArea — площадь клетки, м².
        public static float Raise(float targetY, float inner, float outer, float cell, float cellArea, HeightSample sample)
        {
            float volume = 0f;
            int r = (int)Math.Ceiling(outer);
            for (int dz = -r; dz <= r; dz++)
            {
                for (int dx = -r; dx <= r; dx++)
                {
                    float d = (float)Math.Sqrt(dx * dx + dz * dz);
                    if (d >= outer && d > inner || !sample(dx, dz, out float height, out float maxHeight))
                    {
                        continue;
                    }
                    float wanted = Math.Min(targetY + (height - targetY) * SoftLevel.Blend(d, inner, outer), maxHeight);
                    if (wanted > height)
                    {
                        volume += (wanted - height) * cellArea;
                    }
                }
            }
            return volume;
        }

        // ceil(base × V / эталон); насыпь меньше четверти эталона бесплатна.
        public static int Stones(int perLevel, float volume)
        {
            if (perLevel <= 0 || volume < ReferenceVolume / 4f)
            {
                return 0;
            }
            return (int)Math.Ceiling(perLevel * volume / ReferenceVolume - 1e-6);
        }
    }

    // Выравнивание с мягким краем по дельтам TerrainComp.
    public static class SoftLevel
    {
        // Игра держит высоту в пределах ±8 м от исходной.
        public const float MaxDelta = 8f;

        // 0 — высота цели, 1 — нетронутая земля; между inner и outer — плавный переход.
        internal static float Blend(float d, float inner, float outer)
        {
            if (d <= inner || outer <= inner)
            {
                return 0f;
            }
            float t = Math.Min((d - inner) / (outer - inner), 1f);
            return t * t * (3f - 2f * t);
        }

        public static void Apply(int verts, int cx, int cz, float height, float inner, float outer, float cell,
            Func<int, int, float> getHeight, float[] levelDelta, float[] smoothDelta, bool[] modified)
        {
            int r = (int)Math.Ceiling(outer);
            for (int z = Math.Max(0, cz - r); z <= Math.Min(verts - 1, cz + r); z++)
            {
                for (int x = Math.Max(0, cx - r); x <= Math.Min(verts - 1, cx + r); x++)
                {
                    float d = (float)Math.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
                    if (d >= outer && d > inner)
                    {
                        continue;
                    }
                    float current = getHeight(x, z);
                    float wanted = height + (current - height) * Blend(d, inner, outer);
                    int i = z * verts + x;
                    float delta = levelDelta[i] + smoothDelta[i] + wanted - current;
                    levelDelta[i] = Math.Max(-MaxDelta, Math.Min(MaxDelta, delta));
                    smoothDelta[i] = 0f;
                    modified[i] = true;
                }
            }
        }
    }
}
