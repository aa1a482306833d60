/*
 * Rules for the hoe's five terrain operations, written over plain numbers and enums. Combinations
 * expands the configured size lists into one HoeOpSpec per distinct name, Select builds the spec
 * for the current wheel indices and edge choice, and Settings turns a spec into the terrain flags,
 * radii and paint to apply. Which size slot an operation uses, whether it has an edge, levels
 * ground or costs stone, and its menu text are all decided per operation by switch helpers, so a
 * new operation needs an entry in each.
 */
using System;
using System.Collections.Generic;

namespace LansaZo.Core
{
    // Операции мотыги; основы — mud_road_v2, raise_v2, path_v2, paved_road_v2 (мощение и покрытие).
    public enum HoeOp
    {
        Level,
        Raise,
        Path,
        Pave,
        PaveCover
    }

    // Покрытие грунта операции: земля или мостовая.
    public enum HoePaint
    {
        Dirt,
        Paved
    }

    // Правила пяти операций: имена, слоты размеров, кромки, цена и ванильные настройки.
    public static class HoeOps
    {
        /// <summary>
        /// Fixes both the menu order and the order of specs produced by Combinations.
        /// </summary>
        public static readonly HoeOp[] MenuOrder = { HoeOp.Level, HoeOp.Raise, HoeOp.Path, HoeOp.Pave, HoeOp.PaveCover };

        // Мягкий край: ровная площадка — эта доля радиуса, дальше переход к нетронутой земле.
        public const float SoftFraction = 0.5f;

        public static string MenuName(HoeOp op)
        {
            switch (op)
            {
                case HoeOp.Raise: return "Поднять";
                case HoeOp.Path: return "Тропинка";
                case HoeOp.Pave: return "Мощение";
                case HoeOp.PaveCover: return "Мощение без выравнивания";
                default: return "Выровнять";
            }
        }

        public static string Description(HoeOpSpec spec, string sizeKey, string modeKey, string resetKey)
        {
            // Example for Raise with size 2 and step 0.5: «Поднять: радиус поднятия 2 м, шаг
            // поднятия 0,5 м. …»; Raise has no edge and does not level, so neither the edge text
            // nor the reset key appears.
            string text = MenuName(spec.Op) + ": " + ToolTexts.SlotName(SizeSlotOf(spec.Op)) + " " + ToolTexts.Meters(spec.Size);
            if (spec.Op == HoeOp.Raise)
            {
                text += ", " + ToolTexts.SlotName(SizeSlot.RaiseStep) + " " + ToolTexts.Meters(spec.Step);
            }
            if (HasEdge(spec.Op))
            {
                text += spec.Sharp ? ", чёткий край" : ", мягкий край";
            }
            text += ". " + sizeKey + " + колесо — размер, " + modeKey + " — режим";
            if (LevelsGround(spec.Op))
            {
                text += ", " + resetKey + " — сброс высоты";
            }
            return text + ".";
        }

        // Имя префаба: одно на сочетание, не меняется между запусками.
        public static string BuildName(HoeOp op, int sizeCm, int stepCm, bool sharp)
        {
            // Example: Raise 200 cm step 50 ends in _Raise_200_50, soft Level 400 cm ends in
            // _Level_400_soft; only Raise adds the step and only Level and Pave add the edge.
            string name = "ElralixHoe_" + op + "_" + sizeCm;
            if (op == HoeOp.Raise)
            {
                name += "_" + stepCm;
            }
            if (HasEdge(op))
            {
                name += sharp ? "_sharp" : "_soft";
            }
            return name;
        }

        public static int ToCm(float meters)
        {
            // Centimetres rounded half away from zero, e.g. 0.125 m → 13; integer centimetres are
            // what names and StaminaIndex compare.
            return (int)Math.Round(meters * 100.0, MidpointRounding.AwayFromZero);
        }

        public static SizeSlot SizeSlotOf(HoeOp op)
        {
            switch (op)
            {
                case HoeOp.Raise: return SizeSlot.RaiseRadius;
                case HoeOp.Path: return SizeSlot.PathWidth;
                case HoeOp.Pave:
                case HoeOp.PaveCover: return SizeSlot.PaveWidth;
                default: return SizeSlot.LevelRadius;
            }
        }

        // У поднятия колесо листает и радиус, и шаг.
        public static bool SlotBelongsTo(SizeSlot slot, HoeOp op)
        {
            // && binds tighter than ||, so RaiseStep belongs to Raise only.
            return slot == SizeSlotOf(op) || op == HoeOp.Raise && slot == SizeSlot.RaiseStep;
        }

        public static bool HasEdge(HoeOp op)
        {
            return op == HoeOp.Level || op == HoeOp.Pave;
        }

        public static bool LevelsGround(HoeOp op)
        {
            return op == HoeOp.Level || op == HoeOp.Pave;
        }

        public static bool CostsStone(HoeOp op)
        {
            return op == HoeOp.Raise || op == HoeOp.Pave || op == HoeOp.PaveCover;
        }

