/*
 * Publishes a packed int on the local player's own ZDO. It records whether the tool is enabled and
 * an axe is held, and whether uproot mode is on. The peer that owns a tree can then read these
 * flags from the hit's attacker id. Tick must be called repeatedly, and it writes only when the
 * packed value differs from the last one written.
 */
using LansaZo.Core;

namespace LansaZo
{
    /// <summary>
    /// Флаги выбранного инструмента пишутся в ZDO игрока: владелец дерева читает их при ударе.
    /// </summary>
    internal static class AxeFlagsSync
    {
        internal static readonly int Key = "lansazo_axe".GetStableHashCode();

        private static Player _player;
        private static ZNetView _nview;
        private static bool _known;
        private static int _written;

        internal static void Tick()
        {
            Player local = Player.m_localPlayer;
            if (local == null) { _player = null; return; }
            // A different local player object resets the cache, so the stored value is read again
            // from the new ZDO before any comparison.
            if (local != _player)
            {
                _player = local;
                _nview = local.GetComponent<ZNetView>();
                _known = false;
            }
            ZDO zdo = _nview != null ? _nview.GetZDO() : null;
            // Writing is skipped until this peer owns the ZDO, and _known stays false until then.
            if (zdo == null || !_nview.IsOwner()) return;
            if (!_known)
            {
                _known = true;
                _written = zdo.GetInt(Key, 0);
            }
            int flags = AxeFlagBits.Pack(ToolConfig.Enabled.Value && ToolInput.HeldKind() == ToolKind.Axe, ToolState.UprootNow);
            if (flags == _written) return;
            zdo.Set(Key, flags);
            _written = flags;
        }

        internal static int Read(ZDOID attacker)
        {
            // An unset attacker, a missing ZDO manager or an unknown ZDO all read as 0, meaning no
            // flags.
            if (attacker.IsNone() || ZDOMan.instance == null) return 0;
            ZDO zdo = ZDOMan.instance.GetZDO(attacker);
            return zdo != null ? zdo.GetInt(Key, 0) : 0;
        }
    }
}
