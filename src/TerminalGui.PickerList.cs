using Jotunn.Managers;
using Niflheim.Cores;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

// THE PICKER'S OTHER HALF: WHAT OPENS, FILLS, SCROLLS AND REORDERS
// THE LIST THAT TERMINALGUI.PICKER.CS BUILDS.
namespace QUAVEVIO
{
    internal partial class TerminalGui : MonoBehaviour
    {
        private sealed partial class PickerView
        {
            private static readonly Color RowOn = new Color(0.3f, 0.19f, 0.06f, 0.45f);
            private static readonly Color RowOff = new Color(0f, 0f, 0f, 0.3f);
            private static readonly Color Clear = new Color(0f, 0f, 0f, 0f);
            // A DROPPED ORDER IS SHOWN AS DROPPED FOR THIS LONG, OR UNTIL ITS
            // WRITE COMES BACK, SO THE ROWS DO NOT JUMP BACK WHILE THE CHESTS
            // CHANGE HANDS.
            private const float OrderHold = 3f;
            private const float EdgeEvery = 0.1f;
            // THE GHOST IS HELD BY THE MIDDLE OF ITS GRIP.
            private const float GrabX = 13f;
            private int _inReach;

            public void Show(PickKind kind)
            {
                CancelCarry();
                _order = null;
                _kind = kind;
                _top = 0;
                // A NEW LIST STARTS UNFILTERED; AN OLD SEARCH WOULD HIDE ROWS
                // WITHOUT SAYING WHY.
                _searchField.SetTextWithoutNotify("");
                LayOut(Info.Containers);
                _title.text = Txt.T(Info.Title);
                _hint.text = Txt.T(Info.Hint);
                Root.SetActive(true);
                if (_w._terminal != null) _w._terminal.ShowRing(1f);
                Paint();
            }

            public void Close()
            {
                // A PICKER THAT IS NOT SHOWN HOLDS NOTHING, AND ITS ROOT MAY
                // ALREADY BE GONE WITH THE PANEL.
                if (!Showing) return;
                CancelCarry();
                Root.SetActive(false);
                // THE ROW THAT OWNED THE PEEK IS GONE WITH THE PICKER.
                _w.HidePeek();
            }

            public void Paint()
            {
                if (!Showing) return;
                StorageTerminal t = _w._terminal;
                List<Component> list = List();
                int max = Mathf.Max(0, list.Count - Visible);
                _top = Mathf.Clamp(_top, 0, max);
                PickInfo info = Info;
                Vector3 here = t != null ? t.transform.position : Vector3.zero;
                for (int i = 0; i < Rows.Count; i++)
                {
                    PickRow row = Rows[i];
                    Component c = _top + i < list.Count ? list[_top + i] : null;
                    row.Target = c;
                    row.Root.SetActive(c != null);
                    if (c == null) continue;
                    Machine m = c as Machine;
                    Container chest = c as Container;
                    bool on = Ticked(c);
                    Piece piece = c.GetComponentInParent<Piece>();
                    row.Icon.sprite = m != null ? m.Icon : piece != null ? piece.m_icon : null;
                    row.Icon.enabled = row.Icon.sprite != null;
                    row.Tick.enabled = on;
                    row.Back.color = on ? RowOn : RowOff;
                    row.Label.text = m != null ? m.DisplayName : Exclude.NameOf(chest);
                    row.Label.color = on ? GUIManager.Instance.ValheimBeige : Widgets.Unticked;
                    row.Dist.text = Txt.T("quavevio_metres", Mathf.RoundToInt(Vector3.Distance(here, c.transform.position)));
                    row.Info.text = m != null ? m.Status : Holds(chest);
                    row.Grip.SetActive(info.Containers);
                    row.RoleRoot.SetActive(info.Roles && chest != null);
                    if (info.Roles && chest != null) row.Role.SetValueWithoutNotify((int)Role.Get(chest));
                    // THE HELD ENTRY'S OWN ROW IS THE GAP IT WILL DROP INTO.
                    row.Shadow.SetActive(c == _held);
                }
                _track.gameObject.SetActive(max > 0);
                _scroll.size = Mathf.Clamp01(Visible / (float)Mathf.Max(1, list.Count));
                _scroll.SetValueWithoutNotify(max > 0 ? _top / (float)max : 0f);
                _empty.text = list.Count > 0 ? "" : Txt.T(!info.Containers ? "quavevio_pick_none_machines" : _inReach == 0 ? "quavevio_pick_none_chests" : "quavevio_pick_no_match");
                // HIDING ONLY EVER APPLIES TO CHESTS; THE SETTING SAYS SO.
                _hide.SetActive(info.Containers);
                _hideText.text = Txt.T(QUAVEVIOPlugin.HideUnticked.Value ? "quavevio_pick_show_unticked" : "quavevio_pick_hide_unticked");
                _allText.text = Txt.T(list.Count > 0 && list.TrueForAll(Ticked) ? "quavevio_pick_none" : "quavevio_pick_all");
                _byNameTick.enabled = !_byContents;
                _byContentsTick.enabled = _byContents;
            }

