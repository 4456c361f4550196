using System;
using System.Linq;
using Xunit;
using Xunit.Abstractions;

namespace QUAVEVIO.Tests
{
    [Collection("world")]
    public class StorageTests
    {
        private readonly ITestOutputHelper _log;
        public StorageTests(ITestOutputHelper log) { _log = log; }

        [Fact]
        public void Scratch()
        {
            float x = World.Area();
            int mark = World.Mark();
            foreach (string l in System.IO.File.ReadAllLines("/tmp/stor/s.txt"))
            {
                World.Do(System.Text.RegularExpressions.Regex.Replace(l, @"X([+-]?[0-9.]+)", m => (x + float.Parse(m.Groups[1].Value)).ToString()));
            }
            string extra = "open=" + TerminalGui.IsOpen + " canvases=" + string.Join(",", UnityEngine.Object.FindObjectsOfType<UnityEngine.Canvas>().Select(c => c.name + (c.transform.parent == null ? "" : "<" + c.transform.parent.name)));
            System.IO.File.WriteAllText("/tmp/stor/s.out", World.Since(mark) + extra);
        }
    }
}
