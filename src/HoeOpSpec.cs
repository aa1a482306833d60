/*
 * Turns a hoe operation choice into an immutable value whose identity is its generated name.
 * Alongside it are a mutable set of terrain-edit settings and the per-slot size lists offered to
 * the player. Make clamps raw sizes into the range of the operation's size slot and stores them in
 * whole centimetres. The constructor then keeps the step only for Raise and sharpness only for
 * operations with an edge, so two choices that differ only in ignored fields get the same Name and
 * compare equal.
 */
using System;
using System.Linq;

namespace LansaZo.Core
{
    // Весь выбор мотычного свойства в одном неизменяемом снимке: операция, размер зоны, шаг и заточенность кромки.
    public sealed class HoeOpSpec : IEquatable<HoeOpSpec>
    {
        public readonly HoeOp Op;

        // Размер и шаг хранятся в целых сантиметрах.
        public readonly int SizeCm;
        public readonly int StepCm;

        // Заточка относится только к кромочным операциям.
        public readonly bool Sharp;

        // По имени снимки сравниваются.
        public readonly string Name;

        private HoeOpSpec(HoeOp op, int sizeCm, int stepCm, bool sharp)
        {
            Op = op;
            SizeCm = sizeCm;
            StepCm = op == HoeOp.Raise ? stepCm : 0;
            Sharp = HoeOps.HasEdge(op) && sharp;
            // Name is built from the already normalized fields, which keeps Equals and GetHashCode
            // consistent with each other.
            Name = HoeOps.BuildName(Op, SizeCm, StepCm, Sharp);
        }

        /// <summary>
        /// For example, SizeCm 150 reads back as 1.5.
        /// </summary>
        public float Size { get { return SizeCm / 100f; } }
        public float Step { get { return StepCm / 100f; } }

        public static HoeOpSpec Make(HoeOp op, float size, float step, bool sharp)
        {
            SizeSpec spec = HoeSizes.For(HoeOps.SizeSlotOf(op));
            int sizeCm = HoeOps.ToCm(Clamp(size, spec.Min, spec.Max));
            int stepCm = op == HoeOp.Raise
                ? HoeOps.ToCm(Clamp(step, HoeSizes.RaiseStep.Min, HoeSizes.RaiseStep.Max))
                : 0;
            return new HoeOpSpec(op, sizeCm, stepCm, sharp);
        }

        /// <summary>
        /// Skips the range clamping that Make does, so the centimetre values are taken as given.
        /// Step and sharpness are still normalized by the constructor.
        /// </summary>
        internal static HoeOpSpec FromCm(HoeOp op, int sizeCm, int stepCm, bool sharp)
        {
            return new HoeOpSpec(op, sizeCm, stepCm, sharp);
        }

        private static float Clamp(float v, float min, float max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        public bool Equals(HoeOpSpec other)
        {
            return other != null && other.Name == Name;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as HoeOpSpec);
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode();
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public sealed class HoeTerrainSettings
    {
        public float LevelOffset;

        public bool Level;

        public float LevelRadius;

        public bool Square;

        // Поднималка
        public bool Raise;

        public float RaiseRadius;

        public float RaisePower;

        public float RaiseDelta;

        // Сглаживание
        public bool Smooth;

        public float SmoothRadius;

        public float SmoothPower;

        // Покрытие грунта
        public bool PaintCleared;

        public HoePaint PaintType;

        public float PaintRadius;

        public float PaintStrength;

        public float PaintExp;

        public bool HalfOffset;

        public float SoftInner;

        /// <summary>
        /// Largest radius among the enabled parts, or 0 when none is enabled. A disabled part's
        /// radius is ignored however large it is.
        /// </summary>
        public float Radius
        {
            get
            {
                // Только включённые свойства.
                float r = 0f;
                if (Level && LevelRadius > r) r = LevelRadius;
                if (Raise && RaiseRadius > r) r = RaiseRadius;
                if (Smooth && SmoothRadius > r) r = SmoothRadius;
                if (PaintCleared && PaintRadius > r) r = PaintRadius;
                return r;
            }
        }
    }

    /// <summary>
    /// Holds the selectable values for each size slot. A missing list is replaced by a copy of the
    /// slot's fallback, so editing one instance's array cannot change the fallback or other
    /// instances. A list that is passed in is stored as given.
    /// </summary>
    public sealed class HoeLists
    {
        public readonly float[] Level;
        public readonly float[] RaiseRadius;
        public readonly float[] RaiseStep;
        public readonly float[] PathWidth;
        public readonly float[] PaveWidth;

        public HoeLists(float[] level, float[] raiseRadius, float[] raiseStep, float[] pathWidth, float[] paveWidth)
        {
            Level = NonEmpty(level, HoeSizes.Level);
            RaiseRadius = NonEmpty(raiseRadius, HoeSizes.RaiseRadius);
            RaiseStep = NonEmpty(raiseStep, HoeSizes.RaiseStep);
            PathWidth = NonEmpty(pathWidth, HoeSizes.PathWidth);
            PaveWidth = NonEmpty(paveWidth, HoeSizes.PaveWidth);
        }

        private static float[] NonEmpty(float[] list, SizeSpec spec)
        {
            // null и пустой массив — одно и то же.
            return list == null || list.Length == 0 ? (float[])spec.Fallback.Clone() : list;
        }

        /// <summary>
        /// Any slot not listed here, Level included, maps to the Level list.
        /// </summary>
        public float[] For(SizeSlot slot)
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

        /// <summary>
        /// Every list comes from the fallbacks.
        /// </summary>
        public static readonly HoeLists Default = new HoeLists(null, null, null, null, null);
    }
}