            // TICKS EVERY LISTED ENTRY, OR UNTICKS THEM ALL WHEN THEY ALREADY
            // ARE. ONLY THE ENTRIES THAT CHANGE ARE SENT, SO NO CHEST CHANGES
            // HANDS FOR NOTHING.
            public void All()
            {
                StorageTerminal t = _w._terminal;
                List<Component> list = List();
                if (t == null || _held != null || list.Count == 0) return;
                bool on = !list.TrueForAll(Ticked);
                List<Component> change = list.FindAll(c => Ticked(c) != on);
                if (!Info.Containers)
                {
                    foreach (Component c in change) ((Machine)c).SetFlag(Line.OnKey(t), on);
                    Changed();
                    return;
                }
                List<Container> chests = change.ConvertAll(c => (Container)c);
                if (Info.Mark == LineMark.None) Exclude.Set(chests, !on, Changed);
                else Line.Set(t, chests, Info.Mark, on, Changed);
            }

            // EACH FRAME WHILE A ROW IS CARRIED: THE GHOST FOLLOWS THE POINTER
            // (OR SITS OVER THE PAD'S ROW) AND THE ROW TAKES THE PLACE UNDER IT.
            public void Step()
            {
                if (!Showing || _held == null) return;
                if (_dragging)
                {
                    _ghost.position = _pointer;
                    _ghost.anchoredPosition -= new Vector2(GrabX, 0f);
                    int count = _order.Count;
                    int slot = Under(_pointer);
                    int oldTop = _top;
                    // PAST EITHER END OF THE LIST IT SCROLLS A ROW AT A TIME,
                    // SO A ROW CAN BE CARRIED TO A PLACE NOT YET SHOWN.
                    if (((slot < 0 && _top > 0) || (slot >= Visible && _top + Visible < count)) && Time.unscaledTime >= _nextEdgeScroll)
                    {
                        _top += slot < 0 ? -1 : 1;
                        _nextEdgeScroll = Time.unscaledTime + EdgeEvery;
                    }
                    int shown = Mathf.Min(Visible, count - _top);
                    if (MoveHeld(_top + Mathf.Clamp(slot, 0, shown - 1)) || _top != oldTop) Paint();
                    return;
                }
                // CARRIED BY THE PAD, THE GHOST LIFTS OFF THE HELD ENTRY'S ROW.
                PickRow at = null;
                foreach (PickRow row in Rows)
                    if (row.Root.activeSelf && row.Target == _held) at = row;
                _ghost.gameObject.SetActive(at != null);
                if (at == null) return;
                _ghost.position = at.Root.transform.TransformPoint(new Vector3(0f, -RowH * 0.5f, 0f));
                _ghost.anchoredPosition += new Vector2(10f, 4f);
            }

            public void Scroll(int rows)
            {
                int next = Mathf.Clamp(_top + rows, 0, Mathf.Max(0, List().Count - Visible));
                if (next == _top) return;
                _top = next;
                Paint();
            }

