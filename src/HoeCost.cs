/*
 * Works out the stone cost of a hoe operation from its radius, step or width, and picks a stamina
 * factor by size index.
 */
using System;

namespace LansaZo.Core
{
    // Расход камней растёт с размером зоны, а не линейно.
    public static class HoeCost
    {
        public const float RaiseBaseRadius = 2f;
        public const float RaiseBaseStep = 0.5f;

        public static int RaiseStones(int baseStones, float radius, float step)
        {
            if (baseStones <= 0) return 0;
            // Cost grows with the square of the radius and linearly with the step, against a base
            // of radius 2 and step 0.5. Base 5 at radius 4 and step 0.5 gives 5·2·2·1 = 20. The
            // tiny epsilon keeps float error such as 20.0000001 from rounding up to 21. A zero
            // size still costs 1.
            double r = Math.Max(radius, 0f) / RaiseBaseRadius;
            double s = Math.Max(step, 0f) / RaiseBaseStep;
            double total = baseStones * r * r * s;
            return Math.Max(1, (int)Math.Ceiling(total - 1e-06));
        }

        /// <summary>
        /// This is log2 3, so each doubling of the width triples the cost: base 4 at width 4 gives
        /// 4·3 = 12.
        /// </summary>
        public static readonly double PaveExponent = Math.Log(3d, 2d);
        public const float PaveBaseWidth = 2f;

        public static int PaveStones(int baseStones, float width)
        {
            if (baseStones <= 0) return 0;
            double r = Math.Max(width, 0.01f) / PaveBaseWidth;
            double total = baseStones * Math.Pow(r, PaveExponent);
            return Math.Max(1, (int)Math.Round(total, MidpointRounding.AwayFromZero));
        }

        // Индекс размера прижимается к длине массива факторов.
        public static float StaminaFactor(float[] factors, int sizeIndex)
        {
            // Null or empty factors mean no scaling.
            if (factors == null || factors.Length == 0) return 1f;
            int index = SizeList.Clamp(sizeIndex, factors.Length);
            return factors[index];
        }
    }
}
