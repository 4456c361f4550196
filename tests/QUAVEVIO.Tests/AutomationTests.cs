using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace QUAVEVIO.Tests
{
    // The automation terminal: the line view, choosing its machines and chests, the per-machine
    // switches and the line at work; then the rules the line rests on.
    [Collection("world")]
    public class AutomationTests
    {
        private static string F(float v) => v.ToString(CultureInfo.InvariantCulture);

        // Places a prefab and gives back the host's number for it.
        private static int Place(string prefab, float x, float z)
        {
            string said = World.Do("place " + prefab + " " + F(x) + " " + F(z));
            return int.Parse(Regex.Match(said, @"#(\d+) ").Groups[1].Value);
        }

        private static string Screen() => World.Do("screen");

        private static T Get<T>(int placed) where T : Component => World.Host.Placed(placed).GetComponentInChildren<T>();

        private static int Count(int chest, string item) =>
            Get<Container>(chest).GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        private static float Fuel(int placed) => Get<ZNetView>(placed).GetZDO().GetFloat(ZDOVars.s_fuel, 0f);

        // Opens the terminal and seats a surtling core from the bag, as a player does.
        private static void OpenAndSeat(int terminal)
        {
            World.Do("give CoreSurtling 1");
            World.Do("use " + terminal);
            World.Do("click No more tutorials");
            string slot = Regex.Match(Screen(), @"\[(bag \d+)\] CoreSurtling").Groups[1].Value;
            World.Do("click " + slot + " ctrl");
            World.Do("click No more tutorials");
        }

        // Ticks the row of a picker that is the nth shown "check" (the cards' switches come first).
        private static void Pick(string button, int check)
        {
            World.Do("click " + button);
            World.Do("click check #" + check);
            World.Do("click Done");
        }

        private static bool Ticked(string screen, string label) =>
            Regex.Match(screen, @"tickbox: \[(.)\]\ntext: " + label).Groups[1].Value == "x";

        // ---- jobs

        // The supply and output grids, the machine cards with their gauges, what is being made,
        // why a machine waits, and the pages of cards.
        [Fact]
        public void LineViewShowsGridsCardsReasonsAndPages()
        {
            float x = World.Area();
            int t = Place("piece_quavevio_automation", x, 0);
            int supply = Place("piece_chest_wood", x + 2, 0);
            int output = Place("piece_chest_wood", x - 4, 0);
            Place("smelter", x, 2);
            foreach (float dx in new[] { 1f, 2f, 3f, -1f, -2f, -3f }) Place("fire_pit", x + dx, 3);
            Place("fire_pit", x, 4.5f);
            World.Do("put " + supply + " Coal 5");
            World.Do("put " + output + " Copper 10");
            OpenAndSeat(t);
            World.Do("click Choose machines");
            World.Do("click Tick all");
            World.Do("click Done");
            // The seven cards shown hold eight switches (two on the smelter, one on each fire); the
            // picker's rows come after them.
            Pick("Choose chests", 9);
            Pick("Choose chests #2", 10);
            World.Do("click Refill");
            string s = Screen();
            Assert.Contains("[supply 0] Coal", s);
            Assert.Contains("[output 0] Copper x10", s);
            Assert.Contains("text: Smelter\ntext: Nothing to work on\ntext: Fuel", s);
            Assert.Contains("Queue 0/10", s);
            Assert.Contains("text: 1 / 2", s);
            Assert.Equal(6, Regex.Matches(s, "text: Campfire").Count);

            // Taken from the output grid into the bag, and ore put into the supply from the bag.
            World.Do("click output 0");
            World.Do("click bag 5");
            World.Do("give CopperOre 3");
            string ore = Regex.Match(Screen(), @"\[(bag \d+)\] CopperOre").Groups[1].Value;
            World.Do("click " + ore + " ctrl");
            World.Do("wait 2");
            s = Screen();
            Assert.Equal(0, Count(output, "Copper"));
            Assert.Contains("[bag 5] Copper x10", s);
            Assert.Contains("Stored 3 Copper ore.", s);
            Assert.Matches(@"text: Smelter\ntext: >\ntext: Fuel \d+/20\ntext: Queue [1-3]/10", s);

            World.Do("click >");
            s = Screen();
            Assert.Contains("text: 2 / 2", s);
            Assert.DoesNotContain("text: Smelter", s);
            Assert.Single(Regex.Matches(s, "text: Campfire"));
        }

        // Machines in reach switched onto the line, chests marked as its supply or output.
        [Fact]
        public void ChoosingMachinesAndChestsBuildsTheLine()
        {
            float x = World.Area();
            int t = Place("piece_quavevio_automation", x, 0);
            int supply = Place("piece_chest_wood", x + 2, 0);
            int output = Place("piece_chest_wood", x - 4, 0);
            Place("smelter", x, 2);
            Place("fire_pit", x + 8, 0);
            World.Do("put " + supply + " Coal 5");
            World.Do("put " + output + " Stone 7");
            OpenAndSeat(t);
            World.Do("click Choose machines");
            string s = Screen();
            Assert.Contains("text: Smelter\ntext: 2 m\ntext: Fuel 0/20   Queue 0/10", s);
            Assert.DoesNotContain("Campfire", s);
            World.Do("click check");
            World.Do("click Done");
            s = Screen();
            Assert.Contains("text: Smelter\n", s);
            Assert.DoesNotContain("No machines on this line", s);

            Pick("Choose chests", 3);
            Pick("Choose chests #2", 4);
            s = Screen();
            Assert.Contains("[supply 0] Coal x5", s);
            Assert.Contains("[output 0] Stone x7", s);
            Assert.Contains("1 machine   1 supply chest   1 output chest", s);

            World.Do("click Choose machines");
            World.Do("click check #3");
            World.Do("click Done");
            s = Screen();
            Assert.Contains("No machines on this line", s);
            Assert.DoesNotContain("text: Smelter", s);
        }

        // Each card switches refilling and collecting on and off for its machine.
        [Fact]
        public void CardSwitchesRefillAndCollect()
        {
            float x = World.Area();
            int t = Place("piece_quavevio_automation", x, 0);
            int supply = Place("piece_chest_wood", x + 2, 0);
            Place("piece_chest_wood", x - 4, 0);
            Place("smelter", x, 2);
            World.Do("put " + supply + " Coal 40");
            OpenAndSeat(t);
            World.Do("click Choose machines");
            World.Do("click check");
            World.Do("click Done");
            Pick("Choose chests", 3);
            Pick("Choose chests #2", 4);

            World.Do("click Refill");
            World.Do("wait 2");
            string s = Screen();
            Assert.True(Ticked(s, "Refill"));
            Assert.False(Ticked(s, "Collect"));
            Assert.Contains("Smelter is refilled from the supply chests.", s);
            Assert.InRange(Count(supply, "Coal"), 30, 39);

            World.Do("click Refill");
            int left = Count(supply, "Coal");
            World.Do("click Collect");
            World.Do("wait 2");
            s = Screen();
            Assert.False(Ticked(s, "Refill"));
            Assert.True(Ticked(s, "Collect"));
            Assert.Contains("Smelter is no longer refilled.", s);
            Assert.Contains("What Smelter makes is carried to the output chests.", s);
            Assert.Equal(left, Count(supply, "Coal"));
        }

        // The line at work: a smelter fed and emptied, a fire and a shield generator fuelled,
        // a cooking station's food collected.
        [Fact]
        public void TheLineFeedsAndEmptiesItsMachines()
        {
            float x = World.Area();
            int t = Place("piece_quavevio_automation", x, 0);
            int supply = Place("piece_chest_wood", x + 2, 0);
            int output = Place("piece_chest_wood", x - 4, 0);
            int smelter = Place("smelter", x + 2, 3);
            int fire = Place("fire_pit", x, 3);
            int cook = Place("piece_cookingstation", x, 3);
            int shield = Place("piece_shieldgenerator", x - 2, 3);
            foreach (string item in new[] { "Coal 30", "CopperOre 1", "Wood 20", "Resin 20" }) World.Do("put " + supply + " " + item);
            World.Do("give RawMeat 2");
            World.Do("use " + cook);
            World.Do("use " + cook);
            OpenAndSeat(t);
            World.Do("click Choose machines");
            World.Do("click Tick all");
            World.Do("click Done");
            // The cards (fire, cooking station, smelter, shield generator) show five switches.
            Pick("Choose chests", 6);
            Pick("Choose chests #2", 7);
            foreach (string c in new[] { "Refill", "Refill #2", "Refill #3", "Collect", "Collect #2" }) World.Do("click " + c);
            World.Do("wait 36");

            Assert.Equal(2, Count(output, "CookedMeat"));
            Assert.Equal(1, Count(output, "Copper"));
            Assert.Equal(0, Count(supply, "CopperOre"));
            Assert.True(Fuel(fire) > 9f);
            Assert.Equal(10f, Fuel(shield));
            Assert.Equal(11, Count(supply, "Resin"));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<ItemDrop>(), d => Vector3.Distance(d.transform.position, new Vector3(x + 2, 0, 3)) < 10f);
            Assert.Contains("(empty, empty)", World.Do("hover " + cook));
        }

        // ---- rules

        // A terminal set up in code: an automation stand with its core tier written straight to it.
        private static StorageTerminal Terminal(float x, float z, int tier = 1)
        {
            var terminal = Get<StorageTerminal>(Place("piece_quavevio_automation", x, z));
            terminal.GetComponent<ZNetView>().GetZDO().Set(StorageTerminal.CoreKey, tier);
            return terminal;
        }

        private static Machine OnLine(StorageTerminal line, int placed, string key)
        {
            Machine m = World.Host.Placed(placed).GetComponent<Machine>();
            m.SetFlag(Line.OnKey(line), true);
            m.SetFlag(key, true);
            return m;
        }

        [Fact]
        public void LineFlagsToggleOneAndSetKeepsHigherBits()
        {
            float x = World.Area();
            StorageTerminal line = Terminal(x, 0);
            Container chest = Get<Container>(Place("piece_chest_wood", x + 2, 0));
            ZDO zdo = chest.GetComponent<ZNetView>().GetZDO();
            string key = "quavevio_line_" + line.Id;
            var both = new List<Container> { chest };
            int done = 0;
            Line.Toggle(line, chest, LineMark.Input, () => done++);
            Line.Toggle(line, chest, LineMark.Output, () => done++);
            Assert.Equal(LineMark.Input | LineMark.Output, Line.Get(line, chest));
            Line.Toggle(line, chest, LineMark.Input, () => done++);
            Assert.Equal(LineMark.Output, Line.Get(line, chest));
            Assert.Equal(both, Line.Chests(line, LineMark.Output));
            Assert.Empty(Line.Chests(line, LineMark.Input));
            // Toggle drops the bits above the two flags; Set keeps them.
            zdo.Set(key, 4 | 2);
            Line.Toggle(line, chest, LineMark.Input, () => done++);
            Assert.Equal(3, zdo.GetInt(key));
            zdo.Set(key, 4 | 1);
            Line.Set(line, both, LineMark.Output, true, () => done++);
            Assert.Equal(7, zdo.GetInt(key));
            Line.Set(line, both, LineMark.Input, false, () => done++);
            Assert.Equal(6, zdo.GetInt(key));
            Assert.Equal(LineMark.Output, Line.Get(line, chest));
            Assert.Equal(6, done);
            // A line without a core reaches no chest, whatever the chest carries.
            line.GetComponent<ZNetView>().GetZDO().Set(StorageTerminal.CoreKey, 0);
            Assert.Empty(Line.Chests(line, LineMark.Output));
        }

        [Fact]
        public void AllowanceBanksAtTheCoreRateUpToOneSecond()
        {
            float x = World.Area();
            StorageTerminal line = Terminal(x, 0);
            float rate = Tiers.Rate(line.Tier);
            // A new line may begin one item at once; spending never takes the bank below zero.
            Assert.Equal(1, Automation.Allowance(line));
            Automation.Spend(line, 1);
            Assert.Equal(0, Automation.Allowance(line));
            Automation.Spend(line, 5);
            World.Host.Run(1.3f / rate);
            Assert.Equal(1, Automation.Allowance(line));
            World.Host.Run(5f);
            Assert.Equal(Mathf.FloorToInt(rate), Automation.Allowance(line));
            Assert.Equal(0, Automation.Allowance(Terminal(x + 3, 0, 0)));
            // At a slow speed the bank still holds one whole item.
            float speed = QUAVEVIOPlugin.LineSpeed.Value;
            try
            {
                QUAVEVIOPlugin.LineSpeed.Value = 0.1f;
                StorageTerminal slow = Terminal(x - 3, 0);
                Automation.Spend(slow, Automation.Allowance(slow));
                World.Host.Run(8f);
                Assert.Equal(1, Automation.Allowance(slow));
            }
            finally { QUAVEVIOPlugin.LineSpeed.Value = speed; }
        }

        [Fact]
        public void TickServesTheMachinesInTurn()
        {
            float x = World.Area();
            StorageTerminal line = Terminal(x, 0);
            int chest = Place("piece_chest_wood", x + 2, 0);
            World.Do("put " + chest + " Wood 30");
            Line.Set(line, new List<Container> { Get<Container>(chest) }, LineMark.Input, true, null);
            int[] fires = { Place("fire_pit", x - 1, 3), Place("fire_pit", x, 3), Place("fire_pit", x + 1, 3) };
            float[] start = fires.Select(Fuel).ToArray();
            foreach (int f in fires) OnLine(line, f, Line.FillKey(line));
            World.Host.Run(3f);
            int[] gained = fires.Select((f, i) => Mathf.RoundToInt(Fuel(f) - start[i])).ToArray();
            Assert.All(gained, g => Assert.InRange(g, 1, 3));
            Assert.Equal(30 - gained.Sum(), Count(chest, "Wood"));
        }

        [Fact]
        public void MachineTakesOnlyWhatItUsesAndHasRoomFor()
        {
            float x = World.Area();
            StorageTerminal line = Terminal(x, 0);
            int chest = Place("piece_chest_wood", x + 2, 0);
            int placed = Place("smelter", x, 3);
            ZDO zdo = Get<ZNetView>(placed).GetZDO();
            var inputs = new List<Container> { Get<Container>(chest) };
            World.Do("put " + chest + " CopperOre 5");
            World.Do("put " + chest + " Wood 5");
            Line.Set(line, inputs, LineMark.Input, true, null);
            Machine smelter = OnLine(line, placed, Line.FillKey(line));
            Assert.Equal("No supply chests", smelter.Starved(new List<Container>()));
            Assert.Equal("Waiting for coal", smelter.Starved(inputs));
            try
            {
                // Ore from a lower world is refused; wood is not a smelter's fuel.
                Game.m_worldLevel = 1;
                World.Do("put " + chest + " Coal 2");
                Assert.Equal("Nothing to work on", smelter.Starved(inputs));
                World.Do("wait 2");
                Assert.Equal(2f, smelter.FuelNow);
                Assert.Equal(0, smelter.Queued);
                Assert.Equal(5, Count(chest, "CopperOre"));
                Assert.Equal(5, Count(chest, "Wood"));
            }
            finally { Game.m_worldLevel = 0; }
            // A queue past its top and fuel within one of the top leave no room.
            zdo.Set(ZDOVars.s_queued, 12);
            zdo.Set(ZDOVars.s_fuel, 19.5f);
            World.Do("put " + chest + " Coal 3");
            World.Do("wait 2");
            Assert.Equal(5, Count(chest, "CopperOre"));
            Assert.Equal(3, Count(chest, "Coal"));
            Assert.Equal("Fuel 20/20   Queue 12/10", smelter.Status);
            zdo.Set(ZDOVars.s_queued, 8);
            zdo.Set(ZDOVars.s_fuel, 18f);
            World.Do("wait 3");
            Assert.Equal(3, Count(chest, "CopperOre"));
            Assert.Equal(1, Count(chest, "Coal"));
            Assert.Equal(10, smelter.Queued);
            // Part of a fuel item counts as a whole one on the card; a trace of fuel shows none.
            Line.Set(line, inputs, LineMark.Input, false, null);
            zdo.Set(ZDOVars.s_queued, 0);
            zdo.Set(ZDOVars.s_fuel, 2.3f);
            Assert.Equal(3, smelter.Contents().Single().Value);
            zdo.Set(ZDOVars.s_fuel, 0.005f);
            Assert.Empty(smelter.Contents());
        }

        [Fact]
        public void SmelterOutputIsMarkedForItsLineAndNeverStacked()
        {
            float x = World.Area();
            StorageTerminal line = Terminal(x, 0);
            int placed = Place("smelter", x, 3);
            Smelter smelter = Get<Smelter>(placed);
            MethodInfo spawn = typeof(Smelter).GetMethod("Spawn", BindingFlags.NonPublic | BindingFlags.Instance);
            MethodInfo autoStack = typeof(ItemDrop).GetMethod("AutoStackItems", BindingFlags.NonPublic | BindingFlags.Instance);
            ItemDrop Spawn()
            {
                var before = new HashSet<ItemDrop>(UnityEngine.Object.FindObjectsOfType<ItemDrop>());
                spawn.Invoke(smelter, new object[] { "CopperOre", 1 });
                return UnityEngine.Object.FindObjectsOfType<ItemDrop>().Single(d => !before.Contains(d));
            }

            // No line collects from the smelter: its bar is an ordinary drop.
            ItemDrop plain = Spawn();
            Assert.False(MachineOutput.Tagged(plain));
            // Collected: marked with the machine's id and listed for it.
            Machine machine = OnLine(line, placed, Line.TakeKey(line));
            ItemDrop marked = Spawn();
            Assert.True(MachineOutput.Tagged(marked));
            Assert.Equal(machine.Id, marked.GetComponent<ZNetView>().GetZDO().GetString(MachineOutput.SourceKey));
            Assert.Equal(new[] { marked.GetComponent<MachineOutput>() }, MachineOutput.For(machine.Id));
            Assert.Null(MachineOutput.Spawning);
            // A marked drop pours nothing into itself, and an ordinary one takes the plain bar
            // beside it but leaves the marked one.
            ItemDrop third = ItemDrop.DropItem(plain.m_itemData, 1, plain.transform.position, Quaternion.identity);
            autoStack.Invoke(marked, null);
            Assert.Equal(new[] { 1, 1, 1 }, new[] { plain, marked, third }.Select(d => d.m_itemData.m_stack));
            autoStack.Invoke(third, null);
            Assert.Equal(new[] { 0, 1, 2 }, new[] { plain, marked, third }.Select(d => d.m_itemData.m_stack));
            // A bar waiting with no chest to take it is why the card says the output is full.
            int box = Place("piece_chest_wood", x + 2, 0);
            var outputs = new List<Container> { Get<Container>(box) };
            Assert.Equal("No output chests", machine.Blocked(new List<Container>()));
            Assert.Null(machine.Blocked(outputs));
            for (int i = 0; i < 24; i++) outputs[0].GetInventory().AddItem("Stone", 50, 1, 0, 0L, "");
            Assert.Equal("The output chests are full", machine.Blocked(outputs));
        }
    }
}
