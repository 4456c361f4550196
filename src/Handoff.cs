using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QUAVEVIO
{
    // One authority check for the whole mod, runnable from whichever client asks.
    // Nothing any client holds about a chest is believed until its owner confirms it:
    // a ZDO syncs from the owner only, so every peer disagrees until the owner speaks.
    internal static class Handoff
    {
        // The cart a container rides on, if any.
        private static readonly FieldInfo WagonField = GameCode.Field(typeof(Container), "m_wagon");

        private const string Request = "QUAVEVIO_ReqChest";
        private const string Reply = "QUAVEVIO_ChestReply";
        /// <summary>
        /// Seconds of unscaled time, so a changed time scale neither stalls nor hurries the
        /// deadline.
        /// </summary>
        private const float Timeout = 2f;

        private class Op
        {
            public Action<List<Container>> Then;
            public float Deadline;
            public Player By;      // gone means the player left mid-handoff: drop, never fire
            public readonly List<Container> Asked = new List<Container>();
            public readonly List<Container> Granted = new List<Container>();
            public readonly List<Container> Ready = new List<Container>();
        }
        private static readonly List<Op> Ops = new List<Op>();

        public static void Register(Container c)
        {
            ZNetView view = c != null ? c.GetComponentInParent<ZNetView>() : null;
            if (view == null || view.GetZDO() == null) return;
            try
            {
                // The handlers capture `c`, so each reply is matched to the chest whose view
                // received it.
                view.Register<long>(Request, (sender, playerId) => OnRequest(c, sender, playerId));
                view.Register<bool>(Reply, (sender, granted) => OnReply(c, granted));
            }
            catch (Exception e)
            {
                QUAVEVIOPlugin.Log.LogWarning($"chest handoff not registered on {c.name}: {e.Message}");
            }
        }

        // Run `then` when `chests` are all either owned here or granted here. By default the
        // request is made for the local player, whose playerId is what the owner checks
        // private-chest permission against; foreign services pass forLocalPlayer = false.
        public static void With(List<Container> chests, Action<List<Container>> then, bool forLocalPlayer = true)
        {
            Player local = Player.m_localPlayer;
            var op = new Op
            {
                Then = then,
                Deadline = Time.unscaledTime + Timeout,
                By = forLocalPlayer ? local : null
            };
            // With no local player the owner is asked for player id 0.
            long playerId = local != null ? local.GetPlayerID() : 0L;

            if (chests != null)
            {
                foreach (Container c in chests)
                {
                    ZNetView view = Writeback.View(c);
                    // A chest listed twice is handled once.
                    if (view == null || op.Ready.Contains(c) || op.Asked.Contains(c)) continue;
                    if (Writeback.InUse(c)) continue;       // an open panel is not yours to write
                    // A chest nobody owns is dropped from the batch, not asked.
                    if (!view.GetZDO().HasOwner()) continue;    // no owner to ask

                    // Already owned here: ready at once, with no round trip.
                    if (view.IsOwner()) op.Ready.Add(c);
                    else
                    {
                        op.Asked.Add(c);
                        view.InvokeRPC(Request, playerId);
                    }
                }
            }

            // With nothing to ask, `then` runs before With returns.
            if (op.Asked.Count == 0) Finish(op);
            else Ops.Add(op);
        }

        // Toggle/set a flag on every chest in the batch after the owners agree.
        public static void Flag(Container c, Action<ZDO> set, Action then)
        {
            var one = new List<Container>();
            one.Add(c);
            Flags(one, set, then);
        }

        public static void Flags(List<Container> chests, Action<ZDO> set, Action then)
        {
            With(chests, ours =>
            {
                foreach (Container c in ours)
                {
                    ZNetView view = Writeback.View(c);
                    if (view != null) set(view.GetZDO());
                }
                if (then != null) then();
            });
        }

        // Owner side: grant only when the chest is free. It must take the ZDO across before it
        // says yes, so the requester owns the chest by the time the grant arrives.
        private static void OnRequest(Container c, long sender, long playerId)
        {
            ZNetView view = Writeback.View(c);
            if (view == null || !view.IsOwner()) return;

            // An open panel or a cart in use keeps the chest here.
            bool busy = Writeback.InUse(c) || WagonInUse(c);
            // The private-chest check runs only when the chest is not already busy. A sender with
            // no player loaded here is checked as id 0.
            if (!busy) busy = QUAVEVIOPlugin.RespectPrivateChests.Value && !Indexer.CheckAccess(c, PlayerOf(sender));

            if (busy) { view.InvokeRPC(sender, Reply, false); return; }     // busy / Private

            ZDO zdo = view.GetZDO();
            // The current ZDO is sent before ownership moves, so the requester takes over
            // up-to-date contents.
            ZDOMan.instance.ForceSendZDO(sender, zdo.m_uid);
            zdo.SetOwner(sender);
            // The grant is sent only after SetOwner.
            view.InvokeRPC(sender, Reply, true);
        }

        // The player id of the character the sending peer owns, or 0 when none is loaded here.
        private static long PlayerOf(long sender)
        {
            foreach (Player p in Player.GetAllPlayers())
            {
                ZNetView nv = p != null ? p.GetComponent<ZNetView>() : null;
                ZDO zdo = nv != null ? nv.GetZDO() : null;
                if (zdo != null && zdo.GetOwner() == sender) return p.GetPlayerID();
            }
            return 0L;
        }

        // Wagon state read-only: Container.InUse does not cover a cart in use.
        private static bool WagonInUse(Container c)
        {
            Vagon w = WagonField != null ? WagonField.GetValue(c) as Vagon : null;
            return w != null && w.InUse();
        }

        // Requester side: a grant resolves whichever batch asked for the chest.
        private static void OnReply(Container c, bool granted)
        {
            // A chest asked by several batches leaves all of them on one reply. A refusal only
            // removes it, so that batch finishes without it.
            foreach (Op op in Ops)
                if (op.Asked.Remove(c) && granted)
                    op.Granted.Add(c);
        }

        // Retire ops whose player left; finish any whose grants are now in hand or whose
        // deadline passed.
        public static void Tick()
        {
            for (int o = Ops.Count - 1; o >= 0; o--)
            {
                Op op = Ops[o];

                // The cast tells "never set" apart from "set, then destroyed".
                if ((object)op.By != null && op.By == null)     // a destroyed Unity object compares null
                {
                    Ops.RemoveAt(o);
                    continue;
                }

                // ZDO ownership can settle a frame after the reply RPC, so verify each
                // grant rather than trusting it, and keep waiting for ones that have not.
                for (int i = op.Granted.Count - 1; i >= 0; i--)
                {
                    Container c = op.Granted[i];
                    if (c == null) { op.Granted.RemoveAt(i); continue; }
                    ZNetView view = Writeback.View(c);
                    if (view != null && view.IsOwner())
                    {
                        op.Granted.RemoveAt(i);
                        op.Ready.Add(c);
                    }
                }
                // Chests destroyed while waiting stop counting as outstanding.
                op.Asked.RemoveAll(c => c == null);

                // At the deadline the op finishes with only its Ready chests. Anything still asked
                // or not yet owned is left out.
                if ((op.Asked.Count == 0 && op.Granted.Count == 0)
                    || Time.unscaledTime >= op.Deadline)
                {
                    Ops.RemoveAt(o);
                    Finish(op);
                }
            }
        }

        private static void Finish(Op op)
        {
            op.Ready.RemoveAll(c => c == null);
            // `then` always gets a list, possibly empty. An exception in it is logged and does not
            // break Tick.
            try { op.Then(op.Ready); }
            catch (Exception e) { QUAVEVIOPlugin.Log.LogError($"transfer failed after handoff: {e}"); }
        }
    }

    // Every chest answers handoff requests from the moment it wakes.
    [HarmonyPatch(typeof(Container), "Awake")]
    internal static class Patch_Container_Awake
    {
        /// <summary>
        /// Registering on Awake means every loaded chest can answer a request.
        /// </summary>
        private static void Postfix(Container __instance)
        {
            Handoff.Register(__instance);
        }
    }
}
