using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace QUAVEVIO.Tests
{
    [Collection("world")]
    public class AutomationTests
    {
        private readonly ITestOutputHelper _log;
        public AutomationTests(ITestOutputHelper log) { _log = log; }

        [Fact]
        public void Scratch()
        {
            float x = World.Area();
            int mark = World.Mark();
            foreach (string l in System.IO.File.ReadAllLines("/tmp/q20/s.txt"))
                World.Do(System.Text.RegularExpressions.Regex.Replace(l, @"X([+-]?[0-9.]+)", m => (x + float.Parse(m.Groups[1].Value)).ToString()));
            var go = World.Host.Placed(1);
            foreach (var c in go.GetComponentsInChildren<Component>(true)) World.Out.WriteLine("comp " + c.gameObject.name + " " + c.GetType().Name);
            System.IO.File.WriteAllText("/tmp/q20/s.out", World.Since(mark));
        }
    }
}