            // PUTS THE CARRIED ROW BACK: THE ORDER IT CAME FROM IS STILL ON
            // THE CHESTS, SO FORGETTING THE WORKING ORDER IS ENOUGH.
            public void CancelCarry()
            {
                if (_held == null) return;
                _held = null;
                _dragging = false;
                _order = null;
                _ghost.gameObject.SetActive(false);
                Paint();
            }

            // FOCUS THAT RUNS OFF THE FIRST OR LAST SHOWN ROW SCROLLS THE
            // LIST UNDER IT INSTEAD; THE ROWS ARE REUSED, SO FOCUS STAYS ON
            // THE SAME ROW OBJECT, NOW SHOWING THE NEXT ENTRY.
            public bool PadEdge(GameObject at, Vector2 dir)
            {
                if (!Showing || at == null || dir.y == 0f) return false;
                int shown = Mathf.Min(Visible, List().Count - _top);
                if (shown <= 0 || !at.transform.IsChildOf(Rows[dir.y > 0f ? 0 : shown - 1].Root.transform)) return false;
                int before = _top;
                Scroll(dir.y > 0f ? -1 : 1);
                return _top != before;
            }

            // WHILE A ROW IS CARRIED THE STICK MOVES IT, AND NOTHING ELSE:
            // FOCUS STAYS ON THE GRIP THAT SETS IT DOWN AGAIN.
            public bool PadSteer(Vector2 dir)
            {
                if (!Carrying) return false;
                if (dir.y != 0f && MoveHeld(_order.IndexOf(_held) + (dir.y < 0f ? 1 : -1)))
                {
                    int at = _order.IndexOf(_held);
                    _top = Mathf.Clamp(_top, at - Visible + 1, at);
                    Paint();
                }
                return true;
            }

            private List<Component> List()
            {
                // A CARRIED ROW IS SHOWN WHERE IT WOULD LAND, SO THE WORKING
                // ORDER IS THE LIST UNTIL IT IS SET DOWN.
                if (_held != null)
                {
                    _order.RemoveAll(c => c == null);
                    return _order;
                }
                StorageTerminal t = _w._terminal;
                List<Component> list = new List<Component>();
                _inReach = 0;
                if (t == null) return list;
                if (!Info.Containers)
                {
                    foreach (Machine m in Machine.InRange(t)) list.Add(m);
                    _inReach = list.Count;
                    return list;
                }
                list = Filtered(Chests(t));
                // ORDERBY IS STABLE, SO CHESTS THE DROP DID NOT KNOW KEEP
                // THEIR PLACES AT THE END.
                if (_order != null && Time.unscaledTime < _orderUntil)
                    list = list.OrderBy(c => { int i = _order.IndexOf(c); return i < 0 ? int.MaxValue : i; }).ToList();
                return list;
            }

            // THE CHESTS THE SEARCH AND HIDE-UNTICKED LET THROUGH, IN THE
            // ORDER GIVEN; ALL OF THEM COUNT AS IN REACH.
            private List<Component> Filtered(List<Container> chests)
            {
                _inReach = chests.Count;
                string needle = _searchField.text.Trim().ToLowerInvariant();
                bool hide = QUAVEVIOPlugin.HideUnticked.Value;
                List<Component> list = new List<Component>();
                foreach (Container c in chests)
                    if ((needle.Length == 0 || Matches(c, needle)) && (!hide || Ticked(c)))
                        list.Add(c);
                return list;
            }

