using System;
using System.Collections.Generic;

namespace QUAVEVIO
{
    // Per-container opt-out. Lives in the chest's own ZDO so it travels with the chest across
    // save and reload, and across machines via ZDO sync. The setter goes through the
    // authority handoff (Handoff.Flag) because the game syncs ZDOs owner->non-owner only.
    internal static class Exclude
    {
        public const string Key = "quavevio_skip";

        /// <summary>
        /// A chest with no ZDO reads as not excluded.
        /// </summary>
        public static bool IsExcluded(Container c) => (Writeback.Zdo(c)?.GetInt(Key, 0) ?? 0) != 0;

        public static void Toggle(Container c, Action then = null)
        {
            // The flip reads the value only once this client owns the ZDO, so it acts on the
            // owner's current state.
            Handoff.Flag(c, zdo => zdo.Set(Key, zdo.GetInt(Key, 0) == 0 ? 1 : 0), then);
        }

        // Set one state on every chest in the batch.
        public static void Set(List<Container> chests, bool excluded, Action then = null)
        {
            Handoff.Flags(chests, zdo => zdo.Set(Key, excluded ? 1 : 0), then);
        }

        public static string NameOf(Container c)
        {
            if (c == null) return Txt.T("quavevio_container");
            var zdo = Writeback.Zdo(c);
            string text = zdo?.GetString(ZDOVars.s_text);
            // A sign text that is only whitespace falls back to the chest's own name.
            if (!string.IsNullOrEmpty(text) && text.Trim().Length > 0)
                return text.Trim();
            string raw = string.IsNullOrEmpty(c.m_name) ? c.name : c.m_name;
            // Localized only when the localization instance exists; otherwise the raw name is
            // returned.
            return Localization.instance != null ? Localization.instance.Localize(raw) : raw;
        }
    }
}
