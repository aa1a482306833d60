/*
 * Keeps the hoe's shared HoeState in line with what the local player is holding and reports
 * changes as top-left messages. Tick runs repeatedly. It drops the height lock and the fill-cost
 * estimate when the hoe is put away or no player exists, and it moves the active wheel slot to one
 * that belongs to the selected operation. CycleMode switches a mode that depends on the operation.
 * AfterSizeStep builds the cost suffix shown after a size change.
 */
using UnityEngine;
using LansaZo.Core;

namespace LansaZo
{
    /// <summary>Состояние мотыги: сброс фиксации высоты, слот колеса и режимы.</summary>
    internal static class HoeControl
    {
        internal static void Tick()
        {
            HoeState state = ToolState.Hoe;
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                // With no player the lock is cleared silently, because there is nobody to show a
                // message to.
                if (state.HeightLocked) state.ResetHeight();
                HoeFillCost.Clear();
                return;
            }
            if (ToolInput.HeldKind() != ToolKind.Hoe)
            {
                HoeFillCost.Clear();
                if (state.HeightLocked)
                {
                    state.ResetHeight();
                    Say("Мотыга: фиксация высоты сброшена");
                }
                return;
            }

            // После смены операции активный слот может принадлежать прежней — берём слот размера текущей.
            HoeVariant variant = HoePieces.SelectedVariant(player);
            if (variant != null && !HoeOps.SlotBelongsTo(state.ActiveSlot, variant.Spec.Op))
                state.ActiveSlot = HoeOps.SizeSlotOf(variant.Spec.Op);
            // Без выравнивания стоимость насыпи не считается.
            if (variant == null || !variant.Levels) HoeFillCost.Clear();
        }

        internal static void CycleMode()
        {
            HoeState state = ToolState.Hoe;
            HoeVariant variant = HoePieces.SelectedVariant(Player.m_localPlayer);
            // With nothing selected, the Level operation is assumed, and it then goes through the
            // same edge check as any other operation.
            HoeOp op = variant != null ? variant.Spec.Op : HoeOp.Level;
            if (HoeOps.HasEdge(op))
            {
                // Обновляем выбор, чтобы описание сразу отражало новый режим.
                bool edge = state.CycleMode(true);
                HoePieces.OnSelectionChanged();
                Say("Мотыга: чёткий край " + ToolTexts.OnOff(edge));
            }
            else if (op == HoeOp.Raise)
            {
                // For Raise, the mode key switches which value the scroll wheel changes: radius or
                // step.
                state.ActiveSlot = state.ActiveSlot == SizeSlot.RaiseRadius
                    ? SizeSlot.RaiseStep : SizeSlot.RaiseRadius;
                Say("Мотыга: колесо листает " + ToolTexts.SlotName(state.ActiveSlot));
            }
            else
            {
                Say("Мотыга: у операции «" + HoeOps.MenuName(op) + "» нет режимов");
            }
        }

        /// <summary>Сообщение о стоимости строительства после шага размера.</summary>
        internal static string AfterSizeStep()
        {
            HoePieces.OnSelectionChanged();
            HoeVariant variant = HoePieces.SelectedVariant(Player.m_localPlayer);
            // An empty string means no suffix is appended.
            if (variant == null) return "";

            int cost = HoeOps.Stones(variant.Spec, ToolConfig.RaiseStoneBase.Value, ToolConfig.PaveStoneBase.Value);
            bool fill = variant.Levels && ToolConfig.RaiseStoneBase.Value > 0;
            // An operation that costs no stone still mentions fill when levelling is charged. For
            // a stone-costing operation with cost 3 and levelling charged, the result is ",
            // камней: 3 + насыпь по объёму".
            if (!HoeOps.CostsStone(variant.Spec.Op))
                return fill ? ", насыпь — камень по объёму" : "";
            string flat = cost > 0 ? ", камней: " + cost : ", бесплатно";
            return fill ? flat + " + насыпь по объёму" : flat;
        }

        internal static void Say(string text)
        {
            // Shows nothing when there is no local player.
            Player.m_localPlayer?.Message(MessageHud.MessageType.TopLeft, text);
        }
    }
}
