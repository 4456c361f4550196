using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using Xunit;

namespace QUAVEVIO.Tests
{
    // Every line the plug-in looks up is in lang/en.json, with as many {n} places as its callers
    // fill, found by reading the plug-in's own source.
    [Collection("world")]
    public class WordsTests
    {
        private static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "QUAVEVIO.sln"))) dir = dir.Parent;
            return dir.FullName;
        }

        // The calls that read a line, or hand a key on to code that reads it with no values filled.
        private static readonly Regex Call = new Regex(@"(?<!\w)(Txt\.T|Txt\.N|Words\.T|new Lesson|new PickInfo|Said|PaintAmount|SearchMode|Named)\s*\(");
        private static readonly Regex Literal = new Regex(@"""\$?(quavevio_\w*)""(\s*\+)?");
        private static readonly Regex Place = new Regex(@"(?<!\{)\{(\d+)(?:[,:][^}]*)?\}");

        private static Dictionary<string, string> English()
        {
            using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(Root, "src/lang/en.json")));
            return doc.RootElement.EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetString());
        }

        private static int[] Places(string text) => Place.Matches(text).Select(m => int.Parse(m.Groups[1].Value)).Distinct().ToArray();

        // Comments left out, strings kept whole (a "//" inside a string is no comment).
        private static string Code(string file) =>
            Regex.Replace(File.ReadAllText(file), @"""(?:\\.|[^""\\\n])*""|'(?:\\.|[^'\\])'|//[^\n]*", m => m.Value.StartsWith("//") ? "" : m.Value);

        // The arguments of the call whose "(" is at open, split at top-level commas.
        private static List<string> Args(string code, int open)
        {
            var args = new List<string>();
            int depth = 0, start = open + 1;
            for (int i = open; i < code.Length; i++)
            {
                char c = code[i];
                if (c == '"' || c == '\'')
                {
                    for (i++; code[i] != c; i++) if (code[i] == '\\') i++;
                }
                else if (c == '(' || c == '[' || c == '{') depth++;
                else if (c == ')' || c == ']' || c == '}')
                {
                    if (--depth == 0) { args.Add(code.Substring(start, i - start)); break; }
                }
                else if (c == ',' && depth == 1) { args.Add(code.Substring(start, i - start)); start = i + 1; }
            }
            return args;
        }

        // A literal outside any nested call of the argument, so one call's key is not also taken
        // for the call around it.
        private static IEnumerable<Match> Outer(string arg)
        {
            int depth = 0, at = 0;
            var open = new bool[arg.Length];
            foreach (Match s in Regex.Matches(arg, @"""(?:\\.|[^""\\])*""|[()]"))
            {
                for (; at < s.Index; at++) open[at] = depth > 0;
                if (s.Value == "(") depth++;
                else if (s.Value == ")") depth--;
                for (; at < s.Index + s.Length; at++) open[at] = depth > 0;
            }
            return Literal.Matches(arg).Where(m => !open[m.Index]);
        }

        // Keys built from a prefix and a name the code holds, each expanded from where the name lives.
        private static readonly Dictionary<string, Func<IEnumerable<string>>> Built = new Dictionary<string, Func<IEnumerable<string>>>
        {
            { "quavevio_category_", () => Enum.GetNames(typeof(Category)) },
            { "quavevio_wood_", () => Stand.Woods.Select(w => w.Name) },
            // Stand's slots are made with the game's prefabs, so their titles are read from the source;
            // the fixed ones never show as a row.
            { "quavevio_row_", () => Regex.Matches(File.ReadAllText(Path.Combine(Root, "src/Stand.cs")), @"new Slot \{[^}\n]*")
                .Where(m => !m.Value.Contains("Always = true")).Select(m => Regex.Match(m.Value, @"Title = ""(\w+)""").Groups[1].Value) },
        };

        // Each key the code reads, with the callers' places: "file:line" -> the count of values filled.
        private static Dictionary<string, List<(string at, int fill)>> Looked()
        {
            var keys = new Dictionary<string, List<(string, int)>>();
            void Add(string key, string at, int fill)
            {
                if (!keys.TryGetValue(key, out var list)) keys[key] = list = new List<(string, int)>();
                list.Add((at, fill));
            }
            foreach (string file in Directory.GetFiles(Path.Combine(Root, "src"), "*.cs", SearchOption.AllDirectories))
            {
                if (file.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)) continue;
                string code = Code(file);
                foreach (Match call in Call.Matches(code))
                {
                    string at = Path.GetFileName(file) + ":" + (code.Take(call.Index).Count(c => c == '\n') + 1);
                    List<string> args = Args(code, call.Index + call.Length - 1);
                    bool reads = call.Groups[1].Value.EndsWith(".T") || call.Groups[1].Value.EndsWith(".N");
                    // Txt.T fills {0}.. with the values after the key; Txt.N fills the count as {0} and
                    // the rest after it, so both fill as many places as there are arguments after the key.
                    int fill = reads ? args.Count - 1 : 0;
                    foreach (string arg in reads ? args.Take(1) : args)
                    foreach (Match lit in Outer(arg))
                    {
                        string key = lit.Groups[1].Value;
                        IEnumerable<string> whole = new[] { key };
                        if (lit.Groups[2].Success)
                        {
                            Assert.True(Built.ContainsKey(key), at + ": a key built from \"" + key + "\" that this test cannot list");
                            whole = Built[key]().Select(n => key + n.ToLowerInvariant());
                        }
                        foreach (string k in whole)
                        {
                            if (call.Groups[1].Value == "Txt.N") { Add(k + "_one", at, fill); Add(k + "_many", at, fill); }
                            else Add(k, at, fill);
                        }
                    }
                }
            }
            return keys;
        }

        [Fact]
        public void EveryKeyTheCodeReadsIsInEnJsonWithItsPlaces()
        {
            Dictionary<string, string> en = English();
            Dictionary<string, List<(string at, int fill)>> looked = Looked();
            var faults = new List<string>();
            foreach (var key in looked)
            foreach (var (at, fill) in key.Value.Distinct())
            {
                if (!en.TryGetValue(key.Key, out string text)) { faults.Add(at + " reads \"" + key.Key + "\", which en.json lacks"); continue; }
                int[] places = Places(text);
                if (places.Length != fill || places.Any(p => p >= fill))
                    faults.Add(at + " fills " + fill + " value(s) into \"" + key.Key + "\": " + text);
            }
            Assert.True(faults.Count == 0, string.Join("\n", faults));
            // The scan itself reached the keys read through each kind of call and built from parts.
            Assert.Contains("quavevio_count_items_many", looked.Keys);
            Assert.Contains("quavevio_tip_seven_text_kill", looked.Keys);
            Assert.Contains("quavevio_pick_supply_text", looked.Keys);
            Assert.Contains("quavevio_look_coin_pile", looked.Keys);
            Assert.Contains("quavevio_note_collect_off", looked.Keys);
            Assert.Contains("quavevio_category_trophies", looked.Keys);
            Assert.Contains("quavevio_wood_dvergr", looked.Keys);
            Assert.Contains("quavevio_row_banner", looked.Keys);
            Assert.DoesNotContain("quavevio_row_holder", looked.Keys);
        }

        [Fact]
        public void TokensAndPadLinesResolve()
        {
            Dictionary<string, string> en = English();
            string src = Path.Combine(Root, "src");
            var faults = new List<string>();
            // "$quavevio_" tokens handed to the game (piece names, the cores' uses) resolve through
            // the same file, added to the game's localization.
            foreach (string file in Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories))
            foreach (Match m in Regex.Matches(File.ReadAllText(file), @"""\$(quavevio_\w+)"""))
                if (!en.ContainsKey(m.Groups[1].Value)) faults.Add(Path.GetFileName(file) + ": $" + m.Groups[1].Value);
            // A "_pad" wording stands in for a line that exists, fills the same places, and names
            // only the buttons Pad replaces.
            var buttons = Regex.Matches(File.ReadAllText(Path.Combine(src, "VeltaVex/Pad.cs")), @"\{ ""(%\w+%)"", ""\w+"" \}")
                .Select(m => m.Groups[1].Value).ToHashSet();
            Assert.Contains("%A%", buttons);
            foreach (var pad in en.Where(p => p.Key.EndsWith("_pad")))
            {
                string line = pad.Key.Substring(0, pad.Key.Length - 4);
                if (!en.TryGetValue(line, out string plain)) { faults.Add(pad.Key + " stands for no line"); continue; }
                if (!Places(plain).OrderBy(p => p).SequenceEqual(Places(pad.Value).OrderBy(p => p))) faults.Add(pad.Key + " fills other places than " + line);
                faults.AddRange(Regex.Matches(pad.Value, @"%\w+%").Select(m => m.Value).Where(t => !buttons.Contains(t)).Select(t => pad.Key + " names " + t));
            }
            Assert.True(faults.Count == 0, string.Join("\n", faults));
        }

        // The plug-in, loaded as the example loads it, read the whole file, and no line shown so
        // far in the run was missing from it.
        [Fact]
        public void LoadsEveryLine()
        {
            _ = World.Host;
            string log = World.Out.ToString();
            Assert.Contains("words: " + English().Count + " lines of English loaded", log);
            Assert.DoesNotContain("words: nothing under", log);
        }
    }
}