        // Базовая цена без насыпи.
        public static int Stones(HoeOpSpec spec, int raiseBase, int paveBase)
        {
            // Raise is priced by size and step, both pave operations by width only; Level and Path
            // return 0.
            switch (spec.Op)
            {
                case HoeOp.Raise: return HoeCost.RaiseStones(raiseBase, spec.Size, spec.Step);
                case HoeOp.Pave:
                case HoeOp.PaveCover: return HoeCost.PaveStones(paveBase, spec.Size);
                default: return 0;
            }
        }

        // Радиус операции: у выравнивания размер — радиус, у остальных — ширина.
        private static float RadiusOf(HoeOpSpec spec)
        {
            // Example: Pave width 4 → radius 2; Level or Raise size 4 → radius 4.
            return spec.Op == HoeOp.Level || spec.Op == HoeOp.Raise ? spec.Size : spec.Size / 2f;
        }

        // Форма выравнивания: ровно до inner, переход до outer.
        public static bool LevelShape(HoeOpSpec spec, out float inner, out float outer)
        {
            if (!LevelsGround(spec.Op))
            {
                inner = 0f;
                outer = 0f;
                return false;
            }
            // Sharp makes inner equal outer, so there is no blend ring; soft with radius 4 is flat
            // to 2 and blends from 2 to 4.
            outer = RadiusOf(spec);
            inner = spec.Sharp ? outer : outer * SoftFraction;
            return true;
        }

        /// <summary>
        /// Raise fills only raise fields and returns before the paint step, so it never paints;
        /// Path and PaveCover only paint; Level and Pave level the radius and, when soft, also
        /// smooth it. Paint is Paved for both pave operations and Dirt otherwise.
        /// </summary>
        public static HoeTerrainSettings Settings(HoeOpSpec spec)
        {
            float r = RadiusOf(spec);
            HoeTerrainSettings s = new HoeTerrainSettings();
            switch (spec.Op)
            {
                case HoeOp.Raise:
                    s.Raise = true;
                    s.RaiseRadius = r;
                    s.RaiseDelta = spec.Step;
                    s.RaisePower = 3f;
                    return s;
                case HoeOp.Path:
                case HoeOp.PaveCover:
                    break;
                default:
                    s.Level = true;
                    s.LevelRadius = r;
                    if (!spec.Sharp)
                    {
                        // Мягкий край отличается от чёткого ванильным сглаживанием кольца.
                        s.Smooth = true;
                        s.SmoothRadius = r;
                        s.SmoothPower = 3f;
                        // Writes inner into SoftInner; outer is discarded because it equals r.
                        LevelShape(spec, out s.SoftInner, out _);
                    }
                    break;
            }
            s.PaintCleared = true;
            s.PaintType = spec.Op == HoeOp.Pave || spec.Op == HoeOp.PaveCover ? HoePaint.Paved : HoePaint.Dirt;
            s.PaintRadius = r;
            s.PaintStrength = 1f;
            return s;
        }

        // Все сочетания списков размеров, без повторов.
        public static List<HoeOpSpec> Combinations(HoeLists lists)
        {
            // Operations without a step loop once with step 0, edged ones twice (soft, then
            // sharp); a spec whose Name was already produced is skipped, keeping the first.
            // Example: three Level sizes give six specs.
            List<HoeOpSpec> all = new List<HoeOpSpec>();
            HashSet<string> names = new HashSet<string>();
            foreach (HoeOp op in MenuOrder)
            {
                float[] steps = op == HoeOp.Raise ? lists.RaiseStep : new[] { 0f };
                foreach (float size in lists.For(SizeSlotOf(op)))
                {
                    foreach (float step in steps)
                    {
                        for (int edge = 0; edge < (HasEdge(op) ? 2 : 1); edge++)
                        {
                            HoeOpSpec spec = HoeOpSpec.Make(op, size, step, edge == 1);
                            if (names.Add(spec.Name))
                            {
                                all.Add(spec);
                            }
                        }
                    }
                }
            }
            return all;
        }

        // Сочетание, выбранное сейчас для операции.
        public static HoeOpSpec Select(HoeOp op, HoeLists lists, SizeSelection sizes, bool sharp)
        {
            float[] list = lists.For(SizeSlotOf(op));
            // The step is read for every operation and passed to Make; indices are clamped to the
            // current list lengths, so a list shortened in config is never indexed past its end.
            float step = lists.RaiseStep[sizes.Index(SizeSlot.RaiseStep, lists.RaiseStep.Length)];
            return HoeOpSpec.Make(op, list[sizes.Index(SizeSlotOf(op), list.Length)], step, sharp);
        }

        // Номер размера в его списке — номер множителя выносливости.
        public static int StaminaIndex(HoeOpSpec spec, HoeLists lists)
        {
            // Matches in whole centimetres rather than float equality; a size no longer in the
            // list falls back to index 0.
            float[] list = lists.For(SizeSlotOf(spec.Op));
            for (int i = 0; i < list.Length; i++)
            {
                if (ToCm(list[i]) == spec.SizeCm)
                {
                    return i;
                }
            }
            return 0;
        }
    }
}