            private PickRow MakeRow(Transform body, int index, float width)
            {
                PickRow row = new PickRow();
                row.Back = Widgets.Fill("row" + index, body, RowOff, true);
                row.Root = row.Back.gameObject;
                // TOP-LEFT PIVOT: LAYOUT SETS ITS PLACE, AND UNDER() MEASURES
                // ROWS DOWN FROM THE FIRST ROW'S TOP EDGE.
                Widgets.Place(row.Back.rectTransform, new Vector2(0f, 1f), new Vector2(0f, 1f), Vector2.zero, new Vector2(width, RowH));
                Transform t = row.Root.transform;

                Image grip = Widgets.Fill("grip", t, Clear, true);
                Widgets.Place(grip.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(2f, 0f), new Vector2(22f, RowH));
                Widgets.GripLines(grip.transform, Widgets.Dim);
                row.Grip = grip.gameObject;
                PickGrip drag = row.Grip.AddComponent<PickGrip>();
                drag.Begin = delegate { Lift(row, true); };
                drag.Drag = delegate { _pointer = VeltaVex.Pad.Pointer; };
                drag.End = delegate { Drop(); };
                // THE MOUSE CARRIES BY DRAGGING; A PRESS ON THE GRIP IS HOW A
                // PAD PICKS A ROW UP AND SETS IT DOWN.
                Clicks(row.Grip, delegate
                {
                    if (Carrying) Drop();
                    else if (VeltaVex.Pad.Active) Lift(row, false);
                });

                Image tick = Widgets.Fill("check", t, Clear, true);
                Widgets.Place(tick.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(26f, 0f), new Vector2(26f, RowH));
                Clicks(tick.gameObject, delegate { Toggle(row); });
                row.Tick = Widgets.TickBox(tick.transform, 3f, 20f);

                row.Icon = Widgets.Fill("icon", t, Color.white, false);
                Widgets.Place(row.Icon.rectTransform, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(56f, 0f), new Vector2(22f, 22f));
                row.Icon.preserveAspect = true;
                RowColumns(t, out row.Label, out row.Dist, out row.Info);

                // THE ROLE TAKES WHAT IS LEFT OF THE ROW AFTER THE THREE COLUMNS.
                float x = NameX + NameW + DistW + InfoW + 3f * ColumnGap;
                float w = width - x - 4f;
                row.RoleRoot = GUIManager.Instance.CreateDropDown(t, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x + w * 0.5f, 0f), 13, w, 24f);
                row.Role = row.RoleRoot.GetComponent<Dropdown>();
                List<string> roles = new List<string>();
                for (int i = 0; i < Categories.Count; i++) roles.Add(Categories.Shown((Category)i));
                row.Role.AddOptions(roles);
                row.Role.onValueChanged.AddListener(delegate (int v)
                {
                    Container c = row.Target as Container;
                    if (c != null && v != (int)Role.Get(c)) Role.Set(c, (Category)v, Changed);
                });

                // MADE LAST SO IT DARKENS EVERYTHING ELSE ON THE ROW.
                row.Shadow = Widgets.Fill("shadow", t, new Color(0f, 0f, 0f, 0.6f), false).gameObject;
                Widgets.Stretch(row.Shadow.transform as RectTransform, 0f);
                row.Shadow.SetActive(false);

                // A PAD FOCUSES THE TICK OR THE GRIP RATHER THAN THE ROW, AND
                // ITS HOVER AND ITS X PRESS REACH ONLY THE FOCUSED OBJECT, SO
                // THOSE TWO PEEK AND PING FOR THE ROW. THEIR EXIT COUNTS ONLY
                // FOR THE PAD: THE MOUSE LEAVING THE TICK IS STILL ON THE ROW.
                _w.Peekable(row.Root, () => row.Target);
                QuavevioHover peek = row.Root.GetComponent<QuavevioHover>();
                foreach (GameObject go in new[] { row.Root, tick.gameObject, row.Grip })
                {
                    go.AddComponent<PickRightClick>().Right = delegate { PingRow(row); };
                    if (go == row.Root) continue;
                    QuavevioHover focus = go.AddComponent<QuavevioHover>();
                    focus.Enter = delegate { peek.Enter(); };
                    focus.Exit = delegate { if (VeltaVex.Pad.Active) peek.Exit(); };
                }
                return row;
            }

