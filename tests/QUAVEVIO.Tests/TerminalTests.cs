using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace QUAVEVIO.Tests
{
    // The terminal itself: loading, hovering, the window opening and closing, the core socket,
    // the reading test, the dormant ladder, messages and the chest handoff; then the rules of
    // the terminal's settings and replies and of the word table.
    [Collection("world")]
    public class TerminalTests
    {
        // The tutorial boxes cover the window; these tests are about what lies under them. The
        // other settings they rest on are put back to what a fresh game has.
        public TerminalTests()
        {
            QUAVEVIOPlugin.ShowTips.Value = false;
            QUAVEVIOPlugin.ReadingTest.Value = QUAVEVIOPlugin.RespectWards.Value = true;
            Niflheim.Cores.CoreUnlock.ByKill = false;
            foreach (var cap in QUAVEVIOPlugin.Caps) cap.Value = (float)cap.DefaultValue;
        }

        private static Player Me => Example.Host.Me;

        // A patch of its own, with the player at full health.
        private static float Area()
        {
            float x = World.Area();
            Me.SetHealth(Me.GetMaxHealth());
            return x;
        }

        private static int Num(string said) => int.Parse(Regex.Match(said, @"#(\d+) ").Groups[1].Value);

        private static int Place(string what, float x, float z, string by = "") => Num(World.Do($"place {what} {x} {z} {by}"));

        // A terminal built from the hammer at (x, 0), paid for from the bag, the player two
        // metres before it.
        private static int Terminal(float x, string prefab = "piece_quavevio_terminal")
        {
            World.Do("give RoundLog 5");
            World.Do("give FineWood 5");
            Place("piece_workbench", x - 4, 0);
            return Num(World.Do($"build {prefab} {x} 0"));
        }

        private static StorageTerminal Stand(int n) => World.Host.Placed(n).GetComponent<StorageTerminal>();

        // The bag cell of the window that shows the item.
        private static string Cell(string prefab) => Regex.Match(World.Do("screen"), @"\[(bag \d+)\] " + prefab + @"\b").Groups[1].Value;

        private static int Held(string prefab) => Me.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static Color Emblem(int n) => World.Host.Placed(n).GetComponentsInChildren<MeshRenderer>(true)
            .First(r => r.name == "emblem").sharedMaterial.GetColor("_EmissionColor");

        private static void Seat(int n)
        {
            World.Do("give CoreSurtling 1");
            World.Do($"use {n}");
            World.Do("click " + Cell("CoreSurtling") + " ctrl");
        }

        // ---- the jobs

        [Fact]
        public void Load()
        {
            string all = World.Out.ToString();
            string boot = all.Substring(0, all.IndexOf("QUAVEVIO " + QUAVEVIOPlugin.Version + " loaded", StringComparison.Ordinal));
            Assert.Matches(@"words: \d{3} lines of English loaded", boot);
            Assert.DoesNotContain("failed", boot);

            // Every hook class is applied.
            Assembly plugin = typeof(QUAVEVIOPlugin).Assembly;
            var hooks = plugin.GetTypes().Where(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0).ToList();
            var applied = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(i => i.Prefixes.Concat(i.Postfixes).Concat(i.Transpilers).Concat(i.Finalizers))
                .Where(p => p.owner == QUAVEVIOPlugin.Guid).Select(p => p.PatchMethod.DeclaringType).ToHashSet();
            Assert.True(hooks.Count >= 20);
            Assert.All(hooks, h => Assert.Contains(h, applied));

            // The settings are in the config file, the admin ones marked so.
            string cfg = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, QUAVEVIOPlugin.Guid + ".cfg"));
            foreach (string section in new[] { "Automation", "Radius", "Access", "Terminal", "Crafting", "Window", "Appearance", "Tutorials" })
                Assert.Contains("[" + section + "]", cfg);
            Assert.Contains("CapL7Frost = ", cfg);
            bool Admin(BepInEx.Configuration.ConfigEntryBase e) => e.Description.Tags.OfType<ConfigurationManagerAttributes>().Any(a => a.IsAdminOnly == true);
            Assert.True(Admin(QUAVEVIOPlugin.Caps[6]) && Admin(QUAVEVIOPlugin.ReadingTest) && Admin(QUAVEVIOPlugin.RespectWards));
            Assert.False(Admin(QUAVEVIOPlugin.BagRows) || Admin(QUAVEVIOPlugin.ShowTips));

            // Both pieces are in the hammer's Crafting tab and cost five core wood and five fine wood.
            float x = Area();
            foreach (string prefab in new[] { "piece_quavevio_terminal", "piece_quavevio_automation" })
            {
                GameObject piece = ObjectDB.instance.GetItemPrefab("Hammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces.First(p => p.name == prefab);
                Assert.Equal(Piece.PieceCategory.Crafting, piece.GetComponent<Piece>().m_category);
                World.Do("give RoundLog 5");
                World.Do("give FineWood 4");
                Place("piece_workbench", x - 4, 0);
                Assert.Contains("(not built)", World.Do($"build {prefab} {x} 0"));
                World.Do("give FineWood 1");
                Assert.Contains("built at", World.Do($"build {prefab} {x} 0"));
                Assert.Empty(Me.GetInventory().GetAllItems());
                x += 8;
            }
        }

        [Fact]
        public void HoverTellsWhatTheTerminalIsAndReaches()
        {
            float x = Area();
            int t = Terminal(x);
            Assert.StartsWith("Storage Terminal\nThe core socket is empty\n[E] Open it to seat a core\n", World.Do($"hover {t}"));

            Place("piece_chest_wood", x + 2, 1);
            Place("piece_chest_wood", x - 2, 1);
            Place("piece_chest_wood", x + 9, 1);
            World.Do("give CoreGuck 1");
            World.Do($"use {t}");
            World.Do("click " + Cell("CoreGuck") + " ctrl");
            World.Do("slide slider 9");
            World.Do("click core");
            World.Do("give CoreSurtling 1");
            World.Do("click " + Cell("CoreSurtling") + " ctrl");
            World.Do("key Escape");
            Assert.False(TerminalGui.IsOpen);
            // Looked away from, the ring goes out; looked at, it shows the reach.
            World.Do($"walk {x} -6");
            World.Do("wait 4");
            Assert.Null(World.Host.Placed(t).GetComponentInChildren<CircleProjector>(false));
            World.Do($"walk {x} -2");

            string hover = World.Do($"hover {t}");
            Assert.Contains("Storage Terminal\nSurtling core  5 m <color=orange>(asked for 9 m, held back by the core)</color>\n2 containers in reach\n[E] Open", hover);
            CircleProjector ring = World.Host.Placed(t).GetComponentInChildren<CircleProjector>(false);
            Assert.NotNull(ring);
            Assert.Equal(5f, ring.m_radius);

            int a = Terminal(x + 30, "piece_quavevio_automation");
            Place("smelter", x + 32, 2);
            Seat(a);
            World.Do("key Escape");
            // The count is of the machines on the line, not of those in reach.
            Assert.Contains("Automation Terminal\nSurtling core  5 m\n0 machines on this line", World.Do($"hover {a}"));
        }

        [Fact]
        public void WindowOpensClosesAndHoldsTheGameBack()
        {
            float x = Area();
            int t = Terminal(x);
            World.Do("give CookedMeat 5");
            Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CookedMeat").m_gridPos = new Vector2i(0, 0);

            Assert.Contains("HoverName: Storage Terminal", World.Do("screen"));
            World.Do($"use {t}");
            Assert.True(TerminalGui.IsOpen);
            string shown = World.Do("screen");
            Assert.Contains("text: Storage Terminal", shown);
            // The game holds back: no crosshair name, no inventory screen on Tab, no hotbar.
            Assert.DoesNotContain("HoverName:", shown);
            World.Do("key Tab");
            World.Do("key Alpha1");
            Assert.False(InventoryGui.instance.m_player.activeSelf);
            Assert.Equal(5, Held("CookedMeat"));
            Assert.True(TerminalGui.IsOpen);

            // Escape steps back a layer at a time, and the game menu does not come up with it.
            World.Do("click Settings");
            Assert.Contains("Done", World.Do("screen"));
            World.Do("key Escape");
            Assert.True(TerminalGui.IsOpen);
            Assert.DoesNotContain("Done", World.Do("screen"));
            World.Do("key Escape");
            Assert.False(TerminalGui.IsOpen);
            Assert.False(Menu.IsVisible());

            // Tab closes it from a layer over the window; so does walking away.
            World.Do($"use {t}");
            World.Do("click Settings");
            World.Do("key Tab");
            Assert.False(TerminalGui.IsOpen);
            World.Do($"use {t}");
            World.Do($"walk {x} 5");
            Assert.True(TerminalGui.IsOpen);
            World.Do($"walk {x} 7");
            Assert.False(TerminalGui.IsOpen);

            // With the window shut the hotbar works again.
            World.Do($"walk {x} -2");
            World.Do("key Alpha1");
            Assert.Equal(4, Held("CookedMeat"));

            // Another player's ward keeps this one out.
            Place("guard_stone", x + 3, 3, "by Astrid");
            string said = World.Do($"use {t}");
            Assert.False(TerminalGui.IsOpen);
            Assert.Contains("[Message: Center] Private zone", said);
        }

        [Fact]
        public void CoreSeatsAndComesBack()
        {
            float x = Area();
            int t = Terminal(x);
            World.Do("give CoreSurtling 1");
            World.Do("give SurtlingCore 1");
            World.Do($"use {t}");
            Assert.Equal(Color.black, Emblem(t));

            // An ordinary core is refused and stays in the bag.
            World.Do("click " + Cell("SurtlingCore") + " ctrl");
            Assert.Equal(1, Held("SurtlingCore"));
            Assert.Equal(Niflheim.Cores.CoreTier.None, Stand(t).Tier);
            Assert.Contains("<color=#ff8a70ff>An ordinary core is too weak for this terminal.</color>", World.Do("screen"));

            // Dropped on the socket, a core of the seven sits there and lights the stand.
            World.Do("drag " + Cell("CoreSurtling") + " to core");
            Assert.Equal(0, Held("CoreSurtling"));
            string shown = World.Do("screen");
            Assert.Contains("[core] CoreSurtling", shown);
            Assert.Contains("Surtling core seated", shown);
            Transform floating = World.Host.Placed(t).transform.Find("quavevio_core_visual");
            Assert.True(floating != null && floating.position.y > 1f);
            Color lit = Emblem(t), want = Niflheim.Cores.CoreInfo.Colour(Niflheim.Cores.CoreTier.Surtling);
            Assert.True(lit.r > 0f);
            Assert.Equal(want.g / want.r, lit.g / lit.r, 2);
            Color frame = World.Host.Target("frame_light").GetComponent<Image>().color;
            Assert.Equal(new Color(1f, want.g / want.r, want.b / want.r, QUAVEVIOPlugin.FrameLight.Value), frame);

            // A click on it gives it back to the bag, and the stand goes dark.
            World.Do("click core");
            Assert.Equal(1, Held("CoreSurtling"));
            Assert.Equal(Niflheim.Cores.CoreTier.None, Stand(t).Tier);
            Assert.Equal(Color.black, Emblem(t));
            Assert.Null(World.Host.Placed(t).transform.Find("quavevio_core_visual"));
            Assert.Equal(0f, World.Host.Target("frame_light").GetComponent<Image>().color.a);

            // With the bag full it lands at the player's feet.
            World.Do("click " + Cell("CoreSurtling") + " ctrl");
            while (Me.GetInventory().GetEmptySlots() > 0) Me.GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
            World.Do("click core");
            Assert.Matches(@"CoreSurtling\S* x1 at \(" + x + @", -[12]", World.Do("ground"));
        }

        [Fact]
        public void ReadingTestCarriesOnOrBlowsUp()
        {
            float x = Area();
            int t = Terminal(x);
            // Seating a core wakes the terminal and forgets earlier refusals.
            Seat(t);
            World.Do("click core");
            World.Do("give SurtlingCore 6");
            for (int i = 0; i < 3; i++) World.Do("click " + Cell("SurtlingCore") + " ctrl");
            string shown = World.Do("screen");
            Assert.Contains("Words in the stone", shown);
            Assert.Equal(4, Regex.Matches(shown, @"tickbox: \[ \]").Count);

            // Each paragraph is ticked in turn, then Yes carries on.
            for (int i = 1; i <= 4; i++)
            {
                World.Do("click I have read this #" + i);
                Assert.Equal(i, Regex.Matches(World.Do("screen"), @"tickbox: \[x\]").Count);
            }
            World.Do("click Yes");
            Assert.DoesNotContain("Words in the stone", World.Do("screen"));
            Assert.True(TerminalGui.IsOpen);
            Assert.Equal(6, Held("SurtlingCore"));

            // Three more, and No: the terminal goes, what it was built from drops, the player
            // is thrown back and spared the fall.
            for (int i = 0; i < 3; i++) World.Do("click " + Cell("SurtlingCore") + " ctrl");
            Vector3 was = Me.transform.position;
            string said = World.Do("click No");
            Assert.False(TerminalGui.IsOpen);
            Assert.Contains("[Message: Center] You would not wait. Neither would the terminal.", said);
            Assert.True(World.Host.Placed(t) == null);
            string ground = World.Do("ground");
            Assert.Contains("RoundLog", ground);
            Assert.Contains("FineWood", ground);
            Assert.True(Me.transform.position.z < was.z - 1f);
            Me.transform.position = new Vector3(x, 12f, -4f);
            World.Do("wait 2");
            Assert.Equal(0f, Me.transform.position.y);
            Assert.Equal(1f, Me.GetHealth());
            // Later, a fall like that hurts as it should.
            World.Do("wait 5");
            Me.transform.position = new Vector3(x, 12f, -4f);
            World.Do("wait 2");
            Assert.True(Me.GetHealth() < 1f);
            Me.SetHealth(Me.GetMaxHealth());
        }

        [Fact]
        public void DormantLadderShowsAndMakesCores()
        {
            float x = Area();
            int t = Terminal(x);
            World.Do("give SurtlingCore 1");
            World.Do("give Coal 5");
            World.Do($"use {t}");
            string shown = World.Do("screen");
            Assert.Contains("Ctrl-click a core in your bag, or drag it onto the socket.", shown);
            Assert.Contains("[display 0] CoreSurtling", shown);
            Assert.Equal(7, Regex.Matches(shown, @"text: (5|10|15|20|25|30|35) m").Count);

            // A rung unlocked shows its recipe, have against need; a locked one how to unlock it.
            World.Do("point display 0");
            shown = World.Do("screen");
            Assert.Contains("SurtlingCore x<color=#9fe870>1/1</color>", shown);
            Assert.Contains("Coal x<color=#9fe870>5/5</color>", shown);
            World.Do("point display 6");
            Assert.Contains("Find a frost core in the Deep North to unlock it.", World.Do("screen"));

            // A click makes the core from the bag at the station in range.
            World.Do("click display 0");
            Assert.Equal(1, Held("CoreSurtling"));
            Assert.Equal(0, Held("SurtlingCore") + Held("Coal"));
            Assert.Contains("Made Kindled surtling core.", World.Do("screen"));
            // Without the makings, it says so.
            World.Do("click display 0");
            Assert.Contains("You do not have what this core is made from.", World.Do("screen"));
            Assert.Equal(1, Held("CoreSurtling"));
        }

        [Fact]
        public void MessagesGoToTheWindowOrTheCentre()
        {
            float x = Area();
            int t = Terminal(x);
            int box = Place("piece_chest_wood", x + 2, 1);
            World.Do($"put {box} Wood 30");
            World.Do($"put {box} Stone 4");
            Seat(t);
            for (int i = 0; i < 5; i++)
            {
                World.Do("click core");
                World.Do("click " + Cell("CoreSurtling") + " ctrl");
            }
            string shown = World.Do("screen");
            // Newest first and brightest, nine kept.
            string log = Regex.Match(shown, @"text: (<color=#d9c9a3ff>Surtling core seated.*)").Groups[1].Value;
            Assert.Equal(9, Regex.Matches(log, "</color>").Count);
            Assert.StartsWith("<color=#d9c9a3ff>Surtling core seated. The terminal wakes.</color> / <color=#d9c9a3b0>Surtling core taken out. The terminal sleeps.", log);
            Assert.Contains("text: 1 container   2 kinds of thing   34 items", shown);
            Assert.DoesNotContain("[Message: Center]", shown);
            Assert.DoesNotContain("[Message: Center]", World.Do("click core"));

            World.Do("key Escape");
            int mark = World.Mark();
            TerminalGui.Say(Me, "Nothing to take out.");
            Assert.Contains("[Message: Center] Nothing to take out.", World.Since(mark));
        }

        [Fact]
        public void ChestsHandOverOnlyWhatTheirOwnerGrants()
        {
            float x = Area();
            int t = Terminal(x);
            int here = Place("piece_chest_wood", x + 2, 1), there = Place("piece_chest_wood", x - 2, 1);
            World.Do($"put {here} Wood 10");
            World.Do($"put {there} Wood 20");
            ZNetView far = World.Host.Placed(there).GetComponent<ZNetView>();
            const long Other = 777L;
            far.GetZDO().SetOwner(Other);
            Seat(t);

            // A chest another machine holds is asked and, unanswered, left alone.
            World.Do("click storage 0 ctrl");
            World.Do("wait 2.5");
            Assert.Equal(10, Held("Wood"));
            Assert.Equal(20, World.Host.Placed(there).GetComponent<Container>().GetInventory().CountItems("$item_wood"));

            // Asked again, the owner (played here) answers: it hands the chest over and says so,
            // and the rest is taken.
            World.Do("click storage 0 ctrl");
            far.GetZDO().SetOwner(ZNet.GetUID());
            far.InvokeRPC(ZNet.GetUID(), "QUAVEVIO_ReqChest", Me.GetPlayerID());
            World.Do("wait 0.5");
            Assert.Equal(30, Held("Wood"));
            Assert.Equal(0, World.Host.Placed(there).GetComponent<Container>().GetInventory().CountItems("$item_wood"));
        }

        // ---- the rules

        private static void Send(ZNetView view, string key, object value)
        {
            var pkg = new ZPackage();
            pkg.Write(key);
            if (value is int i) pkg.Write(i);
            else if (value is float f) pkg.Write(f);
            else pkg.Write((string)value);
            view.InvokeRPC(ZNet.GetUID(), "QUAVEVIO_SetTerminal", pkg);
        }

        [Fact]
        public void SettingsAreSentToTheOwnerAndStoredAsTheyFit()
        {
            float x = Area();
            int t = Terminal(x);
            StorageTerminal stand = Stand(t);
            ZNetView view = World.Host.Placed(t).GetComponent<ZNetView>();
            ZDO zdo = view.GetZDO();

            // The owner stores a change at once, held to its range.
            stand.Wear = 7f;
            Assert.Equal(3f, zdo.GetFloat(StorageTerminal.WearKey, 0f));
            // Anyone else sends it; what was sent shows until the store agrees or it grows old.
            zdo.SetOwner(777L);
            stand.RequestedRadius = 4f;
            stand.Wood = 2;
            Assert.False(zdo.GetFloat(StorageTerminal.RadiusKey, out float _));
            Assert.Equal(4f, stand.RequestedRadius);
            Assert.Equal(2, stand.Wood);
            World.Do("wait 5.5");
            Assert.Equal(0f, stand.RequestedRadius);
            Assert.Equal(0, stand.Wood);

            // The owner takes what a player sends, as the type the setting is kept as; an
            // unknown key, or an item line longer than 3840 or of more than 24 items, is dropped.
            zdo.SetOwner(ZNet.GetUID());
            Send(view, "quavevio_wood", 3);
            Send(view, StorageTerminal.GlowKey, 0.5f);
            Send(view, "quavevio_other", 1);
            Assert.Equal(3, zdo.GetInt("quavevio_wood", 0));
            Assert.Equal(0.5f, stand.Glow);
            Assert.False(zdo.GetInt("quavevio_other", out int _));
            string[] lines = { string.Join(";", Enumerable.Repeat("x", 25)), new string('x', 3841), string.Join(";", Enumerable.Repeat("x", 24)), new string('y', 3840) };
            foreach (string line in lines)
            {
                string was = zdo.GetString("quavevio_items", "");
                Send(view, "quavevio_items", line);
                Assert.Equal(line.Length <= 3840 && line.Split(';').Length <= 24 ? line : was, zdo.GetString("quavevio_items", ""));
            }
            // A player kept out by a ward is not listened to.
            Place("guard_stone", x + 3, 3, "by Astrid");
            Send(view, "quavevio_wood", 1);
            Assert.Equal(3, zdo.GetInt("quavevio_wood", 0));
        }

        [Fact]
        public void SocketAndEjectRepliesCountOnlyWhenAsked()
        {
            float x = Area();
            int t = Terminal(x);
            StorageTerminal stand = Stand(t);
            ZNetView view = World.Host.Placed(t).GetComponent<ZNetView>();
            long me = ZNet.GetUID();
            World.Do("give CoreSurtling 1");
            ItemDrop.ItemData core = Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CoreSurtling");

            // Replies nobody asked for change nothing.
            int mark = World.Mark();
            view.InvokeRPC(me, "QUAVEVIO_SocketReply", 1);
            view.InvokeRPC(me, "QUAVEVIO_EjectReply", 3);
            Assert.Equal(1, Held("CoreSurtling"));
            Assert.Equal(0, Held("CoreRime"));
            Assert.Equal("", World.Since(mark));
            // Asked of another owner, an answer from a peer that was not asked is not believed;
            // the core stays in the bag until the owner says yes.
            view.GetZDO().SetOwner(777L);
            Assert.True(stand.SocketFrom(Me, core));
            view.InvokeRPC(me, "QUAVEVIO_SocketReply", 1);
            Assert.Equal(1, Held("CoreSurtling"));
            view.GetZDO().SetOwner(me);

            // A core no longer in the bag when the yes comes gives the seat back.
            ItemDrop.ItemData elsewhere = core.Clone();
            Me.GetInventory().RemoveItem(core);
            Assert.True(stand.SocketFrom(Me, elsewhere));
            Assert.Equal(Niflheim.Cores.CoreTier.None, stand.Tier);
            // An ordinary core is not asked about at all; a seated core is not seated over.
            World.Do("give SurtlingCore 1");
            Assert.False(stand.SocketFrom(Me, Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "SurtlingCore")));
            World.Do("give CoreGuck 1");
            Assert.True(stand.SocketFrom(Me, Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CoreGuck")));
            Assert.Equal(Niflheim.Cores.CoreTier.Guck, stand.Tier);
            World.Do("give CoreRime 1");
            mark = World.Mark();
            Assert.False(stand.SocketFrom(Me, Me.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "CoreRime")));
            Assert.Contains("[Message: Center] A core is already seated here.", World.Since(mark));

            // The eject answer gives what was seated, once; an empty socket says so.
            stand.EjectTo(Me);
            Assert.Equal(1, Held("CoreGuck"));
            view.InvokeRPC(me, "QUAVEVIO_EjectReply", 2);
            Assert.Equal(1, Held("CoreGuck"));
            mark = World.Mark();
            stand.EjectTo(Me);
            Assert.Contains("[Message: Center] There is no core to take out.", World.Since(mark));
        }

        [Fact]
        public void WordsParseAndFallBack()
        {
            var parse = typeof(VeltaVex.Words).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static);
            var into = new Dictionary<string, string>();
            int mark = World.Mark();
            parse.Invoke(null, new object[] { "{ \"a\": \"one\\ntwo \\u00e9 \\\"q\\\" \\/\", \"n\": [1, {\"b\": \"x\"}], \"c\": 5,\n \"d\": \"first\", \"d\": \"last\", \"e\": \"open", into, new ManualLogSource("QUAVEVIO") });
            Assert.Equal("one\ntwo \u00e9 \"q\" /", into["a"]);
            Assert.Equal("last", into["d"]);
            Assert.Equal("open", into["e"]);
            Assert.Equal(new[] { "a", "d", "e" }, into.Keys.OrderBy(k => k));
            string said = World.Since(mark);
            Assert.Contains("\"n\" in lang/en.json is not a string; skipped", said);
            Assert.Contains("\"c\" in lang/en.json is not a string; skipped", said);

            // The _pad wording, with the buttons named, while a pad is in use; else the plain one.
            Func<bool> pad = VeltaVex.Words.PadWording;
            try
            {
                VeltaVex.Words.PadWording = () => true;
                Assert.Matches(@"^\[\w+\] Open$", Txt.T("quavevio_hover_open"));
                Assert.Equal("The core socket is empty", Txt.T("quavevio_socket_empty"));
                VeltaVex.Words.PadWording = () => false;
                Assert.Equal("[E] Open", Txt.T("quavevio_hover_open"));
            }
            finally { VeltaVex.Words.PadWording = pad; }

            // The game's own line wins; a missing key shows as itself and warns once.
            Localization.instance.AddWord("quavevio_test_game_line", "From the game");
            Assert.Equal("From the game", Txt.T("quavevio_test_game_line"));
            mark = World.Mark();
            Assert.Equal("quavevio_test_nowhere", Txt.T("quavevio_test_nowhere"));
            Assert.Equal("quavevio_test_nowhere", Txt.T("quavevio_test_nowhere", 1));
            Assert.Single(Regex.Matches(World.Since(mark), "nothing under \"quavevio_test_nowhere\""));

            // Too few values leave the line unfilled; counts pick the one or many line.
            Assert.Equal("{1} in all, across {0} stacks", Txt.T("quavevio_across_stacks_many", 3));
            Assert.Equal("120 in all, across 3 stacks", Txt.T("quavevio_across_stacks_many", 3, 120));
            Assert.Equal("1 container in reach", Txt.N("quavevio_hover_containers", 1));
            Assert.Equal("2 containers in reach", Txt.N("quavevio_hover_containers", 2));
        }
    }
}
