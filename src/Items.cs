/*
 * Holds the display names and descriptions of the axe and the hoe. Apply writes the configured
 * durability into the drop's m_shared item data, plus chop damage for the axe. For the hoe, Apply
 * also hands the drop to HoePieces.
 */
using UnityEngine;
using HarmonyLib;

namespace LansaZo
{
    /// <summary>Параметры улучшенных предметов.</summary>
    internal static class AxeItem
    {
        internal const string DisplayName = "Топор Вёлунда";
        internal const string Description = "Топор, который валит лес без остатка: разделывает брёвна разом, роняет деревья от дровосека и умеет корчевать пни. Древесины даёт столько же, сколько обычный.";

        internal static void Apply(ItemDrop drop)
        {
            // A null drop is ignored.
            if (drop == null) return;
            var sh = drop.m_itemData.m_shared;
            sh.m_maxDurability = ToolConfig.Durability.Value;
            sh.m_damages.m_chop = ToolConfig.ChopDamage.Value;
        }
    }

    internal static class HoeItem
    {
        internal const string DisplayName = "Мотыга Ивальди";
        internal const string Description = "Мотыга, выкованная для больших строек: ровняет землю широким кругом и запоминает высоту. Не добывает больше, но экономит часы работы.";

        internal static void Apply(ItemDrop drop)
        {
            if (drop == null) return;
            drop.m_itemData.m_shared.m_maxDurability = ToolConfig.Durability.Value;
            // Besides durability, the hoe gets its pieces set up by HoePieces.
            HoePieces.Apply(drop);
        }
    }
}