            private void RowColumns(Transform parent, out Text label, out Text dist, out Text info)
            {
                label = Widgets.Label(parent, new Vector2(NameX, 0f), new Vector2(NameW, RowH), 14, GUIManager.Instance.ValheimBeige, TextAnchor.MiddleLeft);
                float x = NameX + NameW + ColumnGap;
                dist = Widgets.Label(parent, new Vector2(x, 0f), new Vector2(DistW, RowH), 13, Widgets.Dim, TextAnchor.MiddleRight);
                info = Widgets.Label(parent, new Vector2(x + DistW + ColumnGap, 0f), new Vector2(InfoW, RowH), 13, Widgets.Dim, TextAnchor.MiddleLeft);
                // A MACHINE'S STATUS IS WIDER THAN THE COLUMN; ITS ROW HAS NO
                // ROLE TO RUN INTO.
                info.horizontalOverflow = HorizontalWrapMode.Overflow;
            }

            // EVERY CHEST IN REACH, OPT-OUTS INCLUDED, HIGHEST PRIORITY FIRST
            // AND NEAREST FIRST WITHIN ONE NUMBER. A LINE'S CHESTS ARE FOUND AS
            // THE LINE FINDS THEM, WITH ITS MAKER'S ACCESS, SO A TICK HERE IS A
            // CHEST THE LINE CAN USE.
            private List<Container> Chests(StorageTerminal t)
            {
                bool line = Info.Mark != LineMark.None;
                long who = line ? t.Creator : Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
                List<Container> chests = Indexer.AllInRange(t.transform.position, t.EffectiveRadius, who, line);
                Func<Container, int> priority = Priority.Remembered();
                Vector3 here = t.transform.position;
                chests.Sort((a, b) =>
                {
                    int p = priority(b).CompareTo(priority(a));
                    return p != 0 ? p : (a.transform.position - here).sqrMagnitude.CompareTo((b.transform.position - here).sqrMagnitude);
                });
                return chests;
            }

            private bool Matches(Container c, string needle)
            {
                if (!_byContents) return Exclude.NameOf(c).ToLowerInvariant().Contains(needle);
                Inventory inv = c.GetInventory();
                if (inv != null)
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                        if (item != null && item.m_shared != null && Localization.instance.Localize(item.m_shared.m_name).ToLowerInvariant().Contains(needle))
                            return true;
                return false;
            }

            // A TICK MEANS SOMETHING DIFFERENT IN EACH LIST: A MACHINE SWITCHED
            // ON FOR THE LINE, A CHEST CARRYING THE LINE'S MARK, OR A CHEST THE
            // TERMINAL HAS NOT BEEN TOLD TO SKIP.
            private bool Ticked(Component c)
            {
                StorageTerminal t = _w._terminal;
                Machine m = c as Machine;
                if (m != null) return t != null && m.Flag(Line.OnKey(t));
                Container chest = c as Container;
                if (chest == null) return false;
                return Info.Mark == LineMark.None ? !Exclude.IsExcluded(chest) : (Line.Get(t, chest) & Info.Mark) != 0;
            }

            private void Toggle(PickRow row)
            {
                StorageTerminal t = _w._terminal;
                Component c = row.Target;
                if (t == null || c == null || _held != null) return;
                Machine m = c as Machine;
                Container chest = c as Container;
                if (m != null)
                {
                    m.SetFlag(Line.OnKey(t), !Ticked(c));
                    Changed();
                }
                else if (Info.Mark == LineMark.None) Exclude.Toggle(chest, Changed);
                else Line.Toggle(t, chest, Info.Mark, Changed);
            }

            // A CHANGE ALSO MOVES THE WINDOW BEHIND: THE STORAGE GRID, THE
            // LINE'S CARDS AND GRIDS ALL READ WHAT WAS JUST SET.
            private void Changed()
            {
                _w.RefreshSoon();
                Paint();
            }

