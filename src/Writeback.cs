using System;

namespace QUAVEVIO
{
    // The one place that turns a chest into its network state. A ZDO syncs from its owner only,
    // so a chest is read and written here only while this machine owns it: Claim first, edit
    // the inventory, then Commit, so what was written is what the others receive.
    internal static class Writeback
    {
        // The game keeps its container's load and save to itself.
        private static readonly Action<Container> Load = GameCode.Method<Action<Container>>(typeof(Container), "Load");
        private static readonly Action<Container> Save = GameCode.Method<Action<Container>>(typeof(Container), "Save");

        // A chest's view may sit on a parent, as on a cart.
        public static ZNetView View(Container c)
        {
            ZNetView view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            return view != null && view.IsValid() ? view : null;
        }

        public static ZDO Zdo(Container c)
        {
            ZNetView view = View(c);
            return view != null ? view.GetZDO() : null;
        }

        public static bool Mine(Container c)
        {
            ZNetView view = View(c);
            return view != null && view.IsOwner();
        }

        public static bool InUse(Container c) => c != null && c.IsInUse();

        // The inventory is read again from the ZDO, so the edit starts from what the last owner
        // wrote and not from what this machine last saw.
        public static bool Claim(Container c)
        {
            if (!Mine(c) || InUse(c)) return false;
            if (Load != null) Load(c);
            return true;
        }

        public static void Commit(Container c)
        {
            if (Save != null && Mine(c)) Save(c);
        }

        // Stacks edited in place raise no event of their own, so weight, screen and saving are
        // told here.
        public static void Changed(Inventory inv)
        {
            if (inv != null) inv.Changed();
        }
    }
}
