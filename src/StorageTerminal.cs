/*
 * Holds a core in a socket, and the seated core's tier limits how far the stand reaches. Every
 * lasting setting lives in the ZDO of the stand's ZNetView, and only the view's owner writes to
 * it. Other machines send each change by RPC and keep it in _sent for up to five seconds, so their
 * own reads show the pending value until the store agrees. Update polls the ZDO twice a second and
 * redraws the base, wear, items, core and emblems only when a value has moved. Seating or removing
 * a core is a request and reply with the owner, matched through _asked, and the player's item
 * moves only when the reply arrives.
 */
using System.Collections.Generic;
using System.Text;
using Niflheim.Cores;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>A wood stand with a socket for a core. Its reach is the one
    /// the player asks for, held within what the seated core's tier allows.</summary>
    public class StorageTerminal : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// The seated tier, stored as an int; writing 0 here empties the socket, and the replies
        /// also use 0 to mean nothing was seated or removed.
        /// </summary>
        public const string CoreKey = "quavevio_core";
        public const string RadiusKey = "quavevio_radius";
        public const string WearKey = "quavevio_wear";
        public const string GlowKey = "quavevio_glow";
        /// <summary>
        /// Upper bounds that the Wear and Glow getters and setters clamp to; the lower bound for
        /// both is 0.
        /// </summary>
        public const float MostWear = 3f;
        public const float MostGlow = 2f;

        public const string AutomationPrefab = "piece_quavevio_automation";

        /// <summary>
        /// Shared by every instance: a stand joins in Awake only if its view is valid, and it
        /// leaves in OnDestroy.
        /// </summary>
        internal static readonly List<StorageTerminal> All = new List<StorageTerminal>();

        public const string IdKey = "quavevio_id";

        private ZNetView _nview;
        private WearNTear _wear;
        /// <summary>
        /// These start at -1 so that the first poll reads a different value and draws the stand; a
        /// clamped glow is never below 0, so _litGlow always differs on the first pass.
        /// </summary>
        private CoreTier _litFor = (CoreTier)(-1);
        private float _litGlow = -1f;
        private int _shownWood = -1;
        private int _shownTop = -1;
        /// <summary>
        /// Passed to every Stand.ApplyItems call; Update later reads CoreRests and CoreSize from it
        /// to place the core model.
        /// </summary>
        private readonly Stand.Standing _standing = new Stand.Standing();

        public bool IsAutomation { get; private set; }
        public string Title => IsAutomation ? Txt.T("quavevio_piece_automation") : Txt.T("quavevio_piece_storage");

        /// <summary>
        /// Empty while the view is invalid, and also before the owner has assigned an id.
        /// </summary>
        internal string Id => Valid ? _nview.GetZDO().GetString(IdKey, "") : "";

        /// <summary>Give it one the first time anyone looks at it.</summary>
        /// <remarks>Only the owner writes it.</remarks>
        private void NameIfNew()
        {
            // Only automation stands get an id. Only the owner writes it, so two machines cannot
            // each make up a different one; a later owner picks it up on its next poll.
            if (!IsAutomation || !_nview.IsOwner())
            {
                return;
            }
            ZDO z = _nview.GetZDO();
            if (z.GetString(IdKey, "").Length == 0)
            {
                // The "N" format is the GUID's 32 hex digits with no hyphens.
                z.Set(IdKey, System.Guid.NewGuid().ToString("N"));
            }
        }

        /// <summary>Who built it.</summary>
        internal long Creator { get { Piece p = GetComponent<Piece>(); return p == null ? 0L : p.GetCreator(); } }

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _wear = GetComponent<WearNTear>();
            // Decided once, by prefab name, for the life of this object.
            IsAutomation = Utils.GetPrefabName(gameObject) == AutomationPrefab;
            if (_wear != null)
            {
                // Paired with the unsubscribe in OnDestroy.
                _wear.m_onDestroyed += DropCore;
            }
            // With an invalid view, the stand answers no RPCs and stays out of All and Network.
            if (_nview != null && _nview.IsValid())
            {
                _nview.Register<int>("QUAVEVIO_ReqSocket", RPC_ReqSocket);
                _nview.Register<int>("QUAVEVIO_SocketReply", RPC_SocketReply);
                _nview.Register<bool>("QUAVEVIO_ReqEject", RPC_ReqEject);
                _nview.Register<int>("QUAVEVIO_EjectReply", RPC_EjectReply);
                // A player sets these from their own machine, so the owner of
                // the ZNetView writes them.
                _nview.Register<ZPackage>("QUAVEVIO_SetTerminal", RPC_Set);
                All.Add(this);
                NameIfNew();
                if (!IsAutomation)
                {
                    // Only storage stands are registered with Network, but OnDestroy unregisters
                    // both kinds.
                    Network.Register(this);
                }
            }
        }

        /// <summary>A destroyed one drops its core rather than taking it with it.</summary>
        private void DropCore()
        {
            // Only the owner drops the core, so a destroyed stand spawns one copy rather than one
            // per machine that sees it.
            if (!Valid || !_nview.IsOwner())
            {
                return;
            }
            CoreTier tier = Tier;
            if (tier == CoreTier.None)
            {
                return;
            }
            GameObject prefab = Lookup(CoreInfo.ToPrefab(tier));
            if (prefab == null)
            {
                return;
            }
            // The socket is cleared before the drop spawns, so Tier reads as empty afterwards.
            _nview.GetZDO().Set(CoreKey, 0);
            Object.Instantiate(prefab, transform.position + Vector3.up * 0.5f, Quaternion.identity);
        }

        /// <summary>Any prefab that is loaded, core or not.</summary>
        private static GameObject Lookup(string prefabName)
        {
            // Returns null for an empty name or when no scene is loaded, and callers then give up
            // quietly.
            if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null)
            {
                return null;
            }
            return ZNetScene.instance.GetPrefab(prefabName);
        }

        private void OnDestroy()
        {
            All.Remove(this);
            Network.Unregister(this);
            if (_wear != null)
            {
                _wear.m_onDestroyed -= DropCore;
            }
        }

        /// <summary>Follows the stand's zdo rather than being pushed at.</summary>
        private void Update()
        {
            if (!Valid)
            {
                return;
            }
            // The ring is checked every frame so it can switch off promptly. Everything below runs
            // on the half-second poll.
            UpdateRing();
            if (Time.time < _nextPoll)
            {
                return;
            }
            _nextPoll = Time.time + 0.5f;
            NameIfNew();
            // Drawn only when something in it has changed, since this runs on
            // every machine that can see the stand, twice a second apiece.
            int wood = Wood;
            int top = Top;
            // resized is also passed to ApplyWear, so wear is drawn again onto a freshly built
            // base.
            bool resized = wood != _shownWood || top != _shownTop;
            if (resized)
            {
                _shownWood = wood;
                _shownTop = top;
                Stand.Show(transform, wood, top);
            }
            Stand.ApplyWear(transform, Wear, resized);
            // Showing is the draft, else a pending send, else null; the ZDO is passed alongside
            // it.
            Stand.ApplyItems(transform, _nview.GetZDO(), _standing, Showing);
            CoreTier tier = Tier;
            float glow = Glow;
            if (tier != _shown)
            {
                _shown = tier;
                CoreVisual.Apply(transform, tier);
            }

            // The emblems follow the core's colour and the glow setting.
            if (tier != _litFor || !Mathf.Approximately(glow, _litGlow))
            {
                _litFor = tier;
                _litGlow = glow;
                Stand.LightEmblems(transform, tier, glow);
            }

            // Until the stand is built there is nowhere for a core to sit.
            if (Stand.Built)
            {
                // Runs on every poll, not only on change, so the core follows wherever ApplyItems
                // has just put its rest.
                CoreVisual.Place(transform, _standing.CoreRests, _standing.CoreSize);
            }
        }

        // ---- area --------------------------------------------------------

        private readonly List<Asked> _asked = new List<Asked>();
        public const string FloatKey = "quavevio_float";
        /// <summary>
        /// The time until which the ring is wanted; ShowRing only ever pushes it later.
        /// </summary>
        private float _ringUntil;

        /// <summary>How long an unanswered question to the owner is waited on.</summary>
        private const float AskedFor = 60f;

        /// <summary>
        /// One outstanding request: which peer was asked, whether it was an eject or a socket, and
        /// when.
        /// </summary>
        private struct Asked
        {
            public long Peer;
            public bool Eject;
            public float At;
        }

        /// <summary>The item line being edited and not yet sent.</summary>
        private string _draft;

        private CircleProjector _ring;
        private bool _ringSearched;
        private CoreTier _shown;
        private float _nextPoll;
        private int _hoverCount;
        private float _hoverAt;

        /// <summary>What <see cref="Change"/> may send, and the type each
        /// setting is stored as.</summary>
        private static readonly Dictionary<string, System.Type> Settings = new Dictionary<string, System.Type>
        {
            { RadiusKey, typeof(float) }, { WearKey, typeof(float) }, { GlowKey, typeof(float) },
            { Stand.WoodKey, typeof(int) }, { Stand.TopShapeKey, typeof(int) },
            { FloatKey, typeof(int) }, { Stand.ItemsKey, typeof(string) },
        };

        /// <summary>The longest item line the store will carry.</summary>
        private const int MostItemsLine = 3840;

        /// <summary>Keeps the ring lit while asked for.</summary>
        public void ShowRing(float seconds) => _ringUntil = Mathf.Max(_ringUntil, Time.time + seconds);

        private void UpdateRing()
        {
            // The ring is shown only while asked for and while a core is seated.
            bool wanted = Time.time < _ringUntil && Tier != CoreTier.None;
            if (!wanted)
            {
                if (_ring != null && _ring.gameObject.activeSelf)
                {
                    _ring.gameObject.SetActive(false);
                }
                return;
            }
            // _ringSearched makes the search and the warning run once per stand, even when nothing
            // is found.
            if (_ring == null && !_ringSearched)
            {
                _ringSearched = true;
                _ring = FindRing();
                if (_ring == null)
                {
                    QUAVEVIOPlugin.Log.LogWarning("no area ring available; reach will not be drawn");
                }
            }
            if (_ring == null)
            {
                return;
            }
            float r = EffectiveRadius;
            _ring.m_radius = r;

            // Four segments per metre, within bounds.
            _ring.m_nrOfSegments = Mathf.Clamp(Mathf.RoundToInt(r * 4f), 16, 160);
            if (!_ring.gameObject.activeSelf)
            {
                _ring.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// A stand's own projector wins. Otherwise the workbench projector is copied, parented at
        /// the stand's origin and left inactive until UpdateRing turns it on.
        /// </summary>
        private CircleProjector FindRing()
        {
            // A ring of its own first, else a copy of the workbench's.
            CircleProjector own = GetComponentInChildren<CircleProjector>(true);
            if (own != null)
            {
                return own;
            }
            GameObject bench = Lookup("piece_workbench");
            CircleProjector wb = bench != null ? bench.GetComponentInChildren<CircleProjector>(true) : null;
            if (wb == null)
            {
                return null;
            }
            GameObject go = Object.Instantiate(wb.gameObject, transform);
            go.transform.localPosition = Vector3.zero;
            go.transform.localRotation = Quaternion.identity;
            go.SetActive(false);
            return go.GetComponent<CircleProjector>();
        }

        private bool Valid => _nview != null && _nview.IsValid();

        // ---- what to show ------------------------------------------

        public CoreTier Tier => Valid ? (CoreTier)_nview.GetZDO().GetInt(CoreKey, 0) : CoreTier.None;

        /// <summary>Whether there is an edit not yet sent.</summary>
        internal bool Unsaved => _draft != null;

        /// <summary>
        /// Null when there is neither a draft nor a pending send.
        /// </summary>
        private string Showing => _draft ?? (string)Sent(Stand.ItemsKey);

        /// <summary>What to print instead of the zdo's line while an edit has
        /// not been sent yet. Writing it applies on the spot; <see cref="SaveDraft"/>
        /// sends it to everyone.</summary>
        internal string DraftLine
        {
            get => _draft;
            // Setting null drops the draft and shows the stored or pending line again, without
            // sending anything.
            set { _draft = value; if (Valid) { Stand.ApplyItems(transform, _nview.GetZDO(), _standing, Showing); } }
        }

        /// <summary>The shelf without the line it is encoded in.</summary>
        internal List<Stand.Placed> Items
        {
            // The draft is read when one exists, so the list reflects unsent edits.
            get => Stand.ReadItems(Valid ? _nview.GetZDO() : null, Showing);
            set
            {
                if (!Valid)
                {
                    return;
                }
                string line = Stand.WriteItems(value);
                // Both lines are normalised through WriteItems(ReadItems(...)). An edit that
                // round-trips to the pending or stored line clears the draft instead of marking
                // the stand unsaved.
                string saved = Stand.WriteItems(Stand.ReadItems(_nview.GetZDO(), (string)Sent(Stand.ItemsKey)));
                _draft = line == saved ? null : line;
                // The draft is what to show now either way.
                Stand.ApplyItems(transform, _nview.GetZDO(), _standing, Showing);
            }
        }

        internal void SaveDraft()
        {
            if (!Valid || _draft == null)
            {
                return;
            }
            // The draft is sent before it is cleared. On a non-owner, the send stays in _sent, so
            // Showing keeps the new line until the store catches up.
            Change(Stand.ItemsKey, _draft);
            _draft = null;
            Stand.ApplyItems(transform, _nview.GetZDO(), _standing, Showing);
        }

        internal void DiscardDraft()
        {
            if (_draft == null)
            {
                return;
            }
            _draft = null;
            if (Valid)
            {
                Stand.ApplyItems(transform, _nview.GetZDO(), _standing, Showing);
            }
        }

        /// <summary>How many logs the base is made of.</summary>
        public int Wood
        {
            // A pending send wins over the store; when nothing is stored, the count is 0.
            get => Valid ? (int)(Sent(Stand.WoodKey) ?? _nview.GetZDO().GetInt(Stand.WoodKey, 0)) : 0;
            set
            {
                if (!Valid)
                {
                    return;
                }
                Change(Stand.WoodKey, value);
                // Recording the drawn value stops the next poll from drawing the base a second
                // time.
                _shownWood = value;
                Stand.Show(transform, value, Top);
            }
        }

        /// <summary>How the core behaves in water. A setting like the radius and
        /// wear, so the owner writes it and everyone's view follows.</summary>
        public CoreFloatStyle Float
        {
            // An unset key reads as 0 cast to the enum. Tumble is returned only when the view is
            // invalid.
            get => Valid ? (CoreFloatStyle)(int)(Sent(FloatKey) ?? _nview.GetZDO().GetInt(FloatKey, 0)) : CoreFloatStyle.Tumble;
            set { if (Valid) { Change(FloatKey, (int)value); } }
        }

        /// <summary>Which shape the top takes.</summary>
        public int Top
        {
            get => Valid ? (int)(Sent(Stand.TopShapeKey) ?? _nview.GetZDO().GetInt(Stand.TopShapeKey, 0)) : 0;
            set
            {
                if (!Valid)
                {
                    return;
                }
                Change(Stand.TopShapeKey, value);
                _shownTop = value;
                Stand.Show(transform, Wood, value);
            }
        }

        /// <summary>The virtual radius as the owner asked for it. Never capped
        /// here, so installing a stronger core restores the full reach.</summary>
        public float RequestedRadius
        {
            // With nothing stored, the request defaults to the seated tier's cap.
            get => Valid ? (float)(Sent(RadiusKey) ?? _nview.GetZDO().GetFloat(RadiusKey, Tiers.Cap(Tier))) : 0f;
            set { if (Valid) { Change(RadiusKey, value); } }
        }

        /// <summary>What each outstanding change was last sent as, and when.</summary>
        private readonly Dictionary<string, KeyValuePair<object, float>> _sent = new Dictionary<string, KeyValuePair<object, float>>();

        /// <summary>What was sent for a key and is not yet in the store, or null
        /// once the store agrees or the send has grown old.</summary>
        private object Sent(string key)
        {
            if (!_sent.TryGetValue(key, out KeyValuePair<object, float> was))
            {
                return null;
            }
            // Worked example: 12f is sent at t=100. At t=103 the store still says 10, so 12 is
            // returned. Once the store reads 12, or after t=105, the entry is removed and null is
            // returned. object.Equals on boxed values compares type as well, so Saved must return
            // the same type that was sent.
            if (Time.time < was.Value + SendTtl && !object.Equals(was.Key, Saved(key)))
            {
                return was.Key;
            }
            _sent.Remove(key);
            return null;
        }

        /// <summary>What the store says now, as the same type <see cref="Change"/> sent.</summary>
        private object Saved(string key)
        {
            // Null when the ZDO holds no value for the key, so an unset key never matches a send.
            ZDO z = _nview.GetZDO();
            System.Type kind = Settings[key];
            if (kind == typeof(int))
            {
                return z.GetInt(key, out int i) ? (object)i : null;
            }
            if (kind == typeof(float))
            {
                return z.GetFloat(key, out float f) ? (object)f : null;
            }
            return z.GetString(key, out string s) ? (object)s : null;
        }

        private const float SendTtl = 5f;

        private void Change(string key, object value)
        {
            // The owner writes directly and drops any pending entry, since its own reads come
            // straight from the store.
            if (_nview.IsOwner())
            {
                _sent.Remove(key);
                Store(key, value);
                return;
            }
            // The key is written first and then the typed value, the order in which RPC_Set reads
            // them back.
            _sent[key] = new KeyValuePair<object, float>(value, Time.time);
            ZPackage pkg = new ZPackage();
            pkg.Write(key);
            // Anything that is not an int or a float is cast to string.
            if (value is int i) { pkg.Write(i); }
            else if (value is float f) { pkg.Write(f); }
            else { pkg.Write((string)value); }
            _nview.InvokeRPC("QUAVEVIO_SetTerminal", pkg);
        }

        private void RPC_Set(long sender, ZPackage pkg)
        {
            // Every machine registers this handler, but only the owner acts, and only for a sender
            // the ward check lets in.
            if (!Valid || !_nview.IsOwner() || !SenderLetIn(sender))
            {
                return;
            }
            string key = pkg.ReadString();
            // An unknown key is dropped before its value is read.
            if (!Settings.TryGetValue(key, out System.Type kind))
            {
                return;
            }
            // Wear and glow are not clamped here; their getters clamp on read.
            object value = kind == typeof(int) ? (object)pkg.ReadInt()
                : kind == typeof(float) ? (object)pkg.ReadSingle()
                : pkg.ReadString();

            // An item list the store cannot hold is dropped whole.
            if (key == Stand.ItemsKey && !FitsOnStand((string)value))
            {
                return;
            }
            Store(key, value);
        }

        /// <summary>Whether a shelf still fits in the store.</summary>
        private static bool FitsOnStand(string line)
        {
            // Rejects null, lines over 3840 characters, and lines with more than Stand.MostItems
            // ';'-separated parts. "a;b;c" counts as 3, and an empty line counts as 1.
            return line != null && line.Length <= MostItemsLine && line.Split(';').Length <= Stand.MostItems;
        }

        // A stand cannot be used past the wards that guard it.
        internal bool LetsIn(bool say)
        {
            // With RespectWards off, every stand is open. When say is true, a refusal also puts
            // the private-zone message on screen.
            if (!QUAVEVIOPlugin.RespectWards.Value)
            {
                return true;
            }
            if (PrivateArea.CheckAccess(transform.position, 0f, say, false))
            {
                return true;
            }
            if (say && Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$msg_privatezone", 0, null, false);
            }
            return false;
        }

        /// <summary>Whether the player behind a sending peer may use the stand,
        /// checked on the owner.</summary>
        private bool SenderLetIn(long sender)
        {
            if (!QUAVEVIOPlugin.RespectWards.Value)
            {
                return true;
            }
            // If no player's character is owned by the sender, playerID stays 0 and WardAllows is
            // asked about 0.
            long playerID = 0L;
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetOwner() == sender)
                {
                    playerID = p.GetPlayerID();
                    break;
                }
            }
            return Indexer.WardAllows(transform.position, playerID);
        }

        /// <summary>Asks the owner, and remembers that an answer is awaited.</summary>
        private void Ask(string rpc, bool eject, object arg)
        {
            // The ask is recorded against the current owner before sending. If ownership moves
            // before the reply, the reply comes from a different peer and Answers rejects it.
            long owner = _nview.GetZDO().GetOwner();
            _asked.Add(new Asked { Peer = owner, Eject = eject, At = Time.time });
            _nview.InvokeRPC(owner, rpc, arg);
        }

        /// <summary>Whether a reply is of the same kind and from the same
        /// peer as one that is awaited; an answered ask is forgotten.</summary>
        private bool Answers(long sender, bool eject)
        {
            float now = Time.time;
            // Stale asks are pruned first, so a reply after 60 seconds finds nothing to match.
            _asked.RemoveAll(a => now > a.At + AskedFor);
            for (int i = 0; i < _asked.Count; i++)
            {
                if (_asked[i].Peer == sender && _asked[i].Eject == eject)
                {
                    // Only the first match is removed, so each reply settles one ask, and a
                    // repeated reply finds none.
                    _asked.RemoveAt(i);
                    return true;
                }
            }
            return false;
        }

        private void Store(string key, object value)
        {
            ZDO z = _nview.GetZDO();
            // Uses the same type dispatch as Change, so a value is stored as the type it was sent.
            if (value is int i) { z.Set(key, i); }
            else if (value is float f) { z.Set(key, f); }
            else { z.Set(key, (string)value); }
        }

        /// <summary>The wear the stand is shown at, from 0 to 3.</summary>
        public float Wear
        {
            // A stand that has never been set shows wear 1.
            get => Valid ? Mathf.Clamp((float)(Sent(WearKey) ?? _nview.GetZDO().GetFloat(WearKey, 1f)), 0f, MostWear) : 1f;
            // The clamped wear is drawn at once, before the store has it.
            set { if (Valid) { float v = Mathf.Clamp(value, 0f, MostWear); Change(WearKey, v); Stand.ApplyWear(transform, v, false); } }
        }

        /// <summary>How strongly the tier glows out of the stand, from 0 (none)
        /// to 2 (twice as strong as the default).</summary>
        public float Glow
        {
            get => Valid ? Mathf.Clamp((float)(Sent(GlowKey) ?? _nview.GetZDO().GetFloat(GlowKey, 1f)), 0f, MostGlow) : 1f;
            set
            {
                if (!Valid)
                {
                    return;
                }
                float v = Mathf.Clamp(value, 0f, MostGlow);
                Change(GlowKey, v);
                // The lit state records what it drew, so Update does not draw
                // it again.
                CoreTier tier = Tier;
                // Recording what was drawn makes Update's comparison see no change, so the emblems
                // are not lit twice.
                _litFor = tier;
                _litGlow = v;
                Stand.LightEmblems(transform, tier, v);
            }
        }

        /// <summary>What the tier actually gives.</summary>
        public float EffectiveRadius => Tiers.Effective(Tier, RequestedRadius);

        /// <summary>
        /// The 0.001 margin absorbs float error: with a cap of 20, a request of 20.0005 is not
        /// capped, but 25 is.
        /// </summary>
        public bool IsCapped => RequestedRadius > Tiers.Cap(Tier) + 0.001f;

        // ---- Hoverable ---------------------------------------------------

        public string GetHoverName() => Title;

        public float GetHoverOffset() => 0f;

        public string GetHoverText()
        {
            var sb = new StringBuilder();
            sb.Append(Title);
            if (Tier == CoreTier.None)
            {
                // No ring here at all: there is nothing to cover until a core
                // is seated, so this says what to do rather than drawing one.
                sb.Append("\n").Append(Txt.T("quavevio_socket_empty"));
                sb.Append("\n").Append(Txt.T("quavevio_hover_open_socket"));
                return Localization.instance.Localize(sb.ToString());
            }

            // A glimpse of the ring to show where this one reaches.
            ShowRing(0.5f);
            float radius = EffectiveRadius;
            sb.Append("\n").Append(CoreInfo.Label(Tier));
            sb.Append("  ").Append(Txt.T("quavevio_metres", radius));
            if (IsCapped)
            {
                sb.Append(" <color=orange>").Append(Txt.T("quavevio_hover_capped", RequestedRadius.ToString("0.#"))).Append("</color>");
            }
            Player local = Player.m_localPlayer;
            if (local != null)
            {
                // A hover is asked about every frame, so the count is
                // refreshed on its own half-second rather than per frame.
                if (Time.time >= _hoverAt)
                {
                    _hoverAt = Time.time + 0.5f;
                    // Automation stands count machines online; other stands count the containers
                    // in the effective radius visible to the local player.
                    _hoverCount = IsAutomation
                        ? Machine.OnLine(this).Count
                        : Indexer.Containers(transform.position, radius, local.GetPlayerID(), false).Count;
                }
                sb.Append("\n").Append(IsAutomation ? Txt.N("quavevio_hover_machines", _hoverCount) : Txt.N("quavevio_hover_containers", _hoverCount));
            }
            sb.Append("\n").Append(Txt.T("quavevio_hover_open"));
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only players may open it.
            if (!Valid || user as Player == null)
            {
                return false;
            }
            // The hold gesture is left to the game.
            if (hold)
            {
                return false;
            }
            if (!LetsIn(true))
            {
                // Returning true marks the press as handled; LetsIn has already shown the reason.
                return true;
            }
            TerminalGui.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // ---- socketing ---------------------------------------------------

        private static string PrefabName(ItemDrop.ItemData item)
        {
            return item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        }

        /// <summary>Asks to seat the given core if the socket has room for it.
        /// The item stays in the inventory until the owner accepts.</summary>
        public bool SocketFrom(Player player, ItemDrop.ItemData item)
        {
            // A true return means the request went out, not that the core is seated.
            if (!Valid || player == null || item == null)
            {
                return false;
            }
            // The tier is found from the item's drop prefab name. Anything that is not a core
            // reads as None and is refused.
            CoreTier tier = CoreInfo.FromPrefab(PrefabName(item));
            if (tier == CoreTier.None)
            {
                return false;
            }
            if (Tier != CoreTier.None)
            {
                TerminalGui.Say(player, Txt.T("quavevio_say_socket_full"));
                return false;
            }

            // The item is left in the inventory until the owner's answer
            // arrives, so a lost packet loses no core.
            Ask("QUAVEVIO_ReqSocket", false, (int)tier);
            return true;
        }

        private void RPC_ReqSocket(long sender, int tier)
        {
            if (!Valid || !_nview.IsOwner() || !SenderLetIn(sender))
            {
                return;
            }
            // A reply is needed to take the item from the player, so the core is not seated for a
            // peer that cannot receive one.
            if (!Connected(sender))
            {
                return;
            }
            // Refused if the socket is already full, or if the tier has no core prefab; a refusal
            // replies 0.
            bool accepted = Tier == CoreTier.None && CoreInfo.ToPrefab((CoreTier)tier) != null;
            if (accepted)
            {
                _nview.GetZDO().Set(CoreKey, tier);
            }
            _nview.InvokeRPC(sender, "QUAVEVIO_SocketReply", accepted ? tier : 0);
        }

        private void RPC_SocketReply(long sender, int tier)
        {
            Player player = Player.m_localPlayer;
            // A reply with no matching ask is ignored, so no item is removed for it.
            if (player == null || !Answers(sender, false))
            {
                return;
            }
            if (tier == 0)
            {
                TerminalGui.Say(player, Txt.T("quavevio_say_socket_full"));
                return;
            }

            // The core has to still be in the inventory; if it is gone, the
            // seat is given back.
            string prefab = CoreInfo.ToPrefab((CoreTier)tier);
            ItemDrop.ItemData core = null;
            foreach (ItemDrop.ItemData held in player.GetInventory().GetAllItems())
            {
                if (PrefabName(held) == prefab)
                {
                    core = held;
                    break;
                }
            }
            if (core == null)
            {
                // Eject without give empties the socket and returns nothing, so the stand does not
                // keep a core that was never taken from the player.
                _nview.InvokeRPC("QUAVEVIO_ReqEject", false);
                return;
            }
            // Exactly one core is taken from the player's inventory.
            player.GetInventory().RemoveItem(core, 1);
            TerminalGui.Say(player, Txt.T("quavevio_say_core_socketed", CoreInfo.Label((CoreTier)tier)), true);
            // Setting this to 0 makes the next Update poll at once instead of waiting up to half a
            // second.
            _nextPoll = 0f;
        }

        /// <summary>Empties the socket, and tells the asker what was in it
        /// when it asked to be given the core.</summary>
        private void RPC_ReqEject(long sender, bool give)
        {
            if (!Valid || !_nview.IsOwner() || !SenderLetIn(sender))
            {
                return;
            }
            // Only where there is someone to answer.
            if (give && !Connected(sender))
            {
                return;
            }
            // The tier is read before clearing, so the reply carries what was actually removed, or
            // 0 if the socket was already empty.
            int was = (int)Tier;
            if (was != 0)
            {
                _nview.GetZDO().Set(CoreKey, 0);
            }
            if (give)
            {
                _nview.InvokeRPC(sender, "QUAVEVIO_EjectReply", was);
            }
        }

        /// <summary>Whether a request arrived from this machine or from one the
        /// server is actually talking to.</summary>
        private static bool Connected(long peer)
        {
            // A request from this machine always passes. A server checks its peer table, and a
            // client checks the player list by character UserID.
            if (peer == ZNet.GetUID())
            {
                return true;
            }
            if (ZNet.instance == null)
            {
                return false;
            }
            if (ZNet.instance.IsServer())
            {
                return ZNet.instance.GetPeer(peer) != null;
            }
            foreach (ZNet.PlayerInfo info in ZNet.instance.GetPlayerList())
            {
                if (info.m_characterID.UserID == peer)
                {
                    return true;
                }
            }
            return false;
        }

        private void RPC_EjectReply(long sender, int tier)
        {
            Player player = Player.m_localPlayer;
            if (player == null || !Answers(sender, true))
            {
                return;
            }
            if (tier == 0)
            {
                TerminalGui.Say(player, Txt.T("quavevio_say_socket_empty"));
                return;
            }

            // A core that does not fit in the inventory is dropped at the
            // player's feet instead.
            GameObject prefab = Lookup(CoreInfo.ToPrefab((CoreTier)tier));
            if (prefab == null)
            {
                return;
            }
            // CanAddItem is checked first, so AddItem is only tried when the inventory has room.
            if (player.GetInventory().CanAddItem(prefab, 1))
            {
                player.GetInventory().AddItem(prefab, 1);
            }
            else
            {
                Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity);
            }
            TerminalGui.Say(player, Txt.T("quavevio_say_core_removed", CoreInfo.Label((CoreTier)tier)), true);
            _nextPoll = 0f;
        }

        /// <summary>Takes the seated core out, over the network to its owner.</summary>
        public void EjectTo(Player player)
        {
            // This uses the local view of Tier. The owner's store decides, and the reply can still
            // report an empty socket.
            if (Tier == CoreTier.None)
            {
                TerminalGui.Say(player, Txt.T("quavevio_say_socket_empty"));
                return;
            }
            // What was there when the answer arrives is what the player gets.
            Ask("QUAVEVIO_ReqEject", true, true);
        }
    }
}
