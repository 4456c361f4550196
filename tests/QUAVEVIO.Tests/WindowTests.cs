using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QUAVEVIO.Tests
{
    // The window's own layers: the chest picker, the settings, the stand's customizing and its
    // shelf, the tutorials, the pad and the dev tools; then the rules they rest on.
    [Collection("world")]
    public class WindowTests
    {
        private static Inventory Bag => Example.Host.Me.GetInventory();

        private static int Place(string prefab, float x, float z)
        {
            string said = World.Do("place " + prefab + " " + x + " " + z);
            return int.Parse(Regex.Match(said, @"#(\d+) ").Groups[1].Value);
        }

        private static Container Box(int placed) => World.Host.Placed(placed).GetComponentInChildren<Container>();

        private static int Chest(float x, float z, params object[] stacks)
        {
            int n = Place("piece_chest_wood", x, z);
            for (int i = 0; i < stacks.Length; i += 2) World.Do("put " + n + " " + stacks[i] + " " + stacks[i + 1]);
            return n;
        }

        private static int Count(int chest, string prefab) =>
            Box(chest).GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static string Cell(string prefab)
        {
            ItemDrop.ItemData item = Bag.GetAllItems().First(i => i.m_dropPrefab.name == prefab);
            return "bag " + (item.m_gridPos.y * 8 + item.m_gridPos.x);
        }

        private static StorageTerminal Term(int placed) => World.Host.Placed(placed).GetComponent<StorageTerminal>();

        // A storage terminal where the player stands, its window open and a Surtling core (5 m of
        // reach) seated from the bag, the tutorials left off.
        private static int Terminal(float x)
        {
            QUAVEVIOPlugin.ShowTips.Value = false;
            World.Do("give CoreSurtling 1");
            int t = Place("piece_quavevio_terminal", x, 0);
            World.Do("use " + t);
            World.Do("click " + Cell("CoreSurtling") + " ctrl");
            return t;
        }

        // The n-th chip (from 0) of one of the customize page's chip areas: the woods ("row"), the
        // catalogue ("grid") or the stand's things ("items"), counted as the screen lists them.
        private static string Chip(string area, int n)
        {
            Transform box = World.Host.Target("Add to the stand").transform.parent;
            int before = 0;
            foreach (string a in new[] { "row", "grid", "items" })
            {
                if (a == area) return "chip #" + (before + n + 1);
                before += box.Find(a).Cast<Transform>().Count(c => c.gameObject.activeSelf);
            }
            return null;
        }

        private static string Screen() => World.Do("screen");

        private static string StorageSlot(string prefab)
        {
            Match m = Regex.Match(Screen(), @"^\[storage (\d+)\] " + prefab + " x", RegexOptions.Multiline);
            Assert.True(m.Success, prefab + " is not on the storage grid");
            return "storage " + m.Groups[1].Value;
        }

        // The picker's rows as "3 m Stone" from the screen, top to bottom.
        private static List<string> PickRows(string screen) =>
            Regex.Matches(screen, @"^text: (\d+ m)\ntext: (.+)$", RegexOptions.Multiline).Select(m => m.Groups[1].Value + " " + m.Groups[2].Value).ToList();

        [Fact]
        public void PickTheChests()
        {
            float x = World.Area();
            int near = Chest(x + 3, 0, "Stone", 10);
            int far = Chest(x - 5, 0, "Stone", 3, "Resin", 5);
            int woods = Chest(x, 4, "Wood", 20);
            Terminal(x);
            World.Do("click Chests");
            string s = Screen();
            Assert.Equal(new[] { "3 m Stone", "4 m Wood", "5 m Resin  +1" }, PickRows(s));
            Assert.Contains("text: 10", World.Do("point row0") + Screen());

            // Unticked, the woodpile leaves the storage grid; hidden, it leaves the list.
            World.Do("click check #2");
            s = Screen();
            Assert.DoesNotContain("] Wood x", s);
            Assert.Contains("(1 left out)", s);
            World.Do("click Hide unticked");
            Assert.Equal(new[] { "3 m Stone", "5 m Resin  +1" }, PickRows(Screen()));
            World.Do("click Show unticked");
            World.Do("click Tick all");
            Assert.Contains("] Wood x20", Screen());
            World.Do("click Untick all");
            Assert.DoesNotContain("] Stone x", Screen());
            World.Do("click Tick all");
            World.Do("type \"Search... #2\" resin");
            Assert.Empty(PickRows(Screen()));
            World.Do("click By contents");
            Assert.Equal(new[] { "5 m Resin  +1" }, PickRows(Screen()));

            // Carried to the top by its grip (each row's grip holds three grip lines, so the third
            // row's is the ninth), the far chest is drawn from last and the near one first; the
            // near one's role draws the wood the player puts in, over the far one's higher place.
            World.Do("key Escape");
            World.Do("click Chests");
            World.Do("drag grip #9 to row0");
            Assert.Equal(new[] { "5 m Resin  +1", "3 m Stone", "4 m Wood" }, PickRows(Screen()));
            Assert.True(Priority.Get(Box(far)) > Priority.Get(Box(near)));
            World.Do("choose row1 Materials");
            Assert.Equal(Category.Materials, Role.Get(Box(near)));
            Assert.Contains("ping", World.Do("click row0 right"));
            World.Do("key Escape");
            World.Do("click " + StorageSlot("Stone") + " shift");
            World.Do("slide Slider 3");
            World.Do("click OK");
            World.Do("click bag 20");
            Assert.Equal(7, Count(near, "Stone"));
            Assert.Equal(3, Count(far, "Stone"));
            World.Do("give Wood 5");
            World.Do("click " + Cell("Wood") + " ctrl");
            Assert.Equal(5, Count(near, "Wood"));
            Assert.Equal(20, Count(woods, "Wood"));
        }

        [Fact]
        public void Settings()
        {
            float x = World.Area();
            QUAVEVIOPlugin.FrameLight.Value = 1f;
            StorageTerminal st = Term(Terminal(x));
            World.Do("click Settings");
            World.Do("click Tutorials: off");
            Assert.True(QUAVEVIOPlugin.ShowTips.Value);
            Assert.Contains("Tutorials: on", Screen());
            World.Do("slide slider #2 0.37");
            Assert.Equal(0.35f, QUAVEVIOPlugin.FrameLight.Value, 3);
            Assert.Equal(0.35f, World.Host.Target("frame_light").GetComponent<Image>().color.a, 3);
            Assert.Contains("35%", Screen());

            // Leaving with a thing added to the stand asks first: Keep stays, Discard drops it,
            // Save keeps it on the terminal.
            World.Do("click Customize");
            World.Do("click " + Chip("grid", 0));
            Assert.True(st.Unsaved);
            World.Do("click Done");
            Assert.Contains("Keep editing", Screen());
            World.Do("click Keep editing");
            Assert.Contains("text: Customize", Screen());
            World.Do("click Done");
            World.Do("click Discard #2");
            Assert.False(st.Unsaved);
            Assert.Equal(4, st.Items.Count);
            Assert.DoesNotContain("Back to settings", Screen());
            World.Do("click Settings");
            World.Do("click Customize");
            World.Do("click " + Chip("grid", 0));
            World.Do("click Done");
            World.Do("click Save #2");
            Assert.False(st.Unsaved);
            Assert.Equal(5, st.Items.Count);
            World.Do("click Settings");
            World.Do("click Tutorials: on");
            Assert.False(QUAVEVIOPlugin.ShowTips.Value);
            World.Do("click Done");
            Assert.DoesNotContain("Tutorials:", Screen());
        }

        private static Color Glow(Transform stand) =>
            stand.GetComponentsInChildren<MeshRenderer>().First(r => r.name.StartsWith("emblem")).sharedMaterial.GetColor("_EmissionColor");

        [Fact]
        public void CustomizeTheStand()
        {
            float x = World.Area();
            World.Do("give Wood 1");
            World.Do("give RoundLog 1");
            StorageTerminal st = Term(Terminal(x));
            Transform stand = st.transform;
            World.Do("click Settings");
            World.Do("click Customize");
            World.Do("click " + Chip("row", 1));
            Assert.Equal(1, st.Wood);
            Assert.Contains("Corewood", Screen());
            Assert.True(stand.Find("quavevio_stand_1").gameObject.activeSelf);
            Assert.False(stand.Find("quavevio_stand_0").gameObject.activeSelf);
            World.Do("click Round");
            Assert.Equal(2, st.Top);
            Assert.True(stand.Find("quavevio_stand_1/top_round").gameObject.activeSelf);
            Assert.False(stand.Find("quavevio_stand_1/top_square").gameObject.activeSelf);

            MeshFilter block = stand.Find("quavevio_stand_1").GetComponentsInChildren<MeshFilter>()[0];
            Mesh asBuilt = block.sharedMesh;
            World.Do("slide slider #2 2.5");
            Assert.Equal(2.5f, st.Wear, 2);
            Assert.NotSame(asBuilt, block.sharedMesh);
            Color lit = Glow(stand);
            World.Do("slide slider #3 0");
            Assert.Equal(0f, st.Glow, 2);
            Assert.NotEqual(lit, Glow(stand));
            Assert.Equal(Color.black, Glow(stand));

            Transform core = stand.GetComponentsInChildren<Transform>().First(c => c.name == "quavevio_core_visual");
            Assert.NotEqual(Quaternion.identity, core.localRotation);
            World.Do("choose Tumble Still");
            Assert.Equal(Niflheim.Cores.CoreFloatStyle.Still, st.Float);
            Assert.Equal(Quaternion.identity, core.localRotation);

            // The preview's camera orbits under a drag and comes nearer under the wheel (the pad
            // pans it, in Gamepad).
            Transform eye = GameObject.Find("quavevio_preview_camera").transform;
            Vector3 look = eye.forward;
            World.Do("drag picture to Add book");
            Assert.True(Vector3.Angle(look, eye.forward) > 10f);
            float far = Vector3.Distance(eye.position, stand.position);
            World.Do("scroll picture 2");
            Assert.True(Vector3.Distance(eye.position, stand.position) < far - 0.3f);
        }

        // What stands on the terminal: one pivot a placed thing.
        private static List<Transform> Standing(StorageTerminal st) =>
            st.transform.Cast<Transform>().Where(c => c.name == "quavevio_item" && c.gameObject.activeSelf).ToList();

        [Fact]
        public void TheShelf()
        {
            float x = World.Area();
            World.Do("give Coins 1");
            World.Do("give Resin 1");
            int t = Terminal(x);
            StorageTerminal st = Term(t);
            World.Do("click Settings");
            World.Do("click Customize");
            World.Do("type \"Search things...\" coin");
            Assert.Contains("text: 2 things", Screen());
            Assert.Contains("Pile of coins   (Item)", World.Do("point " + Chip("grid", 0)) + Screen());

            // Added, the pile is picked; moved, turned, made bigger, doubled and the double
            // deleted, it stands as set in the draft.
            World.Do("click " + Chip("grid", 0));
            Assert.Equal(5, st.Items.Count);
            Assert.True(st.Unsaved);
            World.Do("click Left");
            World.Do("click CW");
            World.Do("click +");
            Stand.Placed pile = st.Items[4];
            Assert.True(pile.Moved.x > 0f && pile.Turned.y > 0f && pile.Size > 1f);
            World.Do("click Duplicate");
            Assert.Equal(6, st.Items.Count);
            World.Do("click Delete");
            Assert.Equal(5, st.Items.Count);

            // A book in a typed colour: the hex sets R, G and B, and a swatch replaces them.
            World.Do("type \"InputField #5\" 336699");
            string s = Screen();
            Assert.Contains("Text: 51", s);
            Assert.Contains("Text: 153", s);
            World.Do("type \"InputField #2\" 255");
            Assert.Contains("Text: FF6699", Screen());
            World.Do("click Add book");
            Assert.Equal("#FF6699", st.Items.Last().Id);
            World.Do("click Save");
            Assert.False(st.Unsaved);
            string line = World.Host.Placed(t).GetComponent<ZNetView>().GetZDO().GetString("quavevio_items");
            Assert.Contains("~#FF6699~", line);
            Assert.Equal(6, Standing(st).Count);

            // Unsaved changes are thrown away by Discard.
            World.Do("click " + Chip("grid", 0));
            Assert.Equal(7, Standing(st).Count);
            World.Do("click Discard");
            Assert.Equal(6, st.Items.Count);
            Assert.Equal(6, Standing(st).Count);
            Assert.Equal(line, World.Host.Placed(t).GetComponent<ZNetView>().GetZDO().GetString("quavevio_items"));
        }

        // Whether the spotlight's hole is over a part: its middle under none of the four shades.
        private static bool Lit(GameObject part)
        {
            var shades = Object.FindObjectsOfType<Image>().Where(i => i.name == "shade" && i.gameObject.activeInHierarchy).ToList();
            bool Under(Vector2 p) => shades.Any(i => RectTransformUtility.RectangleContainsScreenPoint(i.rectTransform, p, null));
            return shades.Count == 4 && !Under(Example.Host.Centre(part));
        }

        [Fact]
        public void Tutorials()
        {
            float x = World.Area();
            int t = Terminal(x);
            World.Do("click Settings");
            World.Do("click Show every tutorial again");
            Assert.True(QUAVEVIOPlugin.ShowTips.Value);
            Assert.Contains("1 of 5", Screen());
            Assert.True(Lit(World.Host.Target("area")));
            Assert.False(Lit(World.Host.Target("area #2")));
            World.Do("click Next");
            Assert.Contains("2 of 5", Screen());
            Assert.True(Lit(World.Host.Target("area #2")));
            for (int i = 0; i < 3; i++) World.Do("click Next");
            Assert.Contains("5 of 5", Screen());
            World.Do("click Got it");
            Assert.DoesNotContain("of 5</color>", Screen());
            World.Do("key Tab");
            World.Do("use " + t);
            Assert.DoesNotContain("of 5</color>", Screen());

            // A dormant terminal is a kind of window not yet seen; an ordinary core offered to
            // it brings the hint, and Never ends them all.
            World.Do("key Tab");
            World.Do("give SurtlingCore 1");
            World.Do("use " + Place("piece_quavevio_terminal", x, 3));
            Assert.Contains("The socket   <color=#9e9178>1 of 3", Screen());
            World.Do("click Next");
            World.Do("click Next");
            World.Do("click Got it");
            Assert.DoesNotContain("of 3</color>", Screen());
            World.Do("click " + Cell("SurtlingCore") + " ctrl");
            Assert.Contains("text: Too weak", Screen());
            World.Do("click No more tutorials");
            Assert.False(QUAVEVIOPlugin.ShowTips.Value);
            Assert.DoesNotContain("Too weak", Screen());
        }

        private static GameObject Focus => UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject;

        // The d-pad pressed toward a control until the pad's focus rests on it.
        private static void PadTo(string what)
        {
            GameObject target = World.Host.Target(what);
            target = target.GetComponentInParent<Selectable>()?.gameObject ?? target;
            for (int i = 0; i < 30 && Focus != target; i++)
            {
                Vector2 d = Example.Host.Centre(target) - Example.Host.Centre(Focus);
                // A slider keeps left and right for its value, so the way off it is up or down.
                bool across = System.Math.Abs(d.x) > System.Math.Abs(d.y) && Focus.GetComponent<Slider>() == null;
                World.Do("pad JoyDPad" + (across ? (d.x > 0 ? "Right" : "Left") : (d.y > 0 ? "Up" : "Down")));
            }
            Assert.Same(target, Focus);
        }

        // A button pressed with another held: the pad's move (JoyRTrigger) or split (JoyLTrigger).
        private static string PadWith(string held, string line)
        {
            ZInput.SetButton(held, true);
            try { return World.Do(line); }
            finally { ZInput.SetButton(held, false); }
        }

        [Fact]
        public void Gamepad()
        {
            float x = World.Area();
            QUAVEVIOPlugin.ShowTips.Value = false;
            World.Do("give CoreGuck 1");
            int t = Place("piece_quavevio_terminal", x, 0);
            for (int i = 0; i < 14; i++) Chest(x + 1 + i % 4, 1 + i / 4, "Stone", i + 1);
            World.Do("pad on");
            World.Do("use " + t);
            string s = Screen();
            Assert.Contains("Hold [RT] and press [A] on a core in your bag", s);
            Assert.Contains("pad_hint: [A] Pick up or make   [RT]+[A] Seat a core   [B] Close", s);

            // Moved by its trigger, the core goes straight to the socket.
            PadTo(Cell("CoreGuck"));
            PadWith("JoyRTrigger", "pad JoyButtonA");
            Assert.Equal(Niflheim.Cores.CoreTier.Guck, Term(t).Tier);
            // Split by the other trigger, a stack asks how many.
            PadTo(StorageSlot("Stone"));
            PadWith("JoyLTrigger", "pad JoyButtonA");
            Assert.Contains("Text: OK", Screen());
            World.Do("pad JoyButtonB");
            Assert.DoesNotContain("Text: OK", Screen());
            // Asked again, the d-pad sets the amount and A on the dial takes it, as Return does.
            PadTo(StorageSlot("Stone"));
            PadWith("JoyLTrigger", "pad JoyButtonA");
            World.Do("pad JoyDPadLeft");
            World.Do("pad JoyButtonA");
            Assert.Matches(@"(?m)^amount: 52$", Screen());
            World.Do("pad JoyButtonB");

            // The bumpers page the chest list; B steps back out of it, then closes the window.
            PadTo("Chests");
            World.Do("pad JoyButtonA");
            s = Screen();
            Assert.Contains("[LB]/[RB] Scroll", s);
            List<string> top = PickRows(s);
            World.Do("pad JoyRBumper");
            Assert.NotEqual(top, PickRows(Screen()));
            World.Do("pad JoyLBumper");
            Assert.Equal(top, PickRows(Screen()));
            World.Do("pad JoyButtonB");
            Assert.Empty(PickRows(Screen()));

            // The right stick turns the preview, and with the right trigger held pans it.
            PadTo("Settings");
            World.Do("pad JoyButtonA");
            PadTo("Customize");
            World.Do("pad JoyButtonA");
            Transform eye = GameObject.Find("quavevio_preview_camera").transform;
            Vector3 look = eye.forward, at = eye.position;
            World.Do("pad rstick 1 0");
            Assert.True(Vector3.Angle(look, eye.forward) > 10f);
            look = eye.forward;
            at = eye.position;
            PadWith("JoyRTrigger", "pad rstick 0 1");
            Assert.True(Vector3.Angle(look, eye.forward) < 0.1f);
            Assert.True(Vector3.Distance(at, eye.position) > 0.2f);
            World.Do("pad JoyButtonB");
            World.Do("pad JoyButtonB");
            World.Do("pad JoyButtonB");
            Assert.False(TerminalGui.IsOpen);
            World.Do("pad off");
        }

        // With the dev-tools plug-in loaded (a second example run with --dev): the prefab dump, the
        // window's layout in the log, the stand's preview pictures and the line's traces.
        [Fact]
        public void DevTools()
        {
            string bin = System.AppContext.BaseDirectory, root = System.IO.Path.Combine(bin, "BepInEx");
            string dump = System.IO.Path.Combine(root, "quavevio-prefabs.txt"), pictures = System.IO.Path.Combine(root, "quavevio-previews");
            System.IO.File.Delete(dump);
            if (System.IO.Directory.Exists(pictures)) System.IO.Directory.Delete(pictures, true);
            string commands = System.IO.Path.GetTempFileName();
            System.IO.File.WriteAllLines(commands, new[]
            {
                "give CoreSurtling 2", "place piece_quavevio_automation 3 0", "place smelter 3 3", "use 1", "click No more tutorials",
                "click bag 8 ctrl", "click Choose machines", "click Tick all", "click Done", "click Refill", "wait 1", "key Tab",
                "place piece_quavevio_terminal 0 0", "use 3", "click bag 8 ctrl", "click Settings", "click Customize",
                "wait 2", "type \"Search things...\" zzzz", "click Try every choice", "click Save", "type zzzz candle", "click Try every choice", "wait 6",
                "type candle light", "click Try every choice", "use 3", "click Settings", "click Customize", "screen",
            });
            var start = new System.Diagnostics.ProcessStartInfo("dotnet", "\"" + System.IO.Path.Combine(bin, "example.dll") + "\" --dev \"" + commands + "\"")
            {
                RedirectStandardOutput = true, WorkingDirectory = bin
            };
            string log;
            using (var run = System.Diagnostics.Process.Start(start))
            {
                log = run.StandardOutput.ReadToEnd();
                run.WaitForExit();
            }
            System.IO.File.Delete(commands);

            Assert.Contains("prefab dump: ", log);
            Assert.Contains("piece_quavevio_terminal", System.IO.File.ReadAllText(dump));
            Assert.Matches(@"layout: Storage Terminal, awake, customize, \d+ pieces", log);
            Assert.Contains("[settings] button \"Customize\"", log);
            Assert.Contains("line: smelter(Clone) refill Fuel: room for 20, nothing usable in 0 input chest(s)", log);
            Assert.Contains("preview: saved ", log);
            Assert.Contains("sweep: sheet 01", log);
            Assert.DoesNotContain("sweep: still running", log);
            // Using the terminal again stops a sweep, and the stand it was showing comes back.
            Assert.Matches(@"sweep: stopped[\s\S]*text: <color=#9e9178>Saved</color>", log);
            foreach (string png in new[] { "opened.png", "sweep-01.png" })
                Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, System.IO.File.ReadAllBytes(System.IO.Path.Combine(pictures, png)).Take(4).ToArray());
        }


        // ---- the rules

        private static ItemDrop.ItemData Item(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData;

        // A chest's number reads clamped to ±100000; an order is numbered from its length down,
        // the first chest highest, a missing chest still using up its number; and a remembered
        // read keeps the first number it saw.
        [Fact]
        public void PriorityClampsAndNumbersAnOrder()
        {
            float x = World.Area();
            Container a = Box(Chest(x, 5)), b = Box(Chest(x + 2, 5)), c = Box(Chest(x + 4, 5));
            Assert.Equal(0, Priority.Get(a));
            Writeback.Zdo(a).Set(Priority.Key, 250000);
            Writeback.Zdo(b).Set(Priority.Key, -250000);
            Assert.Equal(100000, Priority.Get(a));
            Assert.Equal(-100000, Priority.Get(b));

            System.Func<Container, int> seen = Priority.Remembered();
            Assert.Equal(100000, seen(a));
            bool done = false;
            Priority.SetOrder(new List<Container> { c, null, a, b }, () => done = true);
            World.Do("wait 0.5");
            Assert.True(done);
            Assert.Equal(new[] { 4, 2, 1 }, new[] { c, a, b }.Select(Priority.Get));
            Assert.Equal(100000, seen(a));
            Assert.Equal(2, Priority.Remembered()(a));
        }

        // Item types fall into the role categories; a stored role outside 1..8 reads as Any and a
        // set one is clamped into 0..8; a chest of the item's role wants it most, a plain one
        // less, one of another role not at all.
        [Fact]
        public void RolesAndCategories()
        {
            var type = new Dictionary<ItemDrop.ItemData.ItemType, Category>
            {
                { ItemDrop.ItemData.ItemType.Material, Category.Materials }, { ItemDrop.ItemData.ItemType.Consumable, Category.Food },
                { ItemDrop.ItemData.ItemType.Fish, Category.Food }, { ItemDrop.ItemData.ItemType.Torch, Category.Weapons },
                { ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft, Category.Weapons }, { ItemDrop.ItemData.ItemType.Trinket, Category.Armor },
                { ItemDrop.ItemData.ItemType.Utility, Category.Armor }, { ItemDrop.ItemData.ItemType.AmmoNonEquipable, Category.Ammo },
                { ItemDrop.ItemData.ItemType.Tool, Category.Tools }, { ItemDrop.ItemData.ItemType.Trophy, Category.Trophies },
                { ItemDrop.ItemData.ItemType.Customization, Category.Misc },
            };
            foreach (var pair in type)
            {
                ItemDrop.ItemData item = Item("Stone").Clone();
                item.m_shared = new ItemDrop.ItemData.SharedData { m_itemType = pair.Key };
                Assert.Equal(pair.Value, Categories.Of(item));
            }
            Assert.Equal(Category.Misc, Categories.Of(null));
            Assert.Equal("Food", Categories.Shown(Category.Food));

            float x = World.Area();
            Container box = Box(Chest(x, 5)), other = Box(Chest(x + 2, 5));
            foreach (int stored in new[] { 0, 9, 40, -2 })
            {
                Writeback.Zdo(box).Set(Role.Key, stored);
                Assert.Equal(Category.Any, Role.Get(box));
            }
            Assert.Equal(1, Role.Affinity(box, Item("Stone")));
            Role.Set(box, (Category)12);
            Role.Set(other, (Category)(-3));
            World.Do("wait 0.5");
            Assert.Equal(Category.Misc, Role.Get(box));
            Assert.Equal(0, Writeback.Zdo(other).GetInt(Role.Key, 7));
            Role.Set(box, Category.Materials);
            World.Do("wait 0.5");
            Assert.Equal(2, Role.Affinity(box, Item("Stone")));
            Assert.Equal(0, Role.Affinity(box, Item("CookedMeat")));
        }

        // The stand's line: written with three decimals and read back, moves held within 1.5 m,
        // sizes within 0.2 to 4, broken and unknown entries dropped, "-" for none; the holder is
        // always there, once and first; the core follows the holder as it is moved and sized.
        [Fact]
        public void TheStandsItemLine()
        {
            Assert.Equal("-", Stand.WriteItems(new List<Stand.Placed>()));
            Stand.Slot holder = Stand.Slots.First(s => s.Always);
            Assert.Equal(holder.Key, Assert.Single(Stand.ReadItems(null, "-")).Slot);

            var items = new List<Stand.Placed>
            {
                new Stand.Placed { Slot = "quavevio_look_light", Id = "Candle_resin", Moved = new Vector3(0.12345f, 0f, -0.5f), Turned = new Vector3(0f, 90f, 0f), Size = 1.5f },
                new Stand.Placed { Slot = holder.Key, Id = holder.Default, Size = 2f },
                new Stand.Placed { Slot = holder.Key, Id = holder.Default, Size = 3f },
            };
            string line = Stand.WriteItems(items);
            Assert.StartsWith("quavevio_look_light~Candle_resin~0.123~0~-0.5~0~90~0~1.5;", line);
            line += ";quavevio_look_light~Candle_resin~9~0~0~0~0~0~x;quavevio_look_light~nothing~0~0~0~0~0~0~1;quavevio_look_light~Candle_resin~0";
            List<Stand.Placed> read = Stand.ReadItems(null, line);
            Assert.Equal(new[] { holder.Key, "quavevio_look_light", "quavevio_look_light" }, read.Select(p => p.Slot));
            Assert.Equal(2f, read[0].Size);
            Assert.Equal(0.123f, read[1].Moved.x, 4);
            Assert.Equal(90f, read[1].Turned.y);
            Assert.Equal(Stand.Reach, read[2].Moved.magnitude, 4);
            Assert.Equal(Stand.Smallest, read[2].Size);

            Stand.CorePlace(new List<Stand.Placed> { new Stand.Placed { Slot = holder.Key, Id = holder.Default } }, out Vector3 at, out float size);
            Assert.Equal(Stand.CoreAt, at);
            Assert.Equal(1f, size);
            var moved = new Stand.Placed { Slot = holder.Key, Id = holder.Default, Moved = new Vector3(0f, 0.1f, 0f), Size = 2f };
            Stand.CorePlace(new List<Stand.Placed> { items[0], moved }, out at, out size);
            Assert.Equal(2f, size);
            Assert.True(Vector3.Distance(holder.Start + moved.Moved + (Stand.CoreAt - holder.Start) * 2f, at) < 1e-4f);
        }

        // A cube cut across keeps what lies above the height, in its own space and allowing for
        // its placement's height and scale; a cut above it all gives nothing; the same cut is
        // made once; an unreadable mesh is read back first.
        [Fact]
        public void MeshCutKeepsWhatIsAbove()
        {
            Mesh Cube()
            {
                var m = new Mesh { name = "cube" };
                var v = new List<Vector3>();
                for (int i = 0; i < 8; i++) v.Add(new Vector3((i & 1) - 0.5f, ((i >> 1) & 1) - 0.5f, ((i >> 2) & 1) - 0.5f));
                m.vertices = v.ToArray();
                m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
                m.RecalculateBounds();
                return m;
            }
            Transform placed = new GameObject("placed").transform;
            placed.localPosition = new Vector3(0f, 1f, 0f);
            placed.localScale = new Vector3(1f, 2f, 1f);
            Mesh cube = Cube();
            Mesh top = MeshCut.Above(cube, placed, 1.5f);
            Assert.Equal(0.25f, top.bounds.min.y, 3);
            Assert.Equal(0.5f, top.bounds.max.y, 3);
            Assert.Equal(1f, top.bounds.size.x, 3);
            Assert.Same(top, MeshCut.Above(cube, placed, 1.5f));
            Assert.Null(MeshCut.Above(cube, placed, 2.5f));
            Assert.Equal(-0.5f, MeshCut.Above(cube, placed, -1f).bounds.min.y, 3);
            Mesh sealedCube = Cube();
            sealedCube.UploadMeshData(true);
            Assert.Equal(0.25f, MeshCut.Above(sealedCube, placed, 1.5f).bounds.min.y, 3);
            Object.Destroy(placed.gameObject);
        }
    }
}
