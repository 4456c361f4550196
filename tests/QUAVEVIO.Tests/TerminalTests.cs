using System;
using System.Linq;
using Example;
using UnityEngine;
using Xunit;
using Xunit.Abstractions;

namespace QUAVEVIO.Tests
{
    [Collection("world")]
    public class TerminalTests
    {
        private readonly ITestOutputHelper _o;
        public TerminalTests(ITestOutputHelper o) { _o = o; }

        [Fact]
        public void Debug()
        {
            float x = World.Area();
            string s = World.Do("give RoundLog 10") + World.Do("give FineWood 10") + World.Do($"place piece_workbench {x - 3} 0") + World.Do($"build piece_quavevio_terminal {x} 0");
            GameObject go = World.Host.Placed(2);
            foreach (Component c in go.GetComponentsInChildren<Component>(true)) s += "\n" + c.gameObject.name + " " + c.GetType().Name;
            _o.WriteLine(s);
        }
    }
}
