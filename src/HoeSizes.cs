/*
 * Size lists and their allowed ranges for each wheel slot. Each SizeSpec holds a range and a
 * default list, with the default also rendered as comma text for the config; Parse hands a config
 * string to SizeList.TryParse, which keeps up to six in-range numbers or falls back to a copy of
 * the defaults. HoeSizes maps a slot to its spec, and SizeList.Clamp keeps a stored wheel index
 * inside the current list.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LansaZo.Core
{
    // Слот размера, который листает колесо.
    public enum SizeSlot
    {
        LevelRadius,
        RaiseRadius,
        RaiseStep,
        PathWidth,
        PaveWidth
    }

    // Правило одного списка размеров: диапазон, значение по умолчанию и его текст в конфиге.
    public sealed class SizeSpec
    {
        public readonly float Min;
        public readonly float Max;
        public readonly float[] Fallback;
        public readonly string Text;

        public SizeSpec(float min, float max, params float[] fallback)
        {
            Min = min;
            Max = max;
            Fallback = fallback;
            string[] parts = new string[fallback.Length];
            for (int i = 0; i < fallback.Length; i++)
            {
                // Invariant culture writes a dot separator, so defaults 0.25, 0.5, 1 become
                // "0.25,0.5,1", the form TryParse reads back.
                parts[i] = fallback[i].ToString(CultureInfo.InvariantCulture);
            }
            Text = string.Join(",", parts);
        }

        // Неверный список читается со значением по умолчанию.
        public float[] Parse(string text)
        {
            // The bool result is ignored: on failure result already holds the fallback copy.
            SizeList.TryParse(text, Fallback, Min, Max, out float[] result);
            return result;
        }
    }

    // Диапазоны из описаний настроек ToolConfig.Bind.
    public static class HoeSizes
    {
        public static readonly SizeSpec Level = new SizeSpec(1f, 8f, 2f, 4f, 8f);
        public static readonly SizeSpec RaiseRadius = new SizeSpec(1f, 4f, 1f, 2f, 4f);
        public static readonly SizeSpec RaiseStep = new SizeSpec(0.25f, 2f, 0.25f, 0.5f, 1f);
        public static readonly SizeSpec PathWidth = new SizeSpec(0.5f, 6f, 1f, 2f, 4f);
        public static readonly SizeSpec PaveWidth = new SizeSpec(1f, 8f, 2f, 4f, 8f);

        // Множители выносливости: малый, средний, большой.
        public static readonly SizeSpec Stamina = new SizeSpec(0.1f, 10f, 1f, 1.5f, 2f);

        public static SizeSpec For(SizeSlot slot)
        {
            switch (slot)
            {
                case SizeSlot.RaiseRadius: return RaiseRadius;
                case SizeSlot.RaiseStep: return RaiseStep;
                case SizeSlot.PathWidth: return PathWidth;
                case SizeSlot.PaveWidth: return PaveWidth;
                default: return Level;
            }
        }
    }

    public static class SizeList
    {
        public const int MaxCount = 6;

        // Числа через запятую, десятичная точка; вне диапазона и мусор отбрасываются, не больше MaxCount.
        // Ничего не осталось — false и копия значения по умолчанию.
        public static bool TryParse(string text, float[] fallback, float min, float max, out float[] result)
        {
            List<float> values = new List<float>();
            if (text != null)
            {
                foreach (string chunk in text.Split(','))
                {
                    // Checked before parsing the next chunk, so once six values are kept later
                    // valid numbers are ignored. Example with range 1–8: "1, abc, 9, 2" yields [1,
                    // 2].
                    if (values.Count == MaxCount)
                    {
                        break;
                    }
                    if (float.TryParse(chunk.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)
                        && v >= min && v <= max)
                    {
                        values.Add(v);
                    }
                }
            }
            if (values.Count == 0)
            {
                // A copy, so changes to the returned array do not touch the shared Fallback.
                result = (float[])fallback.Clone();
                return false;
            }
            result = values.ToArray();
            return true;
        }

        public static int Clamp(int index, int length)
        {
            // A negative index or empty length gives 0; otherwise the index is capped at the last
            // position, e.g. 5 in a 3-item list → 2.
            return index < 0 || length <= 0 ? 0 : Math.Min(index, length - 1);
        }
    }
}
