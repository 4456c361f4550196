using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Jotunn.Managers;
using Niflheim;
using Niflheim.Cores;
using QUAVEVIO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    // Plays the mod loader and the game around the plug-in: it starts the game stand-in, loads
    // the plug-in as the loader does, runs frames, and turns a player's commands into world
    // changes, keys, clicks and pad buttons.
    public class Host
    {
        /// <summary>
        /// One fixed step of a thirtieth of a second, so Run(0.5f) gives 15 frames and Run(0.6f)
        /// gives 18.
        /// </summary>
        private const float Frame = 1f / 30f;

        // Placed things, numbered from 1 in the order they were placed.
        private readonly List<GameObject> _placed = new List<GameObject>();
        private readonly TextWriter _out;

        public Host(TextWriter output)
        {
            _out = output;
        }

        public static Host Start(bool dev, TextWriter output)
        {
            GameStandIn.Start();
            Directory.CreateDirectory(BepInEx.Paths.BepInExRootPath);
            // The loader makes each plug-in on its own object; the dev tools come first, so the
            // plug-in finds them.
            if (dev)
            {
                Darkroom.Active = true;
                new GameObject("niflheim.darkroom").AddComponent<Darkroom>();
            }
            new GameObject("QUAVEVIO").AddComponent<QUAVEVIOPlugin>();
            // Raised only after the plug-in component has been added, so a handler it subscribed
            // while being set up is there to receive the event.
            PrefabManager.RaiseVanillaPrefabsAvailable();
            // What the loader's Harmony holds, so a start shows every hook that took.
            foreach (MethodBase hooked in HarmonyLib.Harmony.GetAllPatchedMethods())
                output.WriteLine("hooked: " + hooked.DeclaringType.Name + "." + hooked.Name);
            var host = new Host(output);
            // Half a second of frames lets start-up work settle before the first command is read.
            host.Run(0.5f);
            return host;
        }

        public static Player Me => Player.m_localPlayer;

        /// <summary>
        /// The small margin absorbs float drift in t: after 18 steps t can land a hair under 0.6,
        /// and without it Run(0.6f) would take a 19th frame. A length of 0 or less runs no frame.
        /// </summary>
        public void Run(float seconds)
        {
            for (float t = 0f; t < seconds - 0.0001f; t += Frame) Engine.Step(Frame);
        }

        /// <summary>
        /// The number counts from 1, so 0 or a number past the last placed object throws, and Do
        /// prints that as an error line.
        /// </summary>
        public GameObject Placed(int number) => _placed[number - 1];

        // One command, then frames until what it started has had time to settle.
        public void Do(string line)
        {
            string[] w = Split(line);
            // A line with no words, or one whose first word starts with //, does nothing. Any
            // exception from a command becomes a "! " line and the script goes on, but the
            // settling frames at the end of Command are then skipped.
            if (w.Length == 0 || w[0].StartsWith("//")) return;
            try
            {
                Command(w);
            }
            catch (Exception ex)
            {
                _out.WriteLine("! " + ex.Message);
            }
        }

        /// <summary>
        /// Only a space separates words, and only outside quotes. Quote marks are dropped, so `type
        /// "name field" hi there` gives type, name field, hi, there. An unclosed quote keeps the
        /// rest of the line as one word, and a bare "" adds no word.
        /// </summary>
        private static string[] Split(string line)
        {
            var words = new List<string>();
            var b = new StringBuilder();
            bool quoted = false;
            foreach (char c in line.Trim())
            {
                if (c == '"') { quoted = !quoted; continue; }
                if (c == ' ' && !quoted) { if (b.Length > 0) words.Add(b.ToString()); b.Clear(); continue; }
                b.Append(c);
            }
            if (b.Length > 0) words.Add(b.ToString());
            return words.ToArray();
        }

        /// <summary>
        /// Invariant culture makes "1.5" parse the same on every machine locale. Text that is not a
        /// number throws, which Do reports.
        /// </summary>
        private static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        /// <summary>
        /// Every command except wait, screen and an unknown word ends with 0.6 s of frames. The
        /// point command therefore runs 0.7 s and then 0.6 s.
        /// </summary>
        private void Command(string[] w)
        {
            switch (w[0])
            {
                // The fifth word is not read. A sixth word, when present, is taken as the
                // builder's name.
                case "place": Place(w[1], F(w[2]), F(w[3]), w.Length > 5 ? w[5] : null); break;
                // The quality is the fourth word and defaults to 1.
                case "give": Add(Me.GetInventory(), w[1], int.Parse(w[2]), w.Length > 3 ? int.Parse(w[3]) : 1); break;
                case "put": Add(Placed(int.Parse(w[1])).GetComponentInChildren<Container>().GetInventory(), w[2], int.Parse(w[3]), 1); break;
                // Height is set to 0, not taken from the ground.
                case "walk": Me.transform.position = new Vector3(F(w[1]), 0f, F(w[2])); break;
                case "hover":
                    Hoverable h = Placed(int.Parse(w[1])).GetComponentInChildren<Hoverable>();
                    _out.WriteLine(h == null ? "(nothing to hover)" : Localization.instance.Localize(h.GetHoverText()));
                    break;
                case "use":
                    Interactable i = Placed(int.Parse(w[1])).GetComponentInChildren<Interactable>();
                    // A false return from Interact is reported the same way as having nothing to
                    // interact with.
                    if (i == null || !i.Interact(Me, false, false)) _out.WriteLine("(nothing happens)");
                    break;
                case "build": Build(w[1], F(w[2]), F(w[3])); break;
                case "craft": Craft(w[1]); break;
                // "bag" means the player's own inventory. Any other word must be the number of a
                // placed object that has a Container on it or under it.
                case "show": Show(w[1] == "bag" ? Me.GetInventory() : Placed(int.Parse(w[1])).GetComponentInChildren<Container>().GetInventory()); break;
                case "ground":
                    foreach (ItemDrop d in Object.FindObjectsOfType<ItemDrop>())
                        _out.WriteLine(d.name + " x" + d.m_itemData.m_stack + " at " + Where(d.transform.position));
                    break;
                // The flag words right, ctrl and shift may come anywhere after the command. They
                // are removed from the target name and switch on the right button or the
                // modifiers, so "click bag 3 right" right-clicks the slot named "bag 3".
                case "click": Click(Target(Before(w, 1, "right", "ctrl", "shift")), w.Contains("right"), w.Contains("ctrl"), w.Contains("shift")); break;
                case "drag":
                    // The words before "to" name the source and the words after it name the
                    // destination.
                    int to = Array.IndexOf(w, "to");
                    Drag(Target(Span(w, 1, to)), Target(Span(w, to + 1, w.Length)));
                    break;
                case "point": Point(Target(Span(w, 1, w.Length))); Run(0.7f); break;
                case "scroll":
                    // The last word is the scroll amount, and the words before it name what the
                    // pointer rests on.
                    Point(Target(Span(w, 1, w.Length - 1)));
                    Input.SetScroll(F(w[w.Length - 1]));
                    break;
                // Only the second word names the field, so a field name with spaces must be
                // quoted. Every word after it is typed, joined by single spaces.
                case "type": Type(Target(w[1]), Span(w, 2, w.Length)); break;
                // The value is written straight into the Slider without any mouse movement. Unity
                // clamps it to the slider's range and raises onValueChanged.
                case "slide": Target(Span(w, 1, w.Length - 1)).GetComponentInChildren<Slider>().value = F(w[w.Length - 1]); break;
                case "choose": Choose(Target(Span(w, 1, w.Length - 1)), w[w.Length - 1]); break;
                // Key names are matched without case, so "key escape" presses KeyCode.Escape.
                case "key": Key((KeyCode)Enum.Parse(typeof(KeyCode), w[1], true)); break;
                case "pad": PadCommand(w); break;
                case "wait": Run(F(w[1])); return;
                case "screen": Screen(); return;
                default: _out.WriteLine("! no such command: " + w[0]); return;
            }
            Run(0.6f);
        }

        // The game adds one stack at a time, so a larger number is added stack by stack.
        private void Add(Inventory inv, string item, int count, int quality)
        {
            GameObject prefab = ObjectDB.instance.GetItemPrefab(item);
            if (prefab == null) { _out.WriteLine("! no item " + item); return; }
            // Math.Max keeps a max stack size of 0 from making a step of 0, which would loop
            // forever. With a max stack of 50, a count of 120 adds 50, then 50, then 20.
            int stack = Math.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxStackSize);
            for (; count > 0; count -= stack)
            {
                // When a stack does not fit, the stacks already added stay in the inventory, and
                // the message gives the count still left to add.
                if (inv.AddItem(item, Math.Min(count, stack), quality, 0, 0L, "") == null) { _out.WriteLine("! no room for " + count + " " + item); return; }
            }
        }

        // The words from one index up to, not including, another, as one name.
        private static string Span(string[] w, int from, int to) => string.Join(" ", w.Skip(from).Take(to - from));

        /// <summary>
        /// Every flag word is dropped wherever it stands, and the other words keep their order.
        /// </summary>
        private static string Before(string[] w, int from, params string[] flags) =>
            string.Join(" ", w.Skip(from).Where(x => !flags.Contains(x)));

        /// <summary>
        /// Only x and z are shown, with at most one decimal, so (2, 0, 4.5) prints as "(2, 4.5)".
        /// </summary>
        private static string Where(Vector3 p) => "(" + p.x.ToString("0.#", CultureInfo.InvariantCulture) + ", " + p.z.ToString("0.#", CultureInfo.InvariantCulture) + ")";

        private void Place(string prefabName, float x, float z, string builder)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(prefabName);
            if (prefab == null) { _out.WriteLine("! no prefab " + prefabName); return; }
            // The object is made at height 0 with no rotation.
            GameObject go = Object.Instantiate(prefab, new Vector3(x, 0f, z), Quaternion.identity);
            Piece piece = go.GetComponent<Piece>();
            // Another player's piece carries an id of its own, made from the name.
            if (piece != null) piece.SetCreator(builder == null ? Me.GetPlayerID() : Math.Abs((long)builder.GetStableHashCode()) + 1);
            _placed.Add(go);
            _out.WriteLine("#" + _placed.Count + " " + prefabName + " at " + Where(go.transform.position));
        }

        // The player steps to two metres before the spot, facing it, and builds from the hammer.
        private void Build(string prefabName, float x, float z)
        {
            // The piece is looked up by object name in the hammer's build list.
            GameObject prefab = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces
                .FirstOrDefault(p => p.name == prefabName);
            if (prefab == null) { _out.WriteLine("! the hammer has no " + prefabName); return; }
            Me.transform.position = new Vector3(x, 0f, z - 2f);
            // Facing +z from two metres short puts the spot that TryPlacePiece uses, two metres
            // ahead of the player, at (x, z).
            Me.transform.rotation = Quaternion.identity;
            // The new piece is found by comparing the pieces that exist before and after the
            // build. First throws if the build reported success but no new Piece can be found.
            var before = new HashSet<Piece>(Object.FindObjectsOfType<Piece>());
            if (!Me.TryPlacePiece(prefab.GetComponent<Piece>())) { _out.WriteLine("(not built)"); return; }
            Piece built = Object.FindObjectsOfType<Piece>().First(p => !before.Contains(p));
            _placed.Add(built.gameObject);
            _out.WriteLine("#" + _placed.Count + " " + prefabName + " built at " + Where(built.transform.position));
        }

        private void Craft(string item)
        {
            // The first recipe whose item prefab has this name is used. The cost and result are
            // left to InventoryGui.Craft.
            Recipe recipe = ObjectDB.instance.m_recipes.FirstOrDefault(r => r.m_item != null && r.m_item.name == item);
            if (recipe == null) { _out.WriteLine("! no recipe for " + item); return; }
            InventoryGui.instance.Craft(Me, recipe);
        }

        private void Show(Inventory inv)
        {
            // Items are listed row by row, and left to right within a row. Names are localized,
            // and a quality is shown only when it is above 1.
            List<ItemDrop.ItemData> items = inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            if (items.Count == 0) _out.WriteLine("(empty)");
            foreach (ItemDrop.ItemData i in items)
                _out.WriteLine(i.m_gridPos.x + "," + i.m_gridPos.y + ": " + Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack + (i.m_quality > 1 ? " q" + i.m_quality : ""));
        }

        // ---- the screen

        private static IEnumerable<Transform> Shown()
        {
            foreach (Canvas c in Object.FindObjectsOfType<Canvas>())
            {
                // Only root canvases start a walk. A nested canvas is reached through its root, so
                // skipping it here keeps it from being listed twice.
                if (c.transform.parent != null && c.transform.parent.GetComponentInParent<Canvas>() != null) continue;
                foreach (Transform t in Walk(c.transform)) yield return t;
            }
        }

        private static IEnumerable<Transform> Walk(Transform t)
        {
            // Depth-first, each parent before its children. An inactive object cuts off its whole
            // subtree.
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t;
            foreach (Transform child in t)
                foreach (Transform x in Walk(child)) yield return x;
        }

        /// <summary>
        /// A legacy Text is read before TextMeshPro. A disabled text counts as having no caption,
        /// and null is returned.
        /// </summary>
        private static string Caption(GameObject go)
        {
            Text text = go.GetComponent<Text>();
            if (text != null && text.enabled) return text.text;
            TMP_Text tmp = go.GetComponent<TMP_Text>();
            return tmp != null && tmp.enabled ? tmp.text : null;
        }

        // A slot of the window: its kind and number, as the commands name them.
        private static string SlotName(Component slot)
        {
            // Kind and Index are read by reflection as public fields. "Inventory" with index 3
            // reads as "bag 3", "Core" reads as "core" with no number, and any other kind X with
            // index 2 reads as "x 2".
            string kind = slot.GetType().GetField("Kind").GetValue(slot).ToString();
            int index = (int)slot.GetType().GetField("Index").GetValue(slot);
            switch (kind)
            {
                case "Inventory": return "bag " + index;
                case "Core": return "core";
                default: return kind.ToLowerInvariant() + " " + index;
            }
        }

        // The slot type is internal to the plug-in, so it is found by name once.
        private static readonly System.Type SlotType = typeof(QUAVEVIOPlugin).Assembly.GetType("QUAVEVIO.QuavevioSlot");

        private static Component SlotOf(GameObject go) => go.GetComponent(SlotType);

        /// <summary>
        /// A trailing " #N" picks the Nth match, so "OK #2" is the second object captioned OK. A
        /// missing suffix means the first match.
        /// </summary>
        public GameObject Target(string what)
        {
            int nth = 1;
            int hash = what.LastIndexOf(" #", StringComparison.Ordinal);
            if (hash >= 0) { nth = int.Parse(what.Substring(hash + 2)); what = what.Substring(0, hash); }
            List<Transform> shown = Shown().ToList();
            // Matches are tried in this order: slot names, whole captions ignoring case, captions
            // that contain the text, then exact object names. Each later rule is used only when
            // every earlier one finds nothing at position N. The ArgumentException thrown below is
            // caught in Do.
            Transform found = shown.Select(t => SlotOf(t.gameObject)).Where(s => s != null && SlotName(s) == what).Select(s => s.transform).Skip(nth - 1).FirstOrDefault()
                // A caption that is the whole name wins over one that only holds it ("OK" over "Took 5").
                ?? shown.Where(t => string.Equals(Caption(t.gameObject), what, StringComparison.OrdinalIgnoreCase)).Skip(nth - 1).FirstOrDefault()
                ?? shown.Where(t => { string c = Caption(t.gameObject); return !string.IsNullOrEmpty(c) && c.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0; }).Skip(nth - 1).FirstOrDefault()
                ?? shown.Where(t => t.name == what).Skip(nth - 1).FirstOrDefault();
            if (found == null) throw new ArgumentException("nothing on screen is called " + what);
            return found.gameObject;
        }

        public static Vector2 Centre(GameObject go)
        {
            // The cast throws for an object without a RectTransform.
            var rt = (RectTransform)go.transform;
            var corners = new Vector3[4];
            rt.GetWorldCorners(corners);
            // Corner 0 is bottom-left and corner 2 is top-right, so the midpoint is the centre. On
            // an overlay canvas these world coordinates are screen pixels.
            return (corners[0] + corners[2]) * 0.5f;
        }

        private void Point(GameObject go)
        {
            Input.SetMousePosition(Centre(go));
            // One frame after the move lets the UI register the pointer over the object before
            // anything else happens.
            Engine.Step(Frame);
        }

        /// <summary>
        /// Both modifiers are released after every click, whether or not they were pressed.
        /// </summary>
        private static readonly KeyCode[] Modifiers = { KeyCode.LeftControl, KeyCode.LeftShift };

        /// <summary>
        /// The modifiers go down before the pointer moves and stay held through the press frame and
        /// the release frame.
        /// </summary>
        private void Click(GameObject go, bool right, bool ctrl, bool shift)
        {
            if (ctrl) Input.SetKey(KeyCode.LeftControl, true);
            if (shift) Input.SetKey(KeyCode.LeftShift, true);
            Point(go);
            int button = right ? 1 : 0;
            Input.SetMouseButton(button, true);
            Engine.Step(Frame);
            Input.SetMouseButton(button, false);
            Engine.Step(Frame);
            foreach (KeyCode k in Modifiers) Input.SetKey(k, false);
        }

        private void Drag(GameObject from, GameObject to)
        {
            Point(from);
            Input.SetMouseButton(0, true);
            Engine.Step(Frame);
            Vector2 a = Centre(from), b = Centre(to);
            // Five even steps: from (0,0) to (100,50) the pointer passes (20,10), (40,20), (60,30)
            // and (80,40) and stops at (100,50). The button is released there, over the
            // destination.
            for (int i = 1; i <= 5; i++)
            {
                Input.SetMousePosition(Vector2.Lerp(a, b, i / 5f));
                Engine.Step(Frame);
            }
            Input.SetMouseButton(0, false);
            Engine.Step(Frame);
        }

        private void Type(GameObject go, string text)
        {
            // The click focuses the field, and the text is supplied on the next frame.
            Click(go, false, false, false);
            Input.SetString(text);
            Engine.Step(Frame);
        }

        private void Choose(GameObject go, string option)
        {
            // The Dropdown is searched for above the named object and then below it. If none is
            // found, the next line throws a NullReferenceException.
            Dropdown dropdown = go.GetComponentInParent<Dropdown>() ?? go.GetComponentInChildren<Dropdown>();
            go = dropdown.gameObject;
            Click(go, false, false, false);
            // The opened list holds one toggle per option, named "Item N: text".
            Toggle item = go.GetComponentsInChildren<Toggle>().FirstOrDefault(t => t.name.StartsWith("Item ") && t.name.IndexOf(option, StringComparison.OrdinalIgnoreCase) >= 0);
            if (item == null) throw new ArgumentException("the list has no " + option);
            Click(item.gameObject, false, false, false);
        }

        private void Key(KeyCode key)
        {
            Input.SetKey(key, true);
            Engine.Step(Frame);
            Input.SetKey(key, false);
        }

        private void PadCommand(string[] w)
        {
            switch (w[1])
            {
                case "on": ZInput.SetGamepad(true); break;
                case "off": ZInput.SetGamepad(false); break;
                case "stick":
                    // The left stick is tilted for one frame and then centred. The right stick
                    // below is held for half a second.
                    ZInput.SetStick(false, F(w[2]), F(w[3]));
                    Engine.Step(Frame);
                    ZInput.SetStick(false, 0f, 0f);
                    break;
                case "rstick":
                    ZInput.SetStick(true, F(w[2]), F(w[3]));
                    Run(0.5f);
                    ZInput.SetStick(true, 0f, 0f);
                    break;
                default:
                    // A held button stays down for half a second, long enough for what reads it
                    // as held. Buttons named after "with" are down along with it, as a trigger is
                    // held while A is pressed.
                    string[] with = w.SkipWhile(b => b != "with").Skip(1).ToArray();
                    // The "with" buttons go down before the main button and come up after it, so
                    // they cover its whole press.
                    foreach (string b in with) ZInput.SetButton(b, true);
                    ZInput.SetButton(w[1], true);
                    Engine.Step(Frame);
                    if (w.Length > 2 && w[2] == "hold") Run(0.5f);
                    ZInput.SetButton(w[1], false);
                    foreach (string b in with) ZInput.SetButton(b, false);
                    break;
            }
        }

        // The open window as text: every visible line with its control's name, every slot with
        // what it shows, ticks, toggles and slider values.
        public void Screen()
        {
            foreach (Transform t in Shown())
            {
                GameObject go = t.gameObject;
                Component slot = SlotOf(go);
                if (slot != null)
                {
                    // The Icon and Count fields are read by reflection, as Kind and Index are in
                    // SlotName.
                    Image icon = (Image)slot.GetType().GetField("Icon").GetValue(slot);
                    TMP_Text count = (TMP_Text)slot.GetType().GetField("Count").GetValue(slot);
                    string shows = icon != null && icon.enabled && icon.sprite != null ? icon.sprite.name : "-";
                    if (count != null && !string.IsNullOrEmpty(count.text)) shows += " x" + count.text;
                    // Empty slots are left out, so a page of 112 cells reads as what it holds.
                    if (shows != "-") _out.WriteLine("[" + SlotName(slot) + "] " + shows);
                    continue;
                }
                // Objects inside a slot are skipped, so a slot's own icon and count text are not
                // printed a second time as captions.
                if (go.GetComponentInParent(SlotType) != null) continue;
                string caption = Caption(go);
                if (!string.IsNullOrEmpty(caption)) _out.WriteLine(go.name + ": " + caption.Replace("\n", " / "));
                Toggle toggle = go.GetComponent<Toggle>();
                if (toggle != null) _out.WriteLine(go.name + ": [" + (toggle.isOn ? "x" : " ") + "]");
                Slider slider = go.GetComponent<Slider>();
                if (slider != null) _out.WriteLine(go.name + ": = " + slider.value.ToString("0.##", CultureInfo.InvariantCulture));
                Image tick = go.GetComponent<Image>();
                // An Image named "tick" is reported under its parent's name, as checked when the
                // image is enabled.
                if (tick != null && go.name == "tick") _out.WriteLine(go.transform.parent.name + ": [" + (tick.enabled ? "x" : " ") + "]");
            }
        }
    }
}
