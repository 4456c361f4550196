using System;
using System.IO;
using Example;
using UnityEngine;
using Xunit;

namespace QUAVEVIO.Tests
{
    // The plug-in is loaded once per run, as the example loads it, and every test plays in a
    // patch of the world of its own, far from the others, so that no terminal reaches another
    // test's chests.
    [CollectionDefinition("world")]
    public class WorldCollection : ICollectionFixture<World> { }

    public class World
    {
        public static readonly StringWriter Out = new StringWriter();
        public static readonly Host Host;
        private static int _areas;

        static World()
        {
            Console.SetOut(TextWriter.Synchronized(Out));
            Host = Host.Start(false, Out);
        }

        // A fresh patch 200 m from the last; walking there closes a terminal window left open,
        // and the game's own screens are put away.
        public static float Area()
        {
            ZInput.SetGamepad(false);
            Host.Me.GetInventory().RemoveAll();
            float x = ++_areas * 200f;
            Host.Do("walk " + x + " 0");
            if (InventoryGui.IsVisible()) InventoryGui.instance.Hide();
            if (Menu.IsVisible()) Menu.instance.Hide();
            return x;
        }

        // What the host and the plug-in printed since the mark.
        public static int Mark() => Out.ToString().Length;

        public static string Since(int mark) => Out.ToString().Substring(mark);

        public static string Do(string line)
        {
            int mark = Mark();
            Host.Do(line);
            return Since(mark);
        }
    }
}