            // THE ITEM THE CHEST HOLDS MOST OF, AND HOW MANY OTHER KINDS LIE
            // BESIDE IT.
            private static string Holds(Container c)
            {
                Inventory inv = c.GetInventory();
                Dictionary<string, int> units = new Dictionary<string, int>();
                string most = null;
                if (inv != null)
                    foreach (ItemDrop.ItemData item in inv.GetAllItems())
                    {
                        if (item == null || item.m_shared == null) continue;
                        int n;
                        units.TryGetValue(item.m_shared.m_name, out n);
                        units[item.m_shared.m_name] = n + item.m_stack;
                        if (most == null || n + item.m_stack > units[most]) most = item.m_shared.m_name;
                    }
                if (most == null) return Txt.T("quavevio_empty");
                string shown = Localization.instance.Localize(most);
                return units.Count > 1 ? shown + "  +" + (units.Count - 1) : shown;
            }

            private void PingRow(PickRow row)
            {
                StorageTerminal t = _w._terminal;
                if (t == null || row.Target == null) return;
                // FROM A LITTLE ABOVE THE TERMINAL'S FOOT, IN ITS CORE'S COLOUR,
                // SO THE TRAIL READS AS COMING FROM THIS TERMINAL.
                Ping.Send(t.transform.position + Vector3.up, row.Target, CoreInfo.Colour(t.Tier));
            }

            private void Lift(PickRow row, bool drag)
            {
                if (!Orderable || _held != null || row.Target == null) return;
                _order = new List<Component>(List());
                _held = row.Target;
                _dragging = drag;
                _pointer = VeltaVex.Pad.Pointer;
                _nextEdgeScroll = 0f;
                _ghostIcon.sprite = row.Icon.sprite;
                _ghostIcon.enabled = row.Icon.enabled;
                _ghostLabel.text = row.Label.text;
                _ghostDist.text = row.Dist.text;
                _ghostInfo.text = row.Info.text;
                _ghost.gameObject.SetActive(true);
                Step();
                Paint();
            }

            // SETS THE CARRIED ROW DOWN AND WRITES THE ORDER. THE SHOWN
            // CHESTS TAKE THE PLACES THEY HELD IN THE WHOLE ORDER, SO CHESTS
            // HIDDEN BY THE SEARCH OR BY HIDE-UNTICKED KEEP THEIRS.
            private void Drop()
            {
                if (_held == null) return;
                List<Component> order = _order;
                _held = null;
                _dragging = false;
                _order = null;
                _ghost.gameObject.SetActive(false);
                StorageTerminal t = _w._terminal;
                // ONE LOOK AT THE CHESTS SERVES BOTH THE CHECK AND THE WRITE.
                List<Container> all = t != null ? Chests(t) : null;
                if (all == null || Filtered(all).SequenceEqual(order))
                {
                    Paint();
                    return;
                }
                order.RemoveAll(c => !all.Contains(c as Container));
                List<int> places = new List<int>();
                for (int i = 0; i < all.Count; i++)
                    if (order.Contains(all[i])) places.Add(i);
                for (int i = 0; i < places.Count; i++) all[places[i]] = (Container)order[i];
                _order = order;
                _orderUntil = Time.unscaledTime + OrderHold;
                Priority.SetOrder(all, delegate
                {
                    _orderUntil = 0f;
                    Changed();
                });
                Paint();
            }

            // MOVES THE HELD ENTRY TO AN INDEX OF THE WORKING ORDER; FALSE WHEN
            // IT IS ALREADY THERE.
            private bool MoveHeld(int at)
            {
                int from = _order.IndexOf(_held);
                at = Mathf.Clamp(at, 0, _order.Count - 1);
                if (from < 0 || from == at) return false;
                _order.RemoveAt(from);
                _order.Insert(at, _held);
                return true;
            }

            // THE ROW UNDER A SCREEN POINT, COUNTED FROM THE FIRST SHOWN ROW:
            // NEGATIVE ABOVE THE LIST, VISIBLE OR MORE BELOW IT.
            private int Under(Vector2 screen)
            {
                Vector2 local;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(Rows[0].Root.transform as RectTransform, screen, null, out local);
                return Mathf.FloorToInt(-local.y / RowStep);
            }

            private static void Clicks(GameObject go, Action onClick)
            {
                Button b = go.AddComponent<Button>();
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(() => onClick());
            }
        }
    }
}
