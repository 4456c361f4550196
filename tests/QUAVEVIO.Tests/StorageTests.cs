/*
 * Drives the storage terminal and its chest network end to end through the host's text commands,
 * then checks the rules underneath by calling the network's classes directly. The helpers place
 * pieces, fill chests with the host's put command, open a terminal with a seated core, and read
 * the storage grid back from the screen dump. The job tests read the grid, bag cells and chest
 * contents after each scripted click, drag or key. The rule tests build small pools of chests and
 * call ItemKey, Deposit, Retrieve, Tidy, Picky, Tiers, Network and Indexer on them. Any shared
 * plugin setting or world level a test changes is put back in a finally block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Niflheim.Cores;
using UnityEngine;
using Xunit;

namespace QUAVEVIO.Tests
{
    // The storage terminal's network as a player uses it (browse, take out, put in, Store,
    // Combine, reach, crafting from the chests), then the rules those rest on.
    [Collection("world")]
    public class StorageTests
    {
        /// <summary>
        /// The local player's inventory; the bag cells named in clicks map onto its grid through
        /// Cell.
        /// </summary>
        private static Inventory Bag => Example.Host.Me.GetInventory();

        /// <summary>
        /// Places a piece at ground height zero through the host and returns the number the reply
        /// gives it; an empty builder leaves the builder argument blank, and the tests place the
        /// player's own pieces that way.
        /// </summary>
        private static int Place(string prefab, float x, float z, string builder = "")
        {
            string said = World.Do("place " + prefab + " " + x + " " + z + " 0 " + builder);
            // Takes the first run of digits that follows a '#' and is followed by a space; a reply
            // holding "#12 " gives 12, and a reply with no such number makes int.Parse throw.
            return int.Parse(Regex.Match(said, @"#(\d+) ").Groups[1].Value);
        }

        private static void Do(params string[] lines)
        {
            foreach (string line in lines) World.Do(line);
        }

        private static List<Container> L(params Container[] boxes) => boxes.ToList();

        /// <summary>
        /// Finds the chest component anywhere under the placed piece, so it works when the
        /// container sits on a child object.
        /// </summary>
        private static Container Box(int placed) => World.Host.Placed(placed).GetComponentInChildren<Container>();

        // A chest at (x, z) filled by the host's put command: name, count, name, count...
        private static Container Chest(float x, float z, params object[] stacks)
        {
            // The stacks come in pairs, so the loop steps by two; an odd-length list would read
            // past its end on the last count.
            int n = Place("piece_chest_wood", x, z);
            for (int i = 0; i < stacks.Length; i += 2) World.Do("put " + n + " " + stacks[i] + " " + stacks[i + 1]);
            return Box(n);
        }

        private static int Count(Container box, string prefab) => Count(box.GetInventory(), prefab);

        /// <summary>
        /// Counts come back in the order the chests are passed, which the asserts rely on when they
        /// compare arrays.
        /// </summary>
        private static int[] Counts(string prefab, params Container[] boxes) => boxes.Select(b => Count(b, prefab)).ToArray();

        /// <summary>
        /// Adds up every stack of that prefab, so a kind split over several cells counts as one
        /// total.
        /// </summary>
        private static int Count(Inventory inv, string prefab) =>
            inv.GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

        private static ItemDrop.ItemData In(Inventory inv, int x, int y) => inv.GetItemAt(x, y);

        /// <summary>
        /// Bag cells are numbered row by row, eight to a row: grid position (4, 2) is "bag 20", and
        /// (7, 3) is "bag 31".
        /// </summary>
        private static string Cell(ItemDrop.ItemData item) => "bag " + (item.m_gridPos.y * 8 + item.m_gridPos.x);

        // A storage terminal two metres on from the player, its window open and a core seated
        // with a ctrl-click in the bag (a Guck core reaches 10 m).
        private static int Terminal(float x)
        {
            // The core is given first so the ctrl-click on its bag cell can seat it in the open
            // terminal; the terminal stands at (x + 2, 2).
            World.Do("give CoreGuck 1");
            int t = Place("piece_quavevio_terminal", x + 2, 2);
            Do("use " + t, "click No more tutorials");
            // The tutorial is dismissed after opening the window and again after seating the core,
            // and the reach line is checked so every caller starts with a working 10 m network.
            Do("click " + Cell(Bag.GetAllItems().First(i => i.m_dropPrefab.name == "CoreGuck")) + " ctrl", "click No more tutorials");
            Assert.Contains("Guck core   reach 10 m", Screen());
            return t;
        }

        private static string Screen() => World.Do("screen");

        // What the storage grid shows, slot by slot, e.g. "Stone x50".
        private static List<string> Grid() =>
            Regex.Matches(Screen(), @"^\[storage \d+\] (\S+(?: x\d+)?)", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();

        private static string Slot(string prefab)
        {
            // A match needs the exact name or the name followed by " x", so "Stone" finds "Stone
            // x50" but not a longer name that merely starts with "Stone".
            int i = Grid().FindIndex(s => s == prefab || s.StartsWith(prefab + " x"));
            Assert.True(i >= 0, prefab + " is not on the storage grid");
            return "storage " + i;
        }

        // ---- the jobs

        [Fact]
        public void BrowseTheNetwork()
        {
            // Every piece in a test is placed relative to this x, and the terminal's own position
            // follows from it.
            float x = World.Area();
            Chest(x + 4, 4, "Stone", 30, "CopperOre", 12, "CookedMeat", 5);
            Chest(x + 6, 4, "Stone", 20, "Wood", 40);
            World.Do("put " + Place("piece_chest_private", x + 3, 6, "Astrid") + " Coins 99");
            Container unticked = Chest(x + 5, 6, "Flint", 7);
            // Setting the exclude flag on the chest's ZDO is what unticks it; the terminal then
            // leaves it out of the grid.
            Writeback.Zdo(unticked).Set(Exclude.Key, 1);
            Terminal(x);

            // Someone else's private chest is not in the network; the unticked one is left out.
            string s = Screen();
            // Stone from both chests shows as one row, 30 + 20 = 50; the coins and the flint do
            // not appear.
            Assert.Equal(new[] { "Stone x50", "Wood x40", "CopperOre x12", "CookedMeat x5" }, Grid());
            Assert.Contains("Text: 3 chests", s);
            // Five stacks sit in the two counted chests, 48 slots between them, and 5 / 48 shows
            // as 10%, leaving 43 free; the items add up to 50 + 40 + 12 + 5 = 107.
            Assert.Contains("5 of 48 slots used (10%), 43 free", s);
            Assert.Contains("2 containers  (1 left out)   4 kinds of thing   107 items", s);
            // Resting on a stack shows the game's tooltip box for it.
            World.Do("point storage 0");
            Assert.Contains("Topic: Stone", Screen());

            // Search text is typed into the field and applied with Return, narrowing the grid to
            // the matching kind.
            Do("type InputField stone", "key Return");
            Assert.Equal(new[] { "Stone x50" }, Grid());
            // Typing a backspace clears the search before the category dropdown moves from
            // Everything to Food.
            Do("type InputField \b", "choose Everything Food");
            Assert.Equal(new[] { "CookedMeat x5" }, Grid());
            // The category is set back to Everything before sorting by count, and the order the
            // test expects is asserted as shown.
            Do("choose Food Everything", "click Count");
            Assert.Equal(new[] { "Wood x40", "Stone x50", "CopperOre x12", "CookedMeat x5" }, Grid());
            // The arrow button flips the sort direction, so the same four rows come back in the
            // opposite order.
            World.Do("click arrow");
            Assert.Equal(new[] { "CookedMeat x5", "CopperOre x12", "Stone x50", "Wood x40" }, Grid());
            // With Name chosen the test expects this order, and the arrow then flips it so Stone
            // comes first.
            World.Do("click Name");
            Assert.Equal(new[] { "CookedMeat x5", "CopperOre x12", "Wood x40", "Stone x50" }, Grid());
            World.Do("click arrow");
            Assert.Equal("Stone x50", Grid()[0]);

            // 115 hammers, each made by another smith, are 115 rows: two pages.
            for (int c = 0; c < 5; c++)
            {
                Inventory inv = Chest(x + 8, c * 1.5f).GetInventory();
                // A different crafter name on each hammer keeps them from sharing a row: 5 chests
                // of 23 give 115 rows.
                for (int i = 0; i < 23; i++) inv.AddItem("Hammer", 1, 1, 0, 0L, "Smith " + (c * 23 + i));
            }
            // The chests are filled behind the terminal's back, so a second passes before the grid
            // is read again.
            World.Do("wait 1");
            // The 115 hammer rows and the 4 earlier kinds make 119 rows; the first page shows 112
            // and the second the other 7.
            Assert.Equal(112, Grid().Count);
            Assert.Contains("text: 1 / 2", Screen());
            World.Do("click >");
            Assert.Equal(7, Grid().Count);
            Assert.Contains("text: 2 / 2", Screen());

            // Another's ward over the chests shuts them all out.
            Place("guard_stone", x + 20, 4, "Astrid");
            // The ward is placed by the other builder and the screen is read after a wait, by
            // which time every chest has gone from the grid.
            World.Do("wait 1");
            Assert.Contains("Text: No chests", Screen());
            Assert.Empty(Grid());
        }

        [Fact]
        public void TakeItemsOut()
        {
            float x = World.Area();
            Container a = Chest(x + 4, 4, "Stone", 30, "CookedMeat", 5);
            Container b = Chest(x + 6, 4, "Stone", 20, "Wood", 40);
            Container c = Chest(x + 5, 6, "Stone", 45);
            Terminal(x);

            // One stack, drawn smallest first: the 20 and the 30, the 45 stays.
            Do("click " + Slot("Stone"), "click bag 20");
            // One click picks up 50, which the network draws from the smaller stacks first: all of
            // the 20 and all of the 30, while the 45 is untouched.
            Assert.Equal(50, In(Bag, 4, 2).m_stack);
            Assert.Equal(new[] { 0, 0, 45 }, Counts("Stone", a, b, c));

            World.Do("click " + Slot("Stone") + " shift");
            // Shift-clicking opens the split dialog over the 45 stone left; the slider is then set
            // to 10 and the 10 land in bag 21, cell (5, 2).
            Assert.Contains("amount: 23/45", Screen());
            Do("slide Slider 10", "click OK", "click bag 21");
            Assert.Equal(10, In(Bag, 5, 2).m_stack);

            // Ctrl-click takes the whole row into the bag; dragging the stone row to an empty cell
            // then takes the remaining 35 and empties chest c.
            World.Do("click " + Slot("Wood") + " ctrl");
            Assert.Equal(40, Count(Bag, "Wood"));
            World.Do("drag " + Slot("Stone") + " to bag 22");
            Assert.Equal(35, In(Bag, 6, 2).m_stack);
            Assert.Equal(0, Count(c, "Stone"));

            // Right-click eats one from the chest; none is left over in the bag.
            World.Do("click " + Slot("CookedMeat") + " right");
            // The cooked meat is eaten straight out of chest a, so the row drops from 5 to 4 and
            // nothing passes through the bag.
            Assert.Equal(4, Count(a, "CookedMeat"));
            Assert.Equal(0, Count(Bag, "CookedMeat"));
            Assert.Equal(new[] { "CookedMeat x4" }, Grid());
            // Eating does not replace the status line, so the message from the last take out is
            // still shown.
            Assert.Contains("Took 35 Stone.", Screen());
        }

        [Fact]
        public void PutItemsIn()
        {
            float x = World.Area();
            Container near = Chest(x + 3, 3);
            Container stony = Chest(x + 8, 4, "Stone", 10);
            Container woody = Chest(x + 8, 6, "Wood", 5);
            Terminal(x);
            // The asserts that follow show stone, wood, flint and resin in bag 8 to 11, and the
            // hammer in bag 0.
            Do("give Stone 30", "give Wood 20", "give Flint 6", "give Resin 16", "give Hammer 1");

            // The chest that already holds it wins over the nearer one; a new kind goes nearest.
            Do("click bag 8 ctrl", "click bag 9", "click storage 0", "drag bag 10 to storage 5");
            // Ctrl-click sends the stone, a click on the grid drops the held wood, and a drag
            // sends the flint: 10 + 30 = 40 stone, 5 + 20 = 25 wood, and all 6 flint in the
            // nearest chest.
            Assert.Equal(40, Count(stony, "Stone"));
            Assert.Equal(25, Count(woody, "Wood"));
            Assert.Equal(6, Count(near, "Flint"));
            Assert.Equal(0, Count(Bag, "Stone") + Count(Bag, "Wood") + Count(Bag, "Flint"));

            // Right-click equips; an equipped item stays in the bag.
            World.Do("click bag 0 right");
            Assert.True(In(Bag, 0, 0).m_equipped);
            World.Do("click bag 0 ctrl");
            Assert.Equal("Hammer", In(Bag, 0, 0).m_dropPrefab.name);
            // Ctrl-clicking an equipped item does not store it; the hammer stays in its cell and
            // the screen asks to unequip it first.
            Assert.Contains("Unequip it first.", Screen());

            // Within the bag: split onto an empty cell, merge back, move, swap.
            Do("click bag 11 shift", "click OK", "click bag 12");
            // The split dialog's default amount is accepted, and 16 resin become 8 in bag 11 and 8
            // in bag 12.
            Assert.Equal(new[] { 8, 8 }, new[] { In(Bag, 3, 1).m_stack, In(Bag, 4, 1).m_stack });
            World.Do("drag bag 12 to bag 11");
            Assert.Equal(16, In(Bag, 3, 1).m_stack);
            Assert.Null(In(Bag, 4, 1));
            // Resin is picked up from bag 11 and dropped on empty bag 31, then dragged onto the
            // hammer in bag 0, so the two trade cells.
            Do("click bag 11", "click bag 31", "drag bag 31 to bag 0");
            Assert.Equal("Resin", In(Bag, 0, 0).m_dropPrefab.name);
            Assert.Equal("Hammer", In(Bag, 7, 3).m_dropPrefab.name);
            // Right-clicking the moved hammer again turns its equipped flag off.
            World.Do("click bag 31 right");
            Assert.False(In(Bag, 7, 3).m_equipped);
        }

        [Fact]
        public void Store()
        {
            float x = World.Area();
            Container a = Chest(x + 4, 4, "Stone", 30, "Wood", 45);
            Container b = Chest(x + 9, 4, "Stone", 20, "Wood", 30);
            Terminal(x);
            // The drag leaves the wood in bag 3 on the top row, which is why Store does not take
            // it.
            Do("give Stone 47", "give Flint 3", "give Wood 4", "drag bag 10 to bag 3");

            // What a chest holds goes there; the rest and the top row stay.
            World.Do("click Store");
            // After Store only flint, which no chest holds, and the top-row wood remain in the
            // bag.
            Assert.Equal(new[] { "Flint", "Wood" }, Bag.GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
            // All 47 stone left the bag, 30 + 20 + 47 = 97, while the wood in the chests stays at
            // 45 + 30 = 75.
            Assert.Equal(97, Count(a, "Stone") + Count(b, "Stone"));
            Assert.Equal(75, Count(a, "Wood") + Count(b, "Wood"));
            Assert.Contains("Stored 47 items.", Screen());
        }

        [Fact]
        public void Combine()
        {
            float x = World.Area();
            Container a = Chest(x + 4, 4, "Stone", 30);
            Container b = Chest(x + 9, 4, "Stone", 20);
            Terminal(x);

            // The two part stacks of stone become one full stack.
            World.Do("click Combine");
            // The 30 and the 20 fold into a single stack of 50, and the other chest ends with no
            // stone.
            Assert.Equal(new[] { 50 }, a.GetInventory().GetAllItems().Concat(b.GetInventory().GetAllItems()).Select(i => i.m_stack));
            Assert.Contains("Combined: 1 part stack folded into another.", Screen());
        }

        [Fact]
        public void Reach()
        {
            float x = World.Area();
            Chest(x + 4, 4, "Stone", 30);
            Chest(x + 9, 4, "Stone", 20);
            int t = Terminal(x);

            // The far chest drops out at 5 m, nothing is below the 2 m floor, and at the cap
            // the note shows.
            World.Do("slide slider 5");
            string s = Screen();
            Assert.Contains("Guck core   reach 5 m of 10 m", s);
            Assert.Contains("Text: 1 chest", s);
            // The terminal's circle projector is expected to redraw at the chosen reach, 5 m here.
            CircleProjector ring = World.Host.Placed(t).GetComponentInChildren<CircleProjector>();
            Assert.True(ring != null && ring.m_radius == 5f);
            // A slider at 0 gives the 2 m floor instead, which is short of the near chest at about
            // 2.8 m.
            World.Do("slide slider 0");
            s = Screen();
            Assert.Contains("reach 2 m of 10 m", s);
            Assert.Contains("Text: No chests", s);
            // At the Guck core's 10 m cap both chests are back and the cap note is shown.
            World.Do("slide slider 10");
            s = Screen();
            Assert.Contains("Text: 2 chests", s);
            Assert.Contains("That is as far as this core reaches.", s);
        }

        [Fact]
        public void CraftAndBuildFromTheNetwork()
        {
            float x = World.Area();
            Container a = Chest(x + 4, 4, "Wood", 12, "Stone", 5);
            Terminal(x);
            // Escape closes the terminal window, and the single wood in the bag is what the hammer
            // draws first.
            Do("key Escape", "give Wood 1");

            // The hammer costs 3 wood and 2 stone: the bag's wood first, the rest from the chest.
            Do("craft Hammer", "wait 3");
            Assert.Equal(1, Count(Bag, "Hammer"));
            Assert.Equal(0, Count(Bag, "Wood"));
            // The hammer used the bag's 1 wood and 2 more from the chest, 12 - 2 = 10, and 2 of
            // its 5 stone, leaving 3.
            Assert.Equal(new[] { 10, 3 }, new[] { Count(a, "Wood"), Count(a, "Stone") });

            Assert.Contains("built", World.Do("build piece_chest_wood " + (x + 1) + " 6"));
            // Building a wooden chest takes the chest's remaining 10 wood.
            Assert.Equal(0, Count(a, "Wood"));

            // With no wood left the build fails and the host reports it as not built with missing
            // requirements.
            string said = World.Do("build piece_chest_wood " + (x + 1) + " 8");
            Assert.Contains("(not built)", said);
            Assert.Contains("Missing requirements", said);
            // Crafting also finds nothing to draw on, so after the wait the hammer count is still
            // 1 and the stone still 3.
            Assert.Contains("Missing requirements", World.Do("craft Hammer"));
            World.Do("wait 3");
            Assert.Equal(1, Count(Bag, "Hammer"));
            Assert.Equal(3, Count(a, "Stone"));
        }

        // ---- the rules

        private static ItemDrop.ItemData Item(string prefab, int stack = 1)
        {
            // Builds a loose item from the game's item prefab, with no inventory behind it.
            GameObject go = ObjectDB.instance.GetItemPrefab(prefab);
            // The clone keeps changes to this item off the prefab's shared item data; the drop
            // prefab is then set so the counting helpers can read its name.
            ItemDrop.ItemData item = go.GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = go;
            item.m_stack = stack;
            return item;
        }

        /// <summary>
        /// Writes an integer setting straight onto the chest's ZDO, the same store the exclude flag
        /// uses.
        /// </summary>
        private static void Set(Container c, string key, int value) => Writeback.Zdo(c).Set(key, value);

        [Fact]
        public void ItemKeySplitsWhatDiffers()
        {
            // The two stones differ in stack size and quality yet share a key.
            ItemDrop.ItemData stone = Item("Stone", 5), better = Item("Stone", 9);
            better.m_quality = 3;
            Assert.Equal(ItemKey.For(stone), ItemKey.For(better));

            ItemDrop.ItemData hammer = Item("Hammer");
            string key = ItemKey.For(hammer);
            // Each change is applied to a fresh hammer, so every case differs from the plain one
            // in that single field.
            foreach (System.Action<ItemDrop.ItemData> change in new System.Action<ItemDrop.ItemData>[]
            {
                h => h.m_quality = 2, h => h.m_variant = 1, h => h.m_worldLevel = 1, h => h.m_durability = 50f,
                h => h.m_crafterName = "Astrid", h => h.m_customData["rune"] = "fire",
            })
            {
                ItemDrop.ItemData other = Item("Hammer");
                change(other);
                Assert.NotEqual(key, ItemKey.For(other));
            }
            // Durability counts in tenths, so a scratch does not make a new row.
            ItemDrop.ItemData worn = Item("Hammer"), scratched = Item("Hammer");
            // Durabilities of 91 and 99 give the same key, while 50 gives a different one in the
            // loop above.
            worn.m_durability = 91f;
            scratched.m_durability = 99f;
            Assert.Equal(ItemKey.For(scratched), ItemKey.For(worn));

            // Custom data is hashed in key order, and a null value as an empty one.
            var ab = new Dictionary<string, string> { ["a"] = "1", ["b"] = "2" };
            var ba = new Dictionary<string, string> { ["b"] = "2", ["a"] = "1" };
            Assert.Equal(ItemKey.CustomData(ab), ItemKey.CustomData(ba));
            Assert.NotEqual(ItemKey.CustomData(ab), ItemKey.CustomData(new Dictionary<string, string> { ["a"] = "2", ["b"] = "1" }));
            Assert.Equal(ItemKey.CustomData(new Dictionary<string, string> { ["a"] = null }), ItemKey.CustomData(new Dictionary<string, string> { ["a"] = "" }));
            // The custom-data hash is eight lowercase hex digits.
            Assert.Matches("^[0-9a-f]{8}$", ItemKey.CustomData(ab));
        }

        [Fact]
        public void DepositRanksAndPushes()
        {
            float x = World.Area();
            // Each chest stands at a different x along z = 9 so that distance alone does not
            // decide the order, and the role and priority settings do.
            Container other = Chest(x + 1, 9, "Stone", 10);        // a food chest: no hint for stone
            Set(other, Role.Key, (int)Category.Food);
            Container home = Chest(x + 2, 9);                         // a materials chest
            Set(home, Role.Key, (int)Category.Materials);
            Container topUp = Chest(x + 3, 9, "Stone", 10);
            Container fuller = Chest(x + 4, 9, "Stone", 30);
            Container sameKind = Chest(x + 5, 9, "Stone", 50);         // full stack: no top-up
            Container first = Chest(x + 6, 9, "Stone", 5);
            Set(first, Priority.Key, 3);
            Container high = Chest(x + 7, 9);                          // high, but not a home
            Set(high, Priority.Key, 5);
            Container nearer = Chest(x + 1, 1);
            Container farther = Chest(x + 9, 1);
            // The pool is given out of order so the ranking, not the list order, decides what
            // comes back.
            var pool = L(farther, nearer, high, first, sameKind, fuller, topUp, home, other);
            Vector3 origin = new Vector3(x, 0f, 0f);
            ItemDrop.ItemData stone = Item("Stone", 20);

            // In the free-slot band every chest that can take the stone is listed, and the food
            // chest comes last.
            Assert.Equal(new[] { first, home, fuller, topUp, sameKind, high, nearer, farther, other },
                Deposit.Rank(stone, pool, origin, Deposit.Band.FreeSlot));
            // The top-up band keeps only the chests whose stone stacks have room, so the empty
            // chests and the full 50 drop out.
            Assert.Equal(new[] { first, fuller, topUp, other }, Deposit.Rank(stone, pool, origin, Deposit.Band.TopUp));
            // Passing homes adds the materials chest to the top-up band, in second place after the
            // priority-3 chest.
            Assert.Equal(new[] { first, home, fuller, topUp, other }, Deposit.Rank(stone, pool, origin, Deposit.Band.TopUp, homes: true));

            // A full chest with no room on its stacks takes nothing.
            Container crammed = Chest(x + 2, 1);
            while (crammed.GetInventory().GetEmptySlots() > 0) crammed.GetInventory().AddItem(Item("Flint", 50));
            Assert.Empty(Deposit.Rank(stone, L(crammed), origin, Deposit.Band.FreeSlot));

            // Push: 0 means the whole stack, more than the stack is cut to it, equipped stays.
            var bag = new Inventory("bag", null, 4, 1);
            // The bag is four cells wide and one high, so every item pushed below sits in a known
            // cell.
            ItemDrop.ItemData whole = Item("Stone", 40);
            bag.AddItem(whole);
            // A count of 0 pushes the whole 40, which tops up the 10 in topUp to 50 and empties
            // the bag.
            Assert.Equal(40, Deposit.Push(bag, whole, 0, L(topUp), origin, Deposit.Band.TopUp));
            Assert.Empty(bag.GetAllItems());
            Assert.Equal(50, Count(topUp, "Stone"));
            ItemDrop.ItemData some = Item("Stone", 12);
            bag.AddItem(some);
            // Asking for 80 from a stack of 12 moves only the 12.
            Assert.Equal(12, Deposit.Push(bag, some, 80, L(nearer), origin, Deposit.Band.FreeSlot));
            ItemDrop.ItemData part = Item("Wood", 30);
            bag.AddItem(part);
            // Pushing 10 of 30 wood leaves 20 on the same bag item.
            Assert.Equal(10, Deposit.Push(bag, part, 10, L(nearer), origin, Deposit.Band.FreeSlot));
            Assert.Equal(20, part.m_stack);
            part.m_equipped = true;
            // Once that wood is equipped the push moves nothing.
            Assert.Equal(0, Deposit.Push(bag, part, 0, L(nearer), origin, Deposit.Band.FreeSlot));
            // An item that was never added to the bag moves nothing either.
            Assert.Equal(0, Deposit.Push(bag, Item("Wood", 5), 0, L(nearer), origin, Deposit.Band.FreeSlot));
            Assert.Equal(new[] { 12, 10 }, new[] { Count(nearer, "Stone"), Count(nearer, "Wood") });
        }

        /// <summary>
        /// Indexes the given chests and picks the row whose sample item has that prefab; First
        /// throws if no chest holds it.
        /// </summary>
        private static Row RowOf(List<Container> chests, string prefab) =>
            Indexer.Build(chests).First(r => r.Sample.m_dropPrefab.name == prefab);

        [Fact]
        public void RetrieveCapsDrainsAndLands()
        {
            float x = World.Area();
            // Capacity: empty cells at a full stack each, plus the room left on stacks there.
            var dest = new Inventory("dest", null, 2, 2);
            // The 2 by 2 inventory has one cell of 40 stone and three empty cells.
            dest.AddItem(Item("Stone", 40));
            // Capacity for stone is 3 empty cells × 50 plus the 10 still free on the 40, which is
            // 160.
            Assert.Equal(160, Retrieve.Capacity(dest, Item("Stone")));
            // Hammers do not stack, so only the 3 empty cells count.
            Assert.Equal(3, Retrieve.Capacity(dest, Item("Hammer")));

            // Drained lowest priority first, and within one priority the smallest stack first.
            Container kept = Chest(x + 1, 1, "Stone", 10);
            Set(kept, Priority.Key, 2);
            Container big = Chest(x + 2, 1, "Stone", 30);
            Container small = Chest(x + 3, 1, "Stone", 20);
            var chests = L(kept, big, small);
            // Asked for 25, the priority-2 chest is passed over; the 20 in small comes first, then
            // big for the remaining 5.
            Assert.Equal(new[] { small, big }, Retrieve.Chests(RowOf(chests, "Stone"), 25));
            var bag = new Inventory("bag", null, 4, 1);
            // Take drains as Chests ranked it: small ends at 0, big at 25, and kept keeps its 10.
            Assert.Equal(25, Retrieve.Take(RowOf(chests, "Stone"), chests, bag, 25));
            Assert.Equal(new[] { 10, 25, 0 }, Counts("Stone", kept, big, small));

            // No more than fits: one cell with a stack of 45 takes 5.
            var tight = new Inventory("tight", null, 1, 1);
            tight.AddItem(Item("Stone", 45));
            // Twenty are asked for, but the one cell has room for only 5 more, so 5 are taken and
            // the stack reaches 50.
            Assert.Equal(5, Retrieve.Take(RowOf(chests, "Stone"), chests, tight, 20));
            Assert.Equal(50, tight.GetItemAt(0, 0).m_stack);

            // The asked-for cell when it is free, elsewhere when another thing is there.
            Container wood = Chest(x + 4, 1, "Wood", 30);
            var cells = new Inventory("cells", null, 4, 1);
            cells.AddItem(Item("Flint", 1));
            // Cell (2, 0) is free, so all 10 wood land there.
            Assert.Equal(10, Retrieve.Take(RowOf(L(wood), "Wood"), L(wood), cells, 10, new Vector2i(2, 0)));
            Assert.Equal(10, cells.GetItemAt(2, 0).m_stack);
            // Cell (0, 0) holds flint, so the 5 wood land in another cell; the bag then holds 15
            // wood and the chest the other 15.
            Assert.Equal(5, Retrieve.Take(RowOf(L(wood), "Wood"), L(wood), cells, 5, new Vector2i(0, 0)));
            Assert.Equal("Flint", cells.GetItemAt(0, 0).m_dropPrefab.name);
            Assert.Equal(15, Count(cells, "Wood"));
            Assert.Equal(15, Count(wood, "Wood"));
        }

        [Fact]
        public void TidyMergesIntoTheHigherPriority()
        {
            // The higher-priority chest is filled first, from the smallest stacks of the rest.
            float x = World.Area();
            // Stone sits in three chests, 30, 10 and 45; the middle one is set to priority 5.
            Container low = Chest(x + 1, 1, "Stone", 30);
            Container top = Chest(x + 2, 1, "Stone", 10, "Hammer", 1);
            Set(top, Priority.Key, 5);
            Container big = Chest(x + 3, 1, "Stone", 45, "Hammer", 1);
            Container runed = Chest(x + 4, 1);
            ItemDrop.ItemData rune = Item("Wood", 10);
            rune.m_customData["rune"] = "fire";
            runed.GetInventory().AddItem(rune);
            Container plain = Chest(x + 5, 1, "Wood", 10);

            // The test expects Tidy to return 1 for this pool.
            Assert.Equal(1, Tidy.Run(L(low, top, big, runed, plain)));
            // Top needs 40 to reach 50: the smaller 30 comes from low, then 10 from big, leaving
            // 35.
            Assert.Equal(new[] { 0, 50, 35 }, Counts("Stone", low, top, big));
            Assert.Equal(new[] { 1, 1 }, Counts("Hammer", top, big));
            // The two wood stacks differ in custom data, so neither is merged into the other.
            Assert.Equal(new[] { 10, 10 }, Counts("Wood", runed, plain));
        }

        [Fact]
        public void PickyChestsAreProbed()
        {
            float x = World.Area();
            Container plain = Chest(x + 1, 1);
            Container fussy = Chest(x + 2, 1);
            Container full = Chest(x + 3, 1);
            while (full.GetInventory().GetEmptySlots() > 0) full.GetInventory().AddItem(Item("Flint", 50));
            // Fussy rejects everything but coal for these two inventories, standing in for chests
            // that pick what they accept.
            Fussy.Only = new[] { fussy.GetInventory(), full.GetInventory() };
            // The postfix runs after every Inventory.CanAddItem call that takes an item and a
            // count, for as long as the patch is in place.
            var harmony = new Harmony("quavevio.tests.picky");
            harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(ItemDrop.ItemData), typeof(int) }),
                postfix: new HarmonyMethod(typeof(Fussy), nameof(Fussy.Postfix)));
            try
            {
                // A chest that accepts stone is not picky, while one that refuses it is.
                Assert.False(Picky.Is(plain));
                Assert.True(Picky.Is(fussy));
                // The picky chest gets an affinity of 2 for stone and the plain one 1.
                Assert.Equal(2, Role.Affinity(fussy, Item("Stone")));
                Assert.Equal(1, Role.Affinity(plain, Item("Stone")));
                // A full chest cannot be asked, and is asked again once it has room.
                Assert.False(Picky.Is(full));
                // Once one flint stack is removed the full chest has room again, and the same
                // question then marks it picky.
                full.GetInventory().RemoveItem(full.GetInventory().GetAllItems()[0]);
                Assert.True(Picky.Is(full));
            }
            finally
            {
                // The patch is removed and the list cleared even when an assert fails, so later
                // tests see the real CanAddItem.
                harmony.UnpatchAll(harmony.Id);
                Fussy.Only = new Inventory[0];
            }
            // Once answered, the answer is kept.
            Assert.True(Picky.Is(fussy));
        }

        // A modded chest that takes nothing but coal.
        public static class Fussy
        {
            /// <summary>
            /// Inventories listed here refuse every item that is not coal; an empty list leaves
            /// every inventory unchanged.
            /// </summary>
            public static Inventory[] Only = new Inventory[0];

            public static void Postfix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Only a true answer is ever turned to false; an item the game already refuses
                // stays refused.
                if (Only.Contains(__instance) && item.m_shared.m_name != "$item_coal") __result = false;
            }
        }

        [Fact]
        public void TiersRateCapFloorAndClamp()
        {
            // The three settings are saved first because the test changes them and the finally
            // block restores them.
            float speed = QUAVEVIOPlugin.LineSpeed.Value, cap = QUAVEVIOPlugin.Caps[0].Value, floor = QUAVEVIOPlugin.MinRadius.Value;
            try
            {
                // Tiers 0 to 8 are read as CoreTier values; the first and last get a rate of 0,
                // and so a cap of 0 below.
                Assert.Equal(new[] { 0f, 2f, 4f, 6f, 8f, 12f, 16f, 24f, 0f }, Enumerable.Range(0, 9).Select(t => Tiers.Rate((CoreTier)t)));
                Assert.Equal(new[] { 0f, 5f, 10f, 15f, 20f, 25f, 30f, 35f, 0f }, Enumerable.Range(0, 9).Select(t => Tiers.Cap((CoreTier)t)));
                // With line speed 0.5 the Guck rate is 2; with line speed 0 it is 0.4, compared to
                // three decimal places.
                QUAVEVIOPlugin.LineSpeed.Value = 0.5f;
                Assert.Equal(2f, Tiers.Rate(CoreTier.Guck));
                QUAVEVIOPlugin.LineSpeed.Value = 0f;
                Assert.Equal(0.4f, Tiers.Rate(CoreTier.Guck), 3);

                Assert.Equal(2f, Tiers.Floor(CoreTier.Guck));
                // For a Guck core 50 is cut to the 10 m cap, 0.5 is raised to the 2 m floor, and 7
                // is kept.
                Assert.Equal(new[] { 10f, 2f, 7f }, new[] { 50f, 0.5f, 7f }.Select(r => Tiers.Effective(CoreTier.Guck, r)));
                Assert.Equal(0f, Tiers.Effective(CoreTier.None, 7f));
                // A cap set below the floor wins.
                QUAVEVIOPlugin.Caps[0].Value = 1f;
                // With Caps[0] set to 1, below the 2 m floor, the Surtling floor drops to 1 and a
                // wish of 4 gives 1.
                Assert.Equal(1f, Tiers.Floor(CoreTier.Surtling));
                Assert.Equal(1f, Tiers.Effective(CoreTier.Surtling, 4f));
                // A minimum radius of 4 raises the Guck floor, so a wish of 3 gives 4.
                QUAVEVIOPlugin.MinRadius.Value = 4f;
                Assert.Equal(4f, Tiers.Effective(CoreTier.Guck, 3f));
            }
            finally
            {
                // Restoring the settings keeps the changed cap, speed and floor from reaching
                // other tests.
                QUAVEVIOPlugin.LineSpeed.Value = speed;
                QUAVEVIOPlugin.Caps[0].Value = cap;
                QUAVEVIOPlugin.MinRadius.Value = floor;
            }
        }

        [Fact]
        public void NetworkCountsAndTakesTheShortfall()
        {
            float x = World.Area();
            // Wood lies 20 and 20 in two chests, and the one with the 8 stone is set to priority
            // 1.
            Container low = Chest(x + 4, 4, "Wood", 20);
            Container high = Chest(x + 6, 4, "Wood", 20, "Stone", 8);
            Set(high, Priority.Key, 1);
            Terminal(x);
            World.Do("key Escape");
            int level = Game.m_worldLevel;
            try
            {
                // The network is invalidated before each count that follows a change, and the
                // counts the test reads reflect those changes.
                Network.Invalidate();
                // The -1 and false arguments are passed the same way to every wood count here,
                // giving 20 + 20 = 40.
                Assert.Equal(40, Network.Count("$item_wood", -1, false));
                // Stacks made in a lower world are left out when the world level matters.
                Game.m_worldLevel = 1;
                // Only the stone is marked as made at world level 1; the wood stays at level 0.
                high.GetInventory().GetAllItems().First(i => i.m_dropPrefab.name == "Stone").m_worldLevel = 1;
                Network.Invalidate();
                // Without the world-level check there are 40 wood and 8 stone, 48 in all; with it
                // the 8 level-1 stone count and the level-0 wood gives 0.
                Assert.Equal(new[] { 48, 8, 0 }, new[] { Network.Count("$item_wood", -1, false) + Network.Count("$item_stone", -1, false), Network.Count("$item_stone", -1, true), Network.Count("$item_wood", -1, true) });
                Game.m_worldLevel = level;

                // The bag's own count grows by the network's only inside a recipe's check, and
                // a removal there takes what the bag lacks from the chests, lowest priority first.
                Bag.AddItem("Wood", 2, 1, 0, 0L, "");
                // Outside a recipe check the bag counts only its own 2 wood.
                Assert.Equal(2, Bag.CountItems("$item_wood", -1, false));
                // Raising the depth makes the bag count the network too, 2 + 40 = 42; the finally
                // block lowers it even if an assert fails.
                CraftContext.Depth++;
                try
                {
                    Assert.Equal(42, Bag.CountItems("$item_wood", -1, false));
                    // The removal of 25 takes the bag's 2, then 23 from the chests: all 20 from
                    // the lower-priority chest and 3 from the priority-1 chest.
                    Bag.RemoveItem("$item_wood", 25, -1, false);
                }
                finally { CraftContext.Depth--; }
                // Afterwards the bag and the lower chest are empty and the priority-1 chest keeps
                // 17.
                Assert.Equal(new[] { 0, 0, 17 }, new[] { Count(Bag, "Wood"), Count(low, "Wood"), Count(high, "Wood") });

                // Out of the terminal's reach the network is not there.
                World.Do("walk " + (x + 30) + " 0");
                // With the player walked 30 m on, the network rebuilt after invalidation holds no
                // wood.
                Network.Invalidate();
                Assert.Equal(0, Network.Count("$item_wood", -1, false));
            }
            finally { Game.m_worldLevel = level; }
        }

        [Fact]
        public void IndexerKeepsWardsAndPrivateChests()
        {
            float x = World.Area();
            // The other builder's id is worked out from the name's stable hash, and the test uses
            // it as her player id when asking on her behalf.
            long me = Example.Host.Me.GetPlayerID(), astrid = System.Math.Abs((long)"Astrid".GetStableHashCode()) + 1;
            Container open = Chest(x + 1, 1);
            Container hers = Box(Place("piece_chest_private", x + 2, 1, "Astrid"));
            Container mine = Box(Place("piece_chest_private", x + 3, 1));
            Container skipped = Chest(x + 4, 1);
            Set(skipped, Exclude.Key, 1);
            Vector3 here = new Vector3(x + 2, 0f, 1f);
            // AllInRange keeps the open chest, the player's own private chest and the excluded
            // chest, but not another's private chest.
            Assert.Equal(new[] { open, mine, skipped }, Indexer.AllInRange(here, 5f, me).OrderBy(c => c.transform.position.x));
            // Containers also drops the chest whose exclude flag is set.
            Assert.Equal(new[] { open, mine }, Indexer.Containers(here, 5f, me).OrderBy(c => c.transform.position.x));
            // Asked with her own id, her private chest is in range.
            Assert.Contains(hers, Indexer.AllInRange(here, 5f, astrid));
            // With private chests not respected hers is found for the player as well; the setting
            // is put back in the finally block.
            QUAVEVIOPlugin.RespectPrivateChests.Value = false;
            try { Assert.Contains(hers, Indexer.AllInRange(here, 5f, me)); }
            finally { QUAVEVIOPlugin.RespectPrivateChests.Value = true; }

            // Another's ward shuts its chests out, unless she has let the player in or it is off.
            Vector3 spot = new Vector3(x + 60f, 0f, 1f);
            Container warded = Chest(x + 60, 1);
            // Before any ward stands, the spot is allowed.
            Assert.True(Indexer.WardAllows(spot, me));
            // Her ward is placed at x + 60, and its ZDO is kept so the test can change its permit
            // and enabled values.
            ZDO ward = World.Host.Placed(Place("guard_stone", x + 60, 0, "Astrid")).GetComponent<ZNetView>().GetZDO();
            Assert.False(Indexer.WardAllows(spot, me));
            // The search finds nothing with the fourth argument true and nothing without it.
            Assert.Empty(Indexer.AllInRange(spot, 3f, me, true));
            Assert.Empty(Indexer.AllInRange(spot, 3f, me));
            // The ward's owner still reaches the chest.
            Assert.Equal(new[] { warded }, Indexer.AllInRange(spot, 3f, astrid, true));
            // A point 40 m from the ward is still allowed.
            Assert.True(Indexer.WardAllows(new Vector3(x + 100f, 0f, 0f), me));
            // With wards not respected the chest is found again; the setting is put back in the
            // finally block.
            QUAVEVIOPlugin.RespectWards.Value = false;
            try { Assert.Equal(new[] { warded }, Indexer.AllInRange(spot, 3f, me)); }
            finally { QUAVEVIOPlugin.RespectWards.Value = true; }
            // Once the ward lets the player in, the spot is allowed.
            ward.Set(ZDOVars.s_permitted, 1);
            ward.Set("pu_id0", me);
            Assert.True(Indexer.WardAllows(spot, me));
            ward.Set(ZDOVars.s_permitted, 0);
            // With the permit cleared and the ward switched off, the spot is still allowed;
            // switching it back on shuts the player out again.
            ward.Set(ZDOVars.s_enabled, false);
            Assert.True(Indexer.WardAllows(spot, me));
            ward.Set(ZDOVars.s_enabled, true);
            Assert.False(Indexer.WardAllows(spot, me));
            // One covering ward that lets the player in is enough.
            Place("guard_stone", x + 70, 0);
            // The player's own ward, placed 10 m further along x, also covers the spot, and that
            // alone lets the chest back in.
            Assert.True(Indexer.WardAllows(spot, me));
            Assert.Equal(new[] { warded }, Indexer.AllInRange(spot, 3f, me, true));
        }
    }
}
