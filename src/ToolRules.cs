/*
 * Rules behind the tools' per-swing decisions, written over plain numbers, strings and enums so
 * they need no game objects. Mode state classes keep the current choice and step it through fixed
 * cycles that skip modes not allowed; helper functions turn a mode plus settings into what a
 * strike does, such as which dig to use, what it costs and which points fall in its radius. The
 * wide-dig radius travels encoded in an operation name and is read back by TryParseDig, and
 * ForesterRule holds the decision Forester acts on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LansaZo.Core
{
    public enum ToolKind
    {
        None,
        Hoe,
        Pickaxe,
        Axe
    }

    // Вид инструмента по имени префаба.
    public static class ToolNames
    {
        /// <summary>
        /// Exact, case-sensitive match; any other name, including null, gives None.
        /// </summary>
        public static ToolKind Kind(string prefab)
        {
            switch (prefab)
            {
                case "ElralixHoe": return ToolKind.Hoe;
                case "ElralixPickaxe": return ToolKind.Pickaxe;
                case "ElralixAxe": return ToolKind.Axe;
                default: return ToolKind.None;
            }
        }
    }

    // Слова для сообщений.
    public static class ToolTexts
    {
        public static string OnOff(bool on)
        {
            return on ? "вкл" : "выкл";
        }

        public static string SlotName(SizeSlot slot)
        {
            switch (slot)
            {
                case SizeSlot.RaiseRadius: return "радиус поднятия";
                case SizeSlot.RaiseStep: return "шаг поднятия";
                case SizeSlot.PathWidth: return "ширина тропинки";
                case SizeSlot.PaveWidth: return "ширина мощения";
                default: return "радиус выравнивания";
            }
        }

        // «2,5 м»: десятичная запятая, до сотых.
        public static string Meters(float meters)
        {
            // Invariant format then dot replaced by comma: 2.5 → "2,5 м", 2 → "2 м", 1.25 → "1,25
            // м".
            return meters.ToString("0.##", CultureInfo.InvariantCulture).Replace('.', ',') + " м";
        }

        public static string PickaxeModeName(PickaxeMode mode)
        {
            switch (mode)
            {
                case PickaxeMode.WideDig: return "широкая копка";
                case PickaxeMode.NoDig: return "без копки";
                default: return "обычная копка";
            }
        }
    }

    public enum PickaxeMode
    {
        Normal,
        WideDig,
        NoDig
    }

    // Обычная копка → широкая (если разрешена) → без копки → обычная.
    public sealed class PickaxeState
    {
        public PickaxeMode Mode { get; private set; }

        /// <summary>
        /// With wide allowed: Normal → WideDig → NoDig → Normal; without it: Normal → NoDig →
        /// Normal, and a held WideDig also moves to NoDig.
        /// </summary>
        public PickaxeMode CycleMode(bool wideAllowed)
        {
            if (Mode == PickaxeMode.Normal && wideAllowed)
            {
                Mode = PickaxeMode.WideDig;
            }
            else
            {
                Mode = Mode == PickaxeMode.NoDig ? PickaxeMode.Normal : PickaxeMode.NoDig;
            }
            return Mode;
        }
    }

    // Режимы топора по кругу: выкл → корчевание → бережный → оба; запрещённые сервером пропускаются.
    public sealed class AxeState
    {
        public bool Uproot { get; private set; }
        public bool Careful { get; private set; }

        public void CycleMode(bool uprootAllowed, bool carefulAllowed)
        {
            // Modes are bits, 1 uproot and 2 careful; state steps mod 4 until no banned bit is
            // set, and state 0 has none, so the loop always ends. Example with careful banned:
            // from 1 the states 2 and 3 are skipped and it lands on 0.
            int banned = (uprootAllowed ? 0 : 1) | (carefulAllowed ? 0 : 2);
            int state = (Uproot ? 1 : 0) | (Careful ? 2 : 0);
            do
            {
                state = (state + 1) % 4;
            }
            while ((state & banned) != 0);
            Uproot = (state & 1) != 0;
            Careful = (state & 2) != 0;
        }
    }

    // Флаги инструмента в ZDO игрока.
    public static class AxeFlagBits
    {
        private const int HoldsAxeBit = 1;
        private const int UprootBit = 2;

        public static int Pack(bool holdsAxe, bool uproot)
        {
            // Example: Pack(true, true) = 3, Pack(false, true) = 2.
            return (holdsAxe ? HoldsAxeBit : 0) | (uproot ? UprootBit : 0);
        }

        public static bool HoldsAxe(int flags)
        {
            return (flags & HoldsAxeBit) != 0;
        }

        public static bool Uproot(int flags)
        {
            return (flags & UprootBit) != 0;
        }
    }

    // Защита от своего ствола: не дольше seconds после удара и не дальше radius от его точки.
    public static class LogGuard
    {
        public static bool IsProtected(float now, float lastHit, float seconds, float distance, float radius)
        {
            // A now earlier than lastHit counts as unprotected. Example with seconds 3 and radius
            // 5: hit at 10, now 12.5, distance 4 → protected; now 13.1 → not.
            return now >= lastHit && now - lastHit <= seconds && distance <= radius;
        }
    }

    public static class FallDirection
    {
        // Единичный вектор от игрока к дереву в плоскости XZ; false, если они совпадают.
        public static bool TryAway(float px, float pz, float tx, float tz, out float ax, out float az)
        {
            float dx = tx - px;
            float dz = tz - pz;
            float len = (float)Math.Sqrt(dx * dx + dz * dz);
            // Closer than 0.0001 counts as the same point, avoiding division by a near-zero
            // length.
            if (len < 1e-4f)
            {
                ax = 0f;
                az = 0f;
                return false;
            }
            ax = dx / len;
            az = dz / len;
            return true;
        }
    }

    public struct P3
    {
        public readonly float X;
        public readonly float Y;
        public readonly float Z;

        public P3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Squared distance; callers compare against radius squared and skip the square root.
        /// </summary>
        public static float DistSq(P3 a, P3 b)
        {
            float dx = a.X - b.X;
            float dy = a.Y - b.Y;
            float dz = a.Z - b.Z;
            return dx * dx + dy * dy + dz * dz;
        }
    }

    public static class AreaSelect
    {
        // Номера точек в радиусе от центра.
        public static void Pick(List<P3> points, P3 center, float radius, List<int> picked)
        {
            // picked holds indices into points and is cleared first so the caller can reuse one
            // list; points exactly on the radius are included.
            picked.Clear();
            for (int i = 0; i < points.Count; i++)
            {
                if (P3.DistSq(points[i], center) <= radius * radius)
                {
                    picked.Add(i);
                }
            }
        }
    }

    // Тяжёлый удар кирки: свой радиус, множитель урона; множитель цены — и выносливости, и износа.
    public static class HeavyStrike
    {
        public static float Radius(bool heavy, float areaRadius, float heavyRadius)
        {
            return heavy ? heavyRadius : areaRadius;
        }

        public static float RockDamageFactor(bool heavy, float factor)
        {
            return heavy ? factor : 1f;
        }

        public static float Stamina(float baseStamina, float costFactor)
        {
            return baseStamina * costFactor;
        }

        // Сверх износа, который игра уже сняла за удар.
        public static float ExtraDurability(float used, float costFactor)
        {
            // Example: used 2, factor 1.5 → 1 extra, so total wear is 3 = 2 × 1.5; with no wear
            // used there is no extra.
            return used > 0f ? used * (costFactor - 1f) : 0f;
        }
    }

    public static class PickupRange
    {
        // Не меньше собственного радиуса подбора игрока.
        public static float Effective(float original, float wanted)
        {
            // Only ever enlarges the range, never shrinks it below the original.
            return Math.Max(original, wanted);
        }
    }

    public enum TerrainAction
    {
        Vanilla,
        Wide,
        None
    }

    // Какую яму копает удар кирки по земле; имя операции широкой копки хранит её радиус.
    public static class PickaxeTerrain
    {
        private const string DigPrefix = "LansaZo_dig_";

        public static TerrainAction For(PickaxeMode mode, float wideDigRadius)
        {
            if (mode == PickaxeMode.NoDig)
            {
                return TerrainAction.None;
            }
            // WideDig with a radius of 0 or less falls back to the vanilla dig.
            return mode == PickaxeMode.WideDig && wideDigRadius > 0f ? TerrainAction.Wide : TerrainAction.Vanilla;
        }

        public static string DigName(float radius)
        {
            // Example: radius 1.5 → the prefix plus "150", which TryParseDig reads back as 1.5;
            // the radius survives only to the centimetre.
            return DigPrefix + HoeOps.ToCm(radius);
        }

        public static bool TryParseDig(string name, out float radius)
        {
            radius = 0f;
            // NumberStyles.None accepts digits only, so a sign, spaces or a decimal point after
            // the prefix make parsing fail.
            if (name == null || !name.StartsWith(DigPrefix, StringComparison.Ordinal)
                || !int.TryParse(name.Substring(DigPrefix.Length), NumberStyles.None, CultureInfo.InvariantCulture, out int cm))
            {
                return false;
            }
            radius = cm / 100f;
            return true;
        }

        // Покрытие ямы — по её радиусу.
        public static float PaintRadius(float radius)
        {
            return radius;
        }
    }

    public enum ForesterAction
    {
        Nothing,
        NeedUproot,
        Plant
    }

    public static class ForesterRule
    {
        // Сажает только при корчевании и с семенем; без корчевания — подсказка.
        public static ForesterAction Decide(bool enabled, bool valid, bool uprooted, int have)
        {
            // The switch, setup and seed checks come before the uproot check, so the hint only
            // reaches a player who could plant.
            if (!enabled || !valid || have <= 0)
            {
                return ForesterAction.Nothing;
            }
            return uprooted ? ForesterAction.Plant : ForesterAction.NeedUproot;
        }
    }
}
