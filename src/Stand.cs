/*
 * Builds the stand under each terminal piece out of the game's own beam and log prefabs, and
 * manages what a player places on it. Apply makes one child stand per wood, each with a square top
 * and, where one can be sawn, a round top; Show picks the stand and top to display, Emblems cuts
 * carvings into every top, and ApplyWear reshapes per-terminal copies of the sawn meshes. Placed
 * decorations are stored as one text line under ItemsKey: WriteItems and ReadItems convert it,
 * Whole keeps exactly one holder first, ApplyItems rebuilds the pivots and reuses those with the
 * same slot and id, and CorePlace moves the core with the holder. Apply must run before
 * ApplyItems, which does nothing until Built is set. The static caches of meshes, materials,
 * textures, choice lists and log readings are filled on first use and shared by every terminal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Jotunn.Managers;
using Niflheim.Cores;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace QUAVEVIO
{
    /// <summary>
    /// The holder the Automation Terminals stand on: a stand built from the game's own beams, with its tops,
    /// carvings, book and the decorations a player places on it.
    /// </summary>
    internal static class Stand
    {
        public const string WoodKey = "quavevio_wood";

        /// <summary>
        /// HolderX and HolderZ are the holder's spot on the deck and match CoreAt's x and z.
        /// BuildHolder puts the holder's foot at Deck + HolderShows - HolderLength, which is 0.9 +
        /// 0.18 - 0.545 = 0.535, so only the top 0.18 of a 0.545-long stand rises above the deck.
        /// </summary>
        private const float HolderX = 0.21f;
        private const float HolderZ = -0.21f;
        private const float HolderShows = 0.18f;
        private const float HolderLength = 0.545f;

        public const float CoreShrink = 0.55f;

        /// <summary>The two tops' names; one is always hidden.</summary>
        private const string TopSquare = "top_square";
        private const string TopRound = "top_round";

        /// <summary>The key the terminal's top shape is recorded under.</summary>
        public const string TopShapeKey = "quavevio_top_shape";
        /// <summary>
        /// These are the values of TopShapeKey. TopAsMade leaves the choice to the wood (round only
        /// for Corewood), TopIsSquare forces the square top and TopIsRound forces the round one;
        /// RoundTop decides between them.
        /// </summary>
        public const int TopAsMade = 0;
        public const int TopIsSquare = 1;
        public const int TopIsRound = 2;

        /// <summary>
        /// Deck is the height of the cap's upper face: the cap block's centre is at 0.85 and it is
        /// 0.10 tall, so 0.85 + 0.05 = 0.9. The book, light, item, furniture and holder slots all
        /// start at this height.
        /// </summary>
        private const float Deck = 0.9f;

        /// <summary>
        /// BookZ moves the book forward on the deck, and BookTurn is the yaw in degrees that
        /// BuildBookSlot and BuildQuill both apply, so the quill keeps lying on the book.
        /// </summary>
        private const float BookZ = 0.06f;
        private const float BookTurn = 15f;
        /// <summary>
        /// BookW and BookD are the cover's footprint and BookCover its thickness. BookPages scales
        /// the height of the leaves (see LeafHeight), BookGutter is the gap at the middle of the
        /// open book, and BookBevel is the chamfer on the cover's top edges.
        /// </summary>
        private const float BookW = 0.36f;
        private const float BookD = 0.25f;
        private const float BookCover = 0.022f;
        private const float BookPages = 0.03f;
        private const float BookBorderX = 0.032f;
        private const float BookBorderZ = 0.028f;
        private const float BookGutter = 0.004f;
        private const float BookBevel = 0.006f;
        /// <summary>
        /// This is the number of strips each curved page is built from in LeafMesh. More strips
        /// give a smoother curve and more vertices.
        /// </summary>
        private const int BookCurve = 12;

        /// <summary>
        /// These procedural textures are built once, the first time they are needed, and then
        /// shared by every book.
        /// </summary>
        private static Texture2D _written, _leaves, _leather;

        /// <summary>
        /// Written draws these texts through Rune. A character that has no strokes still moves the
        /// pen one letter along, which leaves a gap.
        /// </summary>
        private const string BookLeft = "HAVE YOU TRIED TAKI# @E CORE OUT AND PUTTI# IT BACK IN";
        private const string BookRight = "MADE BY SAMPLE STUDIO";

        /// <summary>
        /// EmblemSize is the scale of the emblem quad and CarvingProud is how far every carving
        /// stands out from its top's surface. The rune sizes scale the letter quads, and RuneStep
        /// is the distance between letter centres.
        /// </summary>
        private const float EmblemSize = 0.08f;
        private const float CarvingProud = 0.01f;
        private const float RuneTall = 0.06f;
        private const float RuneWide = 0.034f;
        private const float RuneStep = 0.05f;
        /// <summary>
        /// This is the round top's radius as a share of the cap's width: 0.6 × 0.6 = 0.36, against
        /// 0.30 for half the square top. ShapeBlock and Emblems both use it, so the carvings land
        /// on the rim that ShapeBlock builds.
        /// </summary>
        private const float RoundTopReach = 0.6f;

        /// <summary>
        /// This is the unit quad that every carving is drawn on, created once by Quad.
        /// </summary>
        private static Mesh _quad;

        /// <summary>
        /// LightEmblems multiplies the tier colour by this and by the glow to get the carvings'
        /// emission colour.
        /// </summary>
        private const float EmblemGlow = 3f;

        /// <summary>
        /// The slot table is built lazily by Slots. _book is kept separately so that BookSlot can
        /// compare against the exact instance that is also the table's last entry.
        /// </summary>
        private static Slot[] _slots;
        private static Slot _book;

        /// <summary>
        /// ItemsKey is the ZDO key for the placed-items line. NoItems marks a list that was written
        /// empty, as against an empty string, which means the line was never written and makes
        /// ReadItems fall back to the older per-slot keys.
        /// </summary>
        public const string ItemsKey = "quavevio_items";
        private const string NoItems = "-";
        /// <summary>
        /// ReadItems clamps each item's size to between Smallest and Biggest and the length of its
        /// move to Reach. Turns are not clamped.
        /// </summary>
        public const float Smallest = 0.2f;
        public const float Biggest = 4f;
        public const float Reach = 1.5f;
        public const int MostItems = 24;

        /// <summary>
        /// _holderRune is the holder's icon, drawn once. MixedKept is how many #RRGGBB swatches
        /// Swatch keeps before it destroys the oldest ones.
        /// </summary>
        private static Sprite _holderRune;
        private const int MixedKept = 48;

        /// <summary>
        /// RugLift raises the rug above the ground. ShaftHalf and ShaftTop describe the post the
        /// banners hang on: each banner is hung at height 0.72 and at 0.12 + 0.045 = 0.165 out from
        /// the post's centre.
        /// </summary>
        private const float RugLift = 0.03f;
        private const float ShaftHalf = 0.12f;
        private const float ShaftTop = 0.72f;
        private const float BannerOff = 0.045f;

        /// <summary>
        /// What the stand can be made of.  The order is what the terminal's stand value records.
        /// </summary>
        public class Wood
        {
            /// <summary>
            /// Name builds the localization key in WoodShown and is compared with "Corewood" in
            /// RoundTop. Prefab and Path locate the beam mesh that the stand's blocks are cut or
            /// stretched from.
            /// </summary>
            public string Name;
            public string Prefab;
            public string Path;
            public string Item;

            public Wood(string name, string prefab, string path, string item)
            {
                Name = name; Prefab = prefab; Path = path; Item = item;
            }
        }

        /// <summary>One part laid along a given direction, and how long it is.</summary>
        private class Part
        {
            /// <summary>
            /// Longest is the length the part's longest mesh axis is scaled to, along Long. Thin is
            /// the direction the part's thinnest axis should turn toward, and Foot is where the
            /// bottom centre of the placed part lands.
            /// </summary>
            public string Prefab;
            public string Path;
            public float Longest;
            public Vector3 Long;
            public Vector3 Thin;
            public Vector3 Foot;

            public Part(string prefab, string path, float longest, Vector3 lng, Vector3 thin, Vector3 foot)
            {
                Prefab = prefab;
                Path = path;
                Longest = longest;
                // Both directions are normalized here because PlacePart passes them to
                // LookRotation and ProjectOnPlane as they are.
                Long = lng.normalized;
                Thin = thin.normalized;
                Foot = foot;
            }
        }

        /// <summary>
        /// The index into this array is the value recorded for a terminal's wood, and
        /// PedestalName(i) names each stand after it. Reordering or removing entries therefore
        /// changes which stand a saved value shows.
        /// </summary>
        public static readonly Wood[] Woods = new[]
        {
            new Wood("Wood",     "wood_beam_1",        "New",         "Wood"),
            new Wood("Corewood", "wood_pole_log",      "New/log (1)", "RoundLog"),
            new Wood("Darkwood", "darkwood_pole",      "New/default", "Tar"),
            new Wood("Dvergr",   "dvergrprops_wood_beam","New/High",   "YggdrasilWood"),
            new Wood("Ashwood",  "ashwood_beam_1m",    "New/default", "Blackwood"),
            new Wood("Timber",   "stave_pole_2m",      "New/default", "Frostwood"),
        };

        /// <summary>
        /// The stand's blocks: centre, size and the direction the wood runs, the cap last.
        /// </summary>
        private static readonly Vector3[][] Blocks =
        {
            new[] { new Vector3(0f, 0.05f, 0f), new Vector3(0.56f, 0.10f, 0.56f), Vector3.right },   // base bar
            new[] { new Vector3(0f, 0.14f, 0f), new Vector3(0.38f, 0.08f, 0.38f), Vector3.forward }, // foot below the log
            new[] { new Vector3(0f, 0.45f, 0f), new Vector3(0.24f, 0.70f, 0.24f), Vector3.up },      // the log itself
            new[] { new Vector3(0f, 0.76f, 0f), new Vector3(0.38f, 0.08f, 0.38f), Vector3.forward }, // foot above it
            new[] { new Vector3(0f, 0.85f, 0f), new Vector3(0.60f, 0.10f, 0.60f), Vector3.right },   // stone cap
        };

        /// <summary>The stand's volume, which the collider is built around.</summary>
        private static readonly Bounds Outline = new Bounds(new Vector3(0f, 0.5f, 0f), new Vector3(0.6f, 1f, 0.6f));

        /// <summary>Where a core rests on its holder.</summary>
        public static readonly Vector3 CoreAt = new Vector3(HolderX, 1.19f, HolderZ);

        /// <summary>
        /// This caches the pictured materials made by WithPicture, keyed "plainName|what".
        /// Materials made with keep false are never stored here.
        /// </summary>
        private static readonly Dictionary<string, Material> Pictured = new Dictionary<string, Material>();

        /// <summary>The book's pieces, measured once: one mesh each, shared by every terminal.</summary>
        private static readonly Dictionary<string, Mesh> BookMeshes = new Dictionary<string, Mesh>();

        /// <summary>The colour of the terminal's carved marks.</summary>
        private static readonly Color EmblemInk = new Color(0.10f, 0.07f, 0.045f);

        /// <summary>
        /// This holds the emblem and rune materials by key. A rune with no strokes is stored as
        /// null, so RuneMaterial does not look it up again.
        /// </summary>
        private static readonly Dictionary<string, Material> CarvingMaterials = new Dictionary<string, Material>();

        /// <summary>The choice lists, built once per key.</summary>
        private static readonly Dictionary<string, List<Choice>> Lists = new Dictionary<string, List<Choice>>();

        /// <summary>The game's own item prefabs that are not for players.</summary>
        private static readonly string[] NotForPlayers =
        {
            "CapeTest", "PlayerUnarmed", "ShieldKnight", "SledgeCheat", "SwordCheat",
            "HealthUpgrade_Bonemass", "HealthUpgrade_GDKing", "StaminaUpgrade_Greydwarf",
            "StaminaUpgrade_Troll", "StaminaUpgrade_Wraith", "VegvisirShard_Bonemass",
            "DvergerArbalest", "Voidplasm", "FishAnglerRaw",
        };

        /// <summary>
        /// Swatches holds every cover icon made so far. MixedSwatches lists the #RRGGBB keys from
        /// least to most recently used, so Swatch can evict the oldest ones.
        /// </summary>
        private static readonly Dictionary<string, Sprite> Swatches = new Dictionary<string, Sprite>();
        private static readonly List<string> MixedSwatches = new List<string>();

        /// <summary>
        /// This is the quill's offset from the book's centre. It is added both to the quill slot's
        /// Start and to the position BuildQuill gives its holder.
        /// </summary>
        private static readonly Vector3 QuillRest = new Vector3(-0.18f, 0f, -0.04f);

        /// <summary>
        /// LogLooks holds ReadLog's results by the log mesh's instance id, with a null entry for a
        /// mesh that could not be read. SawnBlocks maps each generated sawn mesh back to its
        /// parameters so that ApplyWear can rebuild it.
        /// </summary>
        private static readonly Dictionary<int, LogLook> LogLooks = new Dictionary<int, LogLook>();
        private static readonly Dictionary<Mesh, SawnBlock> SawnBlocks = new Dictionary<Mesh, SawnBlock>();

        public static string WoodShown(int index)
        {
            // The index must be within Woods. The key is built from the lowercased name, for
            // example "quavevio_wood_corewood" for index 1, and is looked up through Txt.T.
            return Txt.T("quavevio_wood_" + Woods[index].Name.ToLowerInvariant());
        }

        private static string PedestalName(int i)
        {
            // Show and HasWood find each wood's stand by this child name, so Build and the lookups
            // must agree on it.
            return "quavevio_stand_" + i;
        }

        public static bool HasWood(Transform terminal, int wood)
        {
            // This checks both that the index is in range and that Build actually made a stand for
            // that wood under this terminal.
            return wood >= 0 && wood < Woods.Length && terminal.Find(PedestalName(wood)) != null;
        }

        public static bool RoundTop(int wood, int top)
        {
            // For example, RoundTop(1, TopAsMade) is true because wood 1 is Corewood, RoundTop(1,
            // TopIsSquare) is false, and RoundTop(0, TopIsRound) is true for any wood.
            if (top == TopIsRound)
            {
                return true;
            }
            return top != TopIsSquare && wood >= 0 && wood < Woods.Length && Woods[wood].Name == "Corewood";
        }

        /// <summary>
        /// This is set by the first Apply that builds at least one stand. ApplyItems returns early
        /// while it is false.
        /// </summary>
        public static bool Built { get; private set; }

        /// <summary>
        /// Builds a stand for every wood under the piece and hides the piece's own meshes.
        /// Returns the stand shown first, or null when none could be built.
        /// </summary>
        public static GameObject Apply(GameObject piece)
        {
            if (piece == null)
            {
                return null;
            }

            // built[i] lines up with Woods[i], and a wood whose prefab or beam is missing leaves a
            // null there.
            var built = new GameObject[Woods.Length];
            int made = 0;
            for (int i = 0; i < Woods.Length; i++)
            {
                built[i] = Build(piece, i);
                if (built[i] != null)
                {
                    made++;
                }
            }

            // If no wood could be built, the piece's own renderers and colliders are left
            // untouched.
            if (made == 0)
            {
                QUAVEVIOPlugin.Log.LogWarning("stand: none of the game's beams were found; keeping the stand-in model");
                return null;
            }

            // Every renderer under the piece that is not inside one of the new stands is disabled,
            // inactive ones included, rather than destroyed.
            foreach (var r in piece.GetComponentsInChildren<Renderer>(true))
            {
                bool ours = false;
                foreach (var b in built)
                {
                    if (b != null && r.transform.IsChildOf(b.transform))
                    {
                        ours = true;
                    }
                }

                if (!ours)
                {
                    r.enabled = false;
                }
            }

            // Only the first stand that was built stays active. The others wait, inactive, until
            // Show picks them.
            GameObject first = null;
            foreach (var b in built)
            {
                if (b == null)
                {
                    continue;
                }

                bool one = first == null;
                b.SetActive(one);
                if (one)
                {
                    first = b;
                }
            }

            // Shell runs only after the stands exist. It replaces every collider under the piece,
            // including any that came with the borrowed beam parts.
            Shell(piece, Outline);

            Built = true;
            QUAVEVIOPlugin.Log.LogInfo($"stand: built in {made} of {Woods.Length} woods");
            return first;
        }

        /// <summary>
        /// One wood's stand: the blocks sawn or fitted off its prefab's beam, with both tops.
        /// Null when the prefab or the beam is missing.
        /// </summary>
        private static GameObject Build(GameObject piece, int index)
        {
            var wood = Woods[index];

            var prefab = Prefab(wood.Prefab);
            if (prefab == null)
            {
                QUAVEVIOPlugin.Log.LogWarning($"stand: no '{wood.Prefab}' in this game; {wood.Name} left out");
                return null;
            }

            // The beam is looked up at the wood's path first. If it is missing or has no mesh, the
            // first mesh with a renderer anywhere in the prefab is used instead, and a warning
            // names it.
            var beam = prefab.transform.Find(wood.Path);
            var log = beam != null ? beam.GetComponent<MeshFilter>() : null;
            if (log == null || log.sharedMesh == null)
            {
                log = null;
                foreach (var mf in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (mf.sharedMesh != null && mf.GetComponent<MeshRenderer>() != null)
                    {
                        log = mf;
                        break;
                    }
                }

                QUAVEVIOPlugin.Log.LogWarning($"stand: '{wood.Path}' not found in {wood.Prefab}"
                    + (log == null ? $"; {wood.Name} left out" : $"; using '{log.name}'"));
                if (log == null)
                {
                    return null;
                }
            }

            var bark = log.GetComponent<MeshRenderer>();
            if (bark == null)
            {
                return null;
            }

            var w = new GameObject(PedestalName(index));
            w.transform.SetParent(piece.transform, false);

            // ReadLog is cached per mesh. Round means its end profile had no square corners, so
            // the upright log block is stretched from the real log mesh instead of being sawn into
            // a box.
            var look = ReadLog(log);
            bool round = look != null && look.Round;

            // This loop builds every block except the last one, the cap, which is handled below as
            // two tops.
            for (int b = 0; b < Blocks.Length - 1; b++)
            {
                var d = Blocks[b];
                // A block is stretched from the beam mesh either when it is the upright log of a
                // round log, or when Sawn returns null because the log could not be read. Since
                // `&` does not short-circuit, both operands of the bool `&` are evaluated.
                if ((d[2] == Vector3.up & round) || Sawn(w.transform, piece.layer, log, bark, d[0], d[1], false) == null)
                {
                    Block(w.transform, piece.layer, log, bark, d[0], d[1], d[2]);
                }
            }

            var top = Blocks[Blocks.Length - 1];

            // The square top always exists: it is sawn when possible, otherwise stretched. The
            // round top exists only if sawing succeeds.
            var square = Sawn(w.transform, piece.layer, log, bark, top[0], top[1], false) ?? Block(w.transform, piece.layer, log, bark, top[0], top[1], top[2]);
            square.name = TopSquare;

            var sawn = Sawn(w.transform, piece.layer, log, bark, top[0], top[1], true);
            if (sawn != null)
            {
                sawn.name = TopRound;
                // The starting top follows the wood alone (TopAsMade). Show applies the terminal's
                // recorded shape later.
                bool cap = RoundTop(index, TopAsMade);
                sawn.SetActive(cap);
                square.SetActive(!cap);
            }
            else
            {
                QUAVEVIOPlugin.Log.LogWarning($"stand: no round top could be made for {wood.Name}; it has the square one only");
            }

            StandMaterials.HoldStill(w);
            return w;
        }

        /// <summary>
        /// Replaces every collider under the piece with one box around <paramref name="fit"/>.
        /// </summary>
        public static void Shell(GameObject piece, Bounds fit)
        {
            // DestroyImmediate removes the old colliders at once instead of at the end of the
            // frame, so only the new box remains under the piece.
            foreach (var c in piece.GetComponentsInChildren<Collider>(true))
            {
                Object.DestroyImmediate(c);
            }

            // NameToLayer returns -1 when there is no "piece" layer, and then the piece's own
            // layer is used.
            int layer = LayerMask.NameToLayer("piece");
            var shell = new GameObject("quavevio_collider", typeof(BoxCollider));
            shell.layer = layer >= 0 ? layer : piece.layer;
            shell.transform.SetParent(piece.transform, false);
            var box = shell.GetComponent<BoxCollider>();
            box.center = fit.center;
            box.size = fit.size;
            QUAVEVIOPlugin.Log.LogInfo($"collider: centre {fit.center}, size {fit.size}, layer {LayerMask.LayerToName(shell.layer)}");
        }

        /// <summary>
        /// What a hit leaves behind: the shown stand as the only fragment root, with the game's wood beam's effects.
        /// </summary>
        public static void Debris(GameObject piece, GameObject pedestal)
        {
            var w = piece != null ? piece.GetComponent<WearNTear>() : null;
            if (w == null)
            {
                return;
            }

            // Automatic fragments are turned off so that, when the piece breaks, only the shown
            // stand is used as debris. With no pedestal the list of roots is empty.
            w.m_autoCreateFragments = false;
            w.m_fragmentRoots = pedestal != null ? new[] { pedestal } : new GameObject[0];

            // The destroyed and hit effects are copied from the game's plain wood beam, and the
            // piece keeps its own when that prefab is not found.
            var beam = Prefab("wood_beam_1");
            var stock = beam != null ? beam.GetComponent<WearNTear>() : null;
            if (stock != null)
            {
                w.m_destroyedEffect = stock.m_destroyedEffect;
                w.m_hitEffect = stock.m_hitEffect;
            }
        }

        /// <summary>
        /// Shows one wood's stand under the terminal, and the top it stands under (<see cref="RoundTop"/>).
        /// A wood the stand does not have falls back to the first one it does have.
        /// </summary>
        public static void Show(Transform terminal, int wood, int top = TopAsMade)
        {
            // If the requested wood has no stand, the first wood that does is used. If none
            // exists, wood stays -1, no stand matches below, and every stand is hidden.
            if (!HasWood(terminal, wood))
            {
                wood = -1;
                for (int i = 0; i < Woods.Length && wood < 0; i++)
                {
                    if (HasWood(terminal, i))
                    {
                        wood = i;
                    }
                }
            }

            GameObject pedestal = null;
            for (int i = 0; i < Woods.Length; i++)
            {
                var w = terminal.Find(PedestalName(i));
                if (w == null)
                {
                    continue;
                }

                // Exactly one stand, the chosen one, is left active, and it becomes the pedestal
                // that the top and fragment roots refer to.
                bool show = i == wood;
                w.gameObject.SetActive(show);
                if (show)
                {
                    pedestal = w.gameObject;
                }
            }

            if (pedestal != null)
            {
                var square = pedestal.transform.Find(TopSquare);
                var round = pedestal.transform.Find(TopRound);
                // The round top shows only if it exists and RoundTop asks for it; in every other
                // case the square top shows.
                bool cap = round != null && RoundTop(wood, top);
                if (round != null)
                {
                    round.gameObject.SetActive(cap);
                }

                if (square != null)
                {
                    square.gameObject.SetActive(!cap);
                }
            }

            var fragments = terminal.GetComponent<WearNTear>();
            if (fragments != null && pedestal != null)
            {
                // The fragment roots follow the stand now shown, so breaking the piece drops
                // debris of the right wood.
                fragments.m_fragmentRoots = new[] { pedestal };
            }

            var carved = terminal.GetComponent<Carvings>();
            if (carved != null)
            {
                // Refresh makes Carvings re-apply its offsets on the next LateUpdate. Tops that
                // were inactive were skipped before, so the newly shown top may still hold its old
                // positions.
                carved.Refresh();
            }
        }

        /// <summary>
        /// A prefab from the scene, the object database or, failing both, the prefab manager.
        /// </summary>
        public static GameObject Prefab(string name)
        {
            // An empty name returns null without any lookups.
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }

            if (ZNetScene.instance != null)
            {
                var here = ZNetScene.instance.GetPrefab(name);
                if (here != null)
                {
                    return here;
                }
            }

            if (ObjectDB.instance != null)
            {
                var item = ObjectDB.instance.GetItemPrefab(name);
                if (item != null)
                {
                    return item;
                }
            }

            // When neither game registry has the prefab, the Jotunn prefab manager's answer is
            // returned, which can be null.
            return PrefabManager.Instance.GetPrefab(name);
        }

        /// <summary>
        /// Fits a part so that its mesh's longest axis runs along the one wanted, scaled to the wanted length,
        /// with the bottom of its bounds at the wanted foot.
        /// </summary>
        private static void PlacePart(Transform part, MeshFilter source, Part want)
        {
            // The mesh size is measured with the source's own world scale, using absolute values
            // so that a mirrored axis does not give a negative size.
            var mesh = source.sharedMesh.bounds;
            var lossy = source.transform.lossyScale;
            var size = Vector3.Scale(mesh.size, new Vector3(Mathf.Abs(lossy.x), Mathf.Abs(lossy.y), Mathf.Abs(lossy.z)));

            // These are the indexes of the mesh's longest and shortest measured axes.
            int longest = 0, shortest = 0;
            for (int i = 1; i < 3; i++)
            {
                if (size[i] > size[longest])
                {
                    longest = i;
                }

                if (size[i] < size[shortest])
                {
                    shortest = i;
                }
            }

            // For a mesh whose three sizes are equal, both indexes stay 0, so the next axis is
            // taken as the shortest to keep the two LookRotation directions from being parallel.
            if (shortest == longest)
            {
                shortest = (longest + 1) % 3;
            }

            var from = Vector3.zero;
            var to = Vector3.zero;
            from[longest] = 1f;
            to[shortest] = 1f;

            // The up hint is Thin with its component along Long removed. If Thin is parallel to
            // Long, world up is tried, then world forward.
            var across = Vector3.ProjectOnPlane(want.Thin, want.Long);
            if (across.sqrMagnitude < 0.0001f)
            {
                across = Vector3.ProjectOnPlane(Vector3.up, want.Long);
            }

            if (across.sqrMagnitude < 0.0001f)
            {
                across = Vector3.ProjectOnPlane(Vector3.forward, want.Long);
            }

            // The inverse LookRotation(from, to) turns the mesh's longest axis to forward and its
            // shortest to up. LookRotation(Long, across) then turns forward to Long and up to
            // across. For the holder, Long = up and Thin = right, so a stand whose longest axis is
            // y ends up upright with its thin side facing right.
            var turn = Quaternion.LookRotation(want.Long, across.normalized) * Quaternion.Inverse(Quaternion.LookRotation(from, to));

            // k scales the longest side to the wanted length; a 1.09-long mesh wanted at 0.545
            // gives k = 0.5. Multiplying the lossy scale keeps the source's own proportions
            // between its axes.
            float k = size[longest] > 0.0001f ? want.Longest / size[longest] : 1f;
            var scale = lossy * k;

            part.localRotation = turn;
            part.localScale = scale;
            part.localPosition = Vector3.zero;

            // The rotated and scaled corners are measured with the part at the origin. Then the
            // part is shifted so the bottom centre of that box lands exactly on Foot.
            var box = default(Bounds);
            bool any = false;
            GrowByCorners(ref box, ref any, mesh, Matrix4x4.TRS(Vector3.zero, turn, scale));
            part.localPosition = want.Foot - new Vector3(box.center.x, box.min.y, box.center.z);
        }

        /// <summary>
        /// Grows <paramref name="box"/> by the corners of <paramref name="mesh"/> as transformed by <paramref name="m"/>.
        /// </summary>
        internal static void GrowByCorners(ref Bounds box, ref bool any, Bounds mesh, Matrix4x4 m)
        {
            // Bit 0 of i picks the x side, bit 1 the y side and bit 2 the z side, so the eight
            // values cover every corner once.
            for (int i = 0; i < 8; i++)
            {
                var corner = mesh.center + Vector3.Scale(mesh.extents,
                    new Vector3(i % 2 == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f));
                var world = m.MultiplyPoint3x4(corner);
                // The any flag starts the box at the first corner. Encapsulating into a default
                // Bounds would otherwise always include the origin.
                if (!any)
                {
                    box = new Bounds(world, Vector3.zero);
                    any = true;
                }
                else
                {
                    box.Encapsulate(world);
                }
            }
        }

        private static MeshFilter Source(Part part)
        {
            var prefab = Prefab(part.Prefab);
            if (prefab == null)
            {
                return null;
            }

            var beam = prefab.transform.Find(part.Path);
            // This returns null when the prefab or the child at the part's path is missing, and
            // callers then build nothing.
            return beam == null ? null : beam.GetComponent<MeshFilter>();
        }

        // -- the book ----------------------------------------------------------

        private static void BuildBook(Transform holder, int layer, Color cover, bool own)
        {
            // own is true for a custom #RRGGBB cover. Its plain leather is requested with the
            // third argument false, and it is handed to OwnMaterials below so it dies with this
            // book.
            var leatherPlain = StandMaterials.Plain(cover, 0.1f, !own);
            var paper = StandMaterials.Plain(new Color(0.52f, 0.46f, 0.35f), 0f, true);
            var metal = StandMaterials.Plain(new Color(0.42f, 0.31f, 0.14f), 0.45f, true);
            if (leatherPlain == null || paper == null || metal == null)
            {
                QUAVEVIOPlugin.Log.LogWarning("top: nothing to draw the book with; left out");
                // If drawing has to stop, an own leather material that was already made is
                // destroyed here so it does not leak.
                if (own && leatherPlain != null)
                {
                    Object.Destroy(leatherPlain);
                }
                return;
            }

            // keep is !own, so the leather of a custom colour is never put in the shared Pictured
            // cache. The OwnMaterials component destroys it along with its plain base when the
            // holder goes.
            var leather = WithPicture(leatherPlain, Leather(), "leather", !own);
            if (own)
            {
                holder.gameObject.AddComponent<OwnMaterials>().Own(leatherPlain, leather);
            }

            // Paper and metal are kept in the cache and shared by every book. The metal gets a
            // plain white picture so its colour comes only from _Color.
            var written = WithPicture(paper, Written(), "written", true);
            var leaves = WithPicture(paper, Leaves(), "leaves", true);
            metal = WithPicture(metal, Texture2D.whiteTexture, "metal", true);

            BookPart(holder, layer, "book_cover", leather, CoverMesh);
            BookPart(holder, layer, "book_spine", leather, SpineMesh);
            BookPart(holder, layer, "book_corners", metal, CornersMesh);
            // side is -1 for the left page and +1 for the right. It is copied into s so each
            // lambda keeps its own value.
            for (int side = -1; side <= 1; side += 2)
            {
                int s = side;
                string name = side < 0 ? "book_left" : "book_right";
                BookPart(holder, layer, name, written, () => LeafMesh(s, true));
                BookPart(holder, layer, name + "_edges", leaves, () => LeafMesh(s, false));
            }

            QUAVEVIOPlugin.Log.LogInfo("top: book built, cover " + ColorUtility.ToHtmlStringRGB(cover));
        }

        private static void BookPart(Transform holder, int layer, string name, Material look, Func<Mesh> make)
        {
            // Meshes are built once per part name and shared by every book. An entry whose mesh
            // was destroyed compares equal to null and is rebuilt.
            if (!BookMeshes.TryGetValue(name, out var mesh) || mesh == null)
            {
                BookMeshes[name] = mesh = make();
            }

            VeltaVex.Looks.Part(holder, name, layer, mesh, new[] { look });
        }

        private static Material WithPicture(Material plain, Texture2D picture, string what, bool keep = true)
        {
            // The key depends on the plain material's name, so two plain materials with the same
            // name share one pictured result.
            string key = plain.name + "|" + what;
            if (keep && Pictured.TryGetValue(key, out var have) && have != null)
            {
                return have;
            }

            var standard = StandMaterials.StandardMaterial();
            // When no standard material can be borrowed, the plain material is returned, drawn
            // without a picture.
            if (standard == null)
            {
                QUAVEVIOPlugin.Log.LogWarning("top: no ordinary shader to borrow for the book's " + what + "; it is drawn plain");
                return plain;
            }

            var made = new Material(standard);
            made.name = plain.name + "_" + what;
            var shader = made.shader;
            VeltaVex.Looks.ClearTextures(made, null);
            made.SetTexture("_MainTex", picture);
            made.SetTextureScale("_MainTex", Vector2.one);
            made.SetTextureOffset("_MainTex", Vector2.zero);

            // The leather colour is brightened 1.7 times and capped at 1, presumably to offset the
            // texture's darkening. For example, the dark cover's (0.22, 0.14, 0.09) becomes about
            // (0.374, 0.238, 0.153).
            var colour = plain.HasProperty("_Color") ? plain.GetColor("_Color") : Color.white;
            if (what == "leather")
            {
                colour = new Color(Mathf.Min(1f, colour.r * 1.7f), Mathf.Min(1f, colour.g * 1.7f), Mathf.Min(1f, colour.b * 1.7f), 1f);
            }

            made.SetColor("_Color", colour);
            made.SetColor("_EmissionColor", Color.black);
            made.DisableKeyword("_EMISSION");
            made.DisableKeyword("_NORMALMAP");
            made.DisableKeyword("_METALLICGLOSSMAP");
            made.SetFloat("_Metallic", 0f);
            made.SetFloat("_Glossiness", plain.HasProperty("_Glossiness") ? plain.GetFloat("_Glossiness") : 0f);
            // An unkept material is returned to its caller without being cached or logged. The
            // caller then owns it.
            if (!keep)
            {
                return made;
            }

            QUAVEVIOPlugin.Log.LogInfo("top: book " + what + " drawn on " + shader.name);
            Pictured[key] = made;
            return made;
        }

        private static float LeafHeight(float t)
        {
            // t runs from 0 at the gutter to 1 at the page's outer edge. The height is 0.012 at t
            // = 0, about 0.0276 at t = 0.5 and about 0.021 at t = 1, so the leaves swell up from
            // the gutter and then droop a little toward the edge.
            return BookPages * (1f - 0.6f * Mathf.Exp(-t * 9f)) * (1f - 0.3f * t * t);
        }

        private static Mesh LeafMesh(int side, bool top)
        {
            var shape = new Shape();
            float inner = BookGutter;
            float outer = 0.148f;
            float half = 0.097f;
            float bed = BookCover;
            // Shape.Quad uses this point inside the block of pages to turn each face's normal
            // outward.
            var inside = new Vector3(side * (inner + outer) * 0.5f, bed + BookPages * 0.3f, 0f);
            for (int h = 0; h < BookCurve; h++)
            {
                float t0 = h / (float)BookCurve;
                float t1 = (h + 1) / (float)BookCurve;
                float x0 = side * Mathf.Lerp(inner, outer, t0);
                float x1 = side * Mathf.Lerp(inner, outer, t1);
                float y0 = bed + LeafHeight(t0);
                float y1 = bed + LeafHeight(t1);
                if (top)
                {
                    // The two pages share one texture. The left page uses u from 0.5 at the gutter
                    // to 1 at its edge, and the right page uses u from 0.5 at the gutter down to 0
                    // at its edge, so each shows one half of the 512×256 sheet.
                    float u0 = side > 0 ? 1f - t0 : t0;
                    float u1 = side > 0 ? 1f - t1 : t1;
                    float shift = side > 0 ? 0f : 0.5f;
                    shape.Quad(new Vector3(x0, y0, -half), new Vector3(x1, y1, -half), new Vector3(x1, y1, half), new Vector3(x0, y0, half), inside,
                        new Vector2(shift + u0 * 0.5f, 1f), new Vector2(shift + u1 * 0.5f, 1f), new Vector2(shift + u1 * 0.5f, 0f), new Vector2(shift + u0 * 0.5f, 0f));
                }
                else
                {
                    // For the edges, the two end walls at z = ±half are built strip by strip up to
                    // the curve. Their u repeats three times across and their v is the height as a
                    // share of BookPages, so the striped Leaves texture lines up.
                    for (int z = -1; z <= 1; z += 2)
                    {
                        shape.Quad(new Vector3(x0, bed, z * half), new Vector3(x1, bed, z * half), new Vector3(x1, y1, z * half), new Vector3(x0, y0, z * half), inside,
                            new Vector2(t0 * 3f, 0f), new Vector2(t1 * 3f, 0f), new Vector2(t1 * 3f, (y1 - bed) / BookPages), new Vector2(t0 * 3f, (y0 - bed) / BookPages));
                    }
                }
            }

            // The outer and inner walls then close the block of pages at x = ±outer and x =
            // ±inner, each rising to the leaf height at that end.
            if (!top)
            {
                float outerTop = bed + LeafHeight(1f);
                float innerTop = bed + LeafHeight(0f);
                shape.Quad(new Vector3(side * outer, bed, -half), new Vector3(side * outer, bed, half), new Vector3(side * outer, outerTop, half), new Vector3(side * outer, outerTop, -half), inside,
                    new Vector2(0f, 0f), new Vector2(4f, 0f), new Vector2(4f, outerTop - bed > 0f ? (outerTop - bed) / BookPages : 0f), new Vector2(0f, (outerTop - bed) / BookPages));
                shape.Quad(new Vector3(side * inner, bed, -half), new Vector3(side * inner, bed, half), new Vector3(side * inner, innerTop, half), new Vector3(side * inner, innerTop, -half), inside,
                    new Vector2(0f, 0f), new Vector2(4f, 0f), new Vector2(4f, (innerTop - bed) / BookPages), new Vector2(0f, (innerTop - bed) / BookPages));
            }

            return shape.Done((side < 0 ? "quavevio_book_left" : "quavevio_book_right") + (top ? "" : "_edges"));
        }

        private static Mesh CoverMesh()
        {
            var shape = new Shape();
            float halfW = BookW * 0.5f;
            float halfD = BookD * 0.5f;
            float thick = BookCover;
            float bevel = BookBevel;
            // This inside point is at half the cover's thickness, which lets every face, the
            // underside included, turn its normal away from the cover's middle.
            var inside = new Vector3(0f, thick * 0.5f, 0f);
            // There are three rings: the base outline, a shoulder one bevel below the top, and the
            // top face pulled in by one bevel, which makes the chamfer.
            var bottom = new[] { new Vector3(-halfW, 0f, -halfD), new Vector3(halfW, 0f, -halfD), new Vector3(halfW, 0f, halfD), new Vector3(-halfW, 0f, halfD) };
            var shoulder = new[] { new Vector3(-halfW, thick - bevel, -halfD), new Vector3(halfW, thick - bevel, -halfD), new Vector3(halfW, thick - bevel, halfD), new Vector3(-halfW, thick - bevel, halfD) };
            var face = new[] { new Vector3(-halfW + bevel, thick, -halfD + bevel), new Vector3(halfW - bevel, thick, -halfD + bevel), new Vector3(halfW - bevel, thick, halfD - bevel), new Vector3(-halfW + bevel, thick, halfD - bevel) };
            for (int k = 0; k < 4; k++)
            {
                int next = (k + 1) % 4;
                // Even k are the edges along x, the book's width, and take 3 texture repeats. Odd
                // k run along depth and take 2, which keeps the grain's scale about the same on
                // both.
                float run = k % 2 == 0 ? 3f : 2f;
                shape.Quad(bottom[k], bottom[next], shoulder[next], shoulder[k], inside, new Vector2(0f, 0f), new Vector2(run, 0f), new Vector2(run, 0.2f), new Vector2(0f, 0.2f));
                shape.Quad(shoulder[k], shoulder[next], face[next], face[k], inside, new Vector2(0f, 0.2f), new Vector2(run, 0.2f), new Vector2(run, 0.3f), new Vector2(0f, 0.3f));
            }

            // These are the top face and the underside. Both are given in the same corner order,
            // and Shape.Quad flips the underside to face down.
            shape.Quad(face[0], face[1], face[2], face[3], inside, new Vector2(0f, 0f), new Vector2(3f, 0f), new Vector2(3f, 2f), new Vector2(0f, 2f));
            shape.Quad(bottom[0], bottom[1], bottom[2], bottom[3], inside, new Vector2(0f, 0f), new Vector2(3f, 0f), new Vector2(3f, 2f), new Vector2(0f, 2f));
            return shape.Done("quavevio_book_cover");
        }

        private static Mesh SpineMesh()
        {
            var shape = new Shape();
            float half = 0.119f;
            var inside = new Vector3(0f, BookCover, 0f);
            for (int k = 0; k < 6; k++)
            {
                // The spine is a half-ellipse over the gutter, 0.016 to each side and 0.011 above
                // the cover, made of 6 segments, with flat caps at z = ±0.119.
                float a0 = Mathf.PI * k / 6f;
                float a1 = Mathf.PI * (k + 1) / 6f;
                var p0 = new Vector2(-Mathf.Cos(a0) * 0.016f, BookCover + Mathf.Sin(a0) * 0.011f);
                var p1 = new Vector2(-Mathf.Cos(a1) * 0.016f, BookCover + Mathf.Sin(a1) * 0.011f);
                shape.Quad(new Vector3(p0.x, p0.y, -half), new Vector3(p1.x, p1.y, -half), new Vector3(p1.x, p1.y, half), new Vector3(p0.x, p0.y, half), inside,
                    new Vector2(k / 6f * 0.4f, 0f), new Vector2((k + 1) / 6f * 0.4f, 0f), new Vector2((k + 1) / 6f * 0.4f, 2f), new Vector2(k / 6f * 0.4f, 2f));
                for (int z = -1; z <= 1; z += 2)
                {
                    shape.Quad(new Vector3(p0.x, BookCover, z * half), new Vector3(p1.x, BookCover, z * half), new Vector3(p1.x, p1.y, z * half), new Vector3(p0.x, p0.y, z * half), inside,
                        Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                }
            }

            return shape.Done("quavevio_book_spine");
        }

        private static Mesh CornersMesh()
        {
            var shape = new Shape();
            // Each corner piece sits 0.1825 and 0.1275 out, just past the cover's half width
            // (0.18) and half depth (0.125). It is 0.0245 tall against the cover's 0.022, so it
            // wraps the cover's edge and stands just above it.
            float reachX = 0.1825f;
            float reachZ = 0.1275f;
            float tall = 0.0245f;
            for (int sx = -1; sx <= 1; sx += 2)
            {
                for (int sz = -1; sz <= 1; sz += 2)
                {
                    var corner = new Vector3(sx * reachX, 0f, sz * reachZ);
                    var alongX = new Vector3(sx * (reachX - 0.038f), 0f, sz * reachZ);
                    var alongZ = new Vector3(sx * reachX, 0f, sz * (reachZ - 0.038f));
                    var up = Vector3.up * tall;
                    // The inside point is the centre of the triangular piece, raised half its
                    // height, so each of the piece's faces is turned outward.
                    var inside = (corner + alongX + alongZ) / 3f + Vector3.up * tall * 0.5f;
                    shape.Quad(corner + up, alongX + up, alongZ + up, alongZ + up, inside, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                    shape.Quad(corner, alongX, alongX + up, corner + up, inside, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                    shape.Quad(corner, alongZ, alongZ + up, corner + up, inside, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                    shape.Quad(alongX, alongZ, alongZ + up, alongX + up, inside, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero);
                }
            }

            return shape.Done("quavevio_book_corners");
        }

        private static Texture2D Finish(Color[] px, int w, int h, string name, bool sharp)
        {
            // sharp picks point filtering so hard pixel stripes stay crisp; otherwise bilinear.
            // Every book texture repeats.
            return VeltaVex.Looks.Picture(name, w, h, px, true, TextureWrapMode.Repeat, sharp ? FilterMode.Point : FilterMode.Bilinear);
        }

        /// <summary>
        /// A letter's strokes, four numbers to a stroke (x0, y0, x1, y1, zero to one); null for a letter without one.
        /// </summary>
        internal static float[] Rune(char c)
        {
            // Each stroke is four numbers in a unit box with y pointing up. A new array is
            // returned on every call. Several characters share a shape, and any other character
            // returns null.
            switch (c)
            {
                case 'F':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 0.5f, 0.9f, 0.8f, 0f, 0.75f, 0.9f, 1f };
                case 'U':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 1f, 0.6f, 1f, 0.6f, 1f, 0f };
                case '@':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 0.75f, 0.8f, 0.5f, 0.8f, 0.5f, 0f, 0.25f };
                case 'A':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.9f, 0.75f, 0f, 0.7f, 0.9f, 0.45f };
                case 'R':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.8f, 0.75f, 0.8f, 0.75f, 0f, 0.5f, 0f, 0.5f, 0.9f, 0f };
                case 'C':
                case 'K':
                    return new[] { 0.9f, 0.85f, 0.1f, 0.5f, 0.1f, 0.5f, 0.9f, 0.15f };
                case 'G':
                    return new[] { 0f, 0f, 1f, 1f, 0f, 1f, 1f, 0f };
                case 'V':
                case 'W':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.8f, 0.75f, 0.8f, 0.75f, 0f, 0.5f };
                case 'H':
                    return new[] { 0f, 0f, 0f, 1f, 1f, 0f, 1f, 1f, 0f, 0.65f, 1f, 0.35f };
                case 'N':
                    return new[] { 0.5f, 0f, 0.5f, 1f, 0.1f, 0.65f, 0.9f, 0.35f };
                case 'I':
                    return new[] { 0.5f, 0f, 0.5f, 1f };
                case 'J':
                case 'Y':
                    return new[] { 0.55f, 0.88f, 0.05f, 0.62f, 0.05f, 0.62f, 0.55f, 0.36f, 0.45f, 0.64f, 0.95f, 0.38f, 0.95f, 0.38f, 0.45f, 0.12f };
                case 'P':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.5f, 0.8f, 0.5f, 0.8f, 1f, 1f, 0f, 0f, 0.5f, 0.2f, 0.5f, 0.2f, 1f, 0f };
                case 'S':
                    return new[] { 0.8f, 1f, 0.2f, 0.7f, 0.2f, 0.7f, 0.8f, 0.3f, 0.8f, 0.3f, 0.2f, 0f };
                case 'T':
                    return new[] { 0.5f, 0f, 0.5f, 1f, 0.5f, 1f, 0f, 0.65f, 0.5f, 1f, 1f, 0.65f };
                case 'B':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.8f, 0.75f, 0.8f, 0.75f, 0f, 0.5f, 0f, 0.5f, 0.8f, 0.25f, 0.8f, 0.25f, 0f, 0f };
                case 'E':
                    return new[] { 0f, 0f, 0f, 1f, 1f, 0f, 1f, 1f, 0f, 1f, 0.5f, 0.7f, 0.5f, 0.7f, 1f, 1f };
                case 'M':
                    return new[] { 0f, 0f, 0f, 1f, 1f, 0f, 1f, 1f, 0f, 1f, 1f, 0.5f, 1f, 1f, 0f, 0.5f };
                case 'L':
                    return new[] { 0f, 0f, 0f, 1f, 0f, 1f, 0.8f, 0.65f };
                case '#':
                    return new[] { 0.5f, 0.8f, 0.9f, 0.5f, 0.9f, 0.5f, 0.5f, 0.2f, 0.5f, 0.2f, 0.1f, 0.5f, 0.1f, 0.5f, 0.5f, 0.8f };
                case 'D':
                    return new[] { 0f, 0f, 0f, 1f, 1f, 0f, 1f, 1f, 0f, 1f, 1f, 0f, 0f, 0f, 1f, 1f };
                case 'O':
                    return new[] { 0.5f, 1f, 0.1f, 0.6f, 0.1f, 0.6f, 0.9f, 0f, 0.5f, 1f, 0.9f, 0.6f, 0.9f, 0.6f, 0.1f, 0f };
                default:
                    return null;
            }
        }

        /// <summary>The pages' writing: both texts drawn in runes on a 512x256 sheet, one half a page.</summary>
        private static Texture2D Written()
        {
            // The sheet is built once and then shared by every book.
            if (_written != null)
            {
                return _written;
            }

            var px = new Color[512 * 256];
            // The fixed seed makes the paper's noise the same on every run. Each pixel is grey
            // between 0.9 and 1.
            var random = new System.Random(4127);
            for (int i = 0; i < px.Length; i++)
            {
                float shade = 0.9f + 0.1f * (float)random.NextDouble();
                px[i] = new Color(shade, shade, shade, 1f);
            }

            var ink = new Color(0.2f, 0.15f, 0.12f, 1f);
            for (int page = 0; page < 2; page++)
            {
                string[] words = (page == 0 ? BookLeft : BookRight).Split(' ');
                // Each page is one 256-pixel half of the sheet with 26-pixel margins, so page 0
                // writes from x = 26 to 230 and page 1 from 282 to 486. Page 1 starts at row 4,
                // lower down the page.
                int left = page * 256 + 26;
                int right = page * 256 + 256 - 26;
                int row = page == 0 ? 0 : 4;
                int x = left;
                for (int k = 0; k < words.Length; k++)
                {
                    // Every letter advances 17 pixels, so a word's width is its length × 17.
                    int width = words[k].Length * 17;
                    // A word wraps to the next row only if the row already holds something. A
                    // single word wider than the page is drawn past the margin rather than wrapped
                    // forever.
                    if (x > left && x + width > right)
                    {
                        row++;
                        x = left;
                    }

                    // Rows stop at 6; any remaining words on that page are dropped.
                    if (row >= 6)
                    {
                        break;
                    }

                    // Rows are 36 pixels apart starting at y = 216, so row 0 runs from 216 to 238
                    // with 22-pixel letters, and row 5 starts at 36.
                    int y = 216 - row * 36;
                    foreach (char letter in words[k])
                    {
                        var strokes = Rune(letter);
                        if (strokes != null)
                        {
                            // Strokes are taken four numbers at a time and scaled into an 11×22
                            // pixel cell. The s + 3 test skips a trailing group of fewer than
                            // four.
                            for (int s = 0; s + 3 < strokes.Length; s += 4)
                            {
                                Line(px, 512, 256,
                                    x + Mathf.RoundToInt(strokes[s] * 11f), y + Mathf.RoundToInt(strokes[s + 1] * 22f),
                                    x + Mathf.RoundToInt(strokes[s + 2] * 11f), y + Mathf.RoundToInt(strokes[s + 3] * 22f), ink);
                            }
                        }
                        x += 17;
                    }

                    // Between words a short mark is drawn and the pen moves on 9 pixels, but only
                    // if there is room for another letter. Otherwise the next word wraps.
                    if (k + 1 < words.Length && x + 17 < right)
                    {
                        Line(px, 512, 256, x + 2, y + 11, x + 2, y + 12, ink);
                        x += 9;
                    }
                }
            }

            return _written = Finish(px, 512, 256, "quavevio_book_written", false);
        }

        private static void Line(Color[] px, int w, int h, int x0, int y0, int x1, int y1, Color colour)
        {
            // The number of steps is the larger of the two distances, so every step moves at most
            // one pixel along each axis and the line has no gaps.
            int steps = Mathf.Max(Mathf.Abs(x1 - x0), Mathf.Abs(y1 - y0));
            for (int i = 0; i <= steps; i++)
            {
                float t = steps == 0 ? 0f : (float)i / steps;
                int x = Mathf.RoundToInt(Mathf.Lerp(x0, x1, t));
                int y = Mathf.RoundToInt(Mathf.Lerp(y0, y1, t));
                // Each point is drawn two pixels wide. Pixels outside the sheet are skipped
                // instead of wrapping into another row.
                for (int k = 0; k < 2; k++)
                {
                    if (x + k >= 0 && x + k < w && y >= 0 && y < h)
                    {
                        px[y * w + x + k] = colour;
                    }
                }
            }
        }

        private static Texture2D Leaves()
        {
            if (_leaves != null)
            {
                return _leaves;
            }

            // The page-edge texture is 16×32 with alternating rows: bright ones and darker random
            // ones, each with slight per-pixel grain. Seen edge-on this looks like stacked leaves,
            // and point filtering keeps the stripes sharp.
            var px = new Color[16 * 32];
            var random = new System.Random(977);
            for (int row = 0; row < 32; row++)
            {
                float shade = row % 2 == 0 ? 0.95f : 0.6f + 0.15f * (float)random.NextDouble();
                for (int col = 0; col < 16; col++)
                {
                    float g = shade * (0.94f + 0.06f * (float)random.NextDouble());
                    px[row * 16 + col] = new Color(g, g, g, 1f);
                }
            }

            return _leaves = Finish(px, 16, 32, "quavevio_book_leaves", true);
        }

        private static Texture2D Leather()
        {
            if (_leather != null)
            {
                return _leather;
            }

            // The leather is value noise on an 8×8 grid. Cell indexes wrap modulo 8, so the
            // 64-pixel texture tiles without seams.
            var px = new Color[64 * 64];
            var random = new System.Random(2203);
            var grid = new float[64];
            for (int i = 0; i < grid.Length; i++)
            {
                grid[i] = (float)random.NextDouble();
            }

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float gx = x / 64f * 8f;
                    float gy = y / 64f * 8f;
                    int cx = (int)gx;
                    int cy = (int)gy;
                    float fx = gx - cx;
                    float fy = gy - cy;
                    // Smoothstep, f²(3 − 2f), softens the blend between grid values so cell edges
                    // do not show.
                    fx = fx * fx * (3f - 2f * fx);
                    fy = fy * fy * (3f - 2f * fy);
                    float a = grid[cy % 8 * 8 + cx % 8];
                    float b = grid[cy % 8 * 8 + (cx + 1) % 8];
                    float c = grid[(cy + 1) % 8 * 8 + cx % 8];
                    float d = grid[(cy + 1) % 8 * 8 + (cx + 1) % 8];
                    float v = Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
                    // The shade is between 0.8 and 1 from the noise, less up to 0.05 of per-pixel
                    // grain, which gives 0.75 to 1.
                    float shade = 0.8f + 0.2f * v - 0.05f * (float)random.NextDouble();
                    px[y * 64 + x] = new Color(shade, shade, shade, 1f);
                }
            }

            return _leather = Finish(px, 64, 64, "quavevio_book_leather", false);
        }

        // -- the carvings ------------------------------------------------------

        /// <summary>
        /// Cuts the emblem into three sides of every top, and the terminal's kind in runes into its front.
        /// </summary>
        public static void Emblems(GameObject piece, bool automation)
        {
            var look = EmblemMaterial(automation);
            if (look == null)
            {
                QUAVEVIOPlugin.Log.LogWarning("stand: no material for the emblems; the tops are left plain");
                return;
            }

            // Both tops take their centre and width from the cap block: centre height 0.85 and
            // width 0.6.
            var centre = Blocks[Blocks.Length - 1][0];
            float width = Blocks[Blocks.Length - 1][1].x;
            int cut = 0;
            foreach (var top in piece.GetComponentsInChildren<Transform>(true))
            {
                if (top.name != TopSquare && top.name != TopRound)
                {
                    continue;
                }

                bool round = top.name == TopRound;
                // For a square top the carvings sit 0.3 + 0.01 = 0.31 out. The round top is a
                // 36-sided rim of radius 0.36, whose flat faces are 0.36 × cos 5° ≈ 0.3586 out, so
                // its carvings sit at about 0.3686.
                float reach = (round ? width * RoundTopReach * Mathf.Cos(5f * Mathf.Deg2Rad) : width * 0.5f) + CarvingProud;
                // The emblem goes on the left, right and back faces, and the front (+z) takes the
                // word.
                foreach (var side in new[] { Vector3.left, Vector3.right, Vector3.back })
                {
                    Carve(top, "emblem", look, centre + side * reach, side, Vector3.one * EmblemSize);
                    cut++;
                }

                string word = automation ? "AUTOMATION" : "STORAGE";
                for (int k = 0; k < word.Length; k++)
                {
                    var letter = RuneMaterial(word[k]);
                    if (letter == null)
                    {
                        continue;
                    }

                    // Letters are centred on the front face, RuneStep apart. For the ten letters
                    // of AUTOMATION, k = 0 sits at +0.225 and k = 9 at −0.225. A letter without a
                    // rune still keeps its place, so the gaps stay even.
                    float offset = ((word.Length - 1) * 0.5f - k) * RuneStep;
                    Vector3 outward, at;
                    if (round)
                    {
                        // On the round top the offset is treated as arc length along the rim.
                        // 0.225 / 0.3686 ≈ 0.61 rad, about 35°, for the outermost letter.
                        float angle = offset / reach;
                        outward = new Vector3(Mathf.Sin(angle), 0f, Mathf.Cos(angle));
                        at = centre + outward * reach;
                    }
                    else
                    {
                        outward = Vector3.forward;
                        at = centre + new Vector3(offset, 0f, reach);
                    }

                    Carve(top, "emblem_rune", letter, at, outward, new Vector3(RuneWide, RuneTall, 1f));
                    cut++;
                }
            }

            QUAVEVIOPlugin.Log.LogInfo("stand: " + cut + " " + (automation ? "cogwheel" : "chest") + " emblems cut into the tops");
        }

        private static void Carve(Transform top, string name, Material look, Vector3 at, Vector3 outward, Vector3 size)
        {
            // The part is created under the top's parent, where the given position and turn apply.
            // It is then reparented to the top with its world placement kept, so it shows and
            // hides with that top.
            var part = VeltaVex.Looks.Part(top.parent, name, top.gameObject.layer, Quad(), new[] { look });
            part.transform.localPosition = at;
            // The quad's forward is turned inward. Its mesh normals point along −z, so the visible
            // side faces outward.
            part.transform.localRotation = Quaternion.LookRotation(-outward, Vector3.up);
            part.transform.localScale = size;
            // Shadows are turned off because the quads sit just off the surface.
            part.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
            part.transform.SetParent(top, true);
        }

        private static Mesh Quad()
        {
            if (_quad != null)
            {
                return _quad;
            }

            _quad = new Mesh { name = "quavevio_emblem" };
            // The quad is a unit square centred on the origin in the xy plane, with its normals
            // pointing −z.
            _quad.vertices = new[] { new Vector3(-0.5f, -0.5f, 0f), new Vector3(0.5f, -0.5f, 0f), new Vector3(0.5f, 0.5f, 0f), new Vector3(-0.5f, 0.5f, 0f) };
            _quad.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
            _quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            _quad.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            _quad.RecalculateBounds();
            return _quad;
        }

        private static Material RuneMaterial(char c)
        {
            string key = "quavevio_rune_" + c;
            if (CarvingMaterials.TryGetValue(key, out var have))
            {
                return have;
            }

            var strokes = Rune(c);
            // Characters without strokes are stored as null, so the Rune lookup is not repeated.
            return CarvingMaterials[key] = strokes == null ? null : CarvedMaterial(key, RunePicture(strokes));
        }

        private static Texture2D RunePicture(float[] strokes)
        {
            // Each rune picture is 32×64, white, with the strokes drawn in alpha and kept 4 pixels
            // from the border.
            var px = new Color[32 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    px[y * 32 + x] = new Color(1f, 1f, 1f, StrokeAlpha(strokes, x, y, 32, 64, 4f));
                }
            }

            return VeltaVex.Looks.Picture(null, 32, 64, px, true, TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        private static float StrokeAlpha(float[] strokes, int x, int y, int w, int h, float margin)
        {
            // The sample point is the pixel's centre. Each stroke is scaled into the area inside
            // the margin, and the point's distance to the nearest stroke segment is measured.
            var p = new Vector2(x + 0.5f, y + 0.5f);
            float nearest = float.MaxValue;
            for (int s = 0; s + 3 < strokes.Length; s += 4)
            {
                var from = new Vector2(margin + strokes[s] * (w - 2f * margin), margin + strokes[s + 1] * (h - 2f * margin));
                var run = new Vector2(margin + strokes[s + 2] * (w - 2f * margin), margin + strokes[s + 3] * (h - 2f * margin)) - from;
                // A stroke of zero length is measured as a single point (t = 0), which avoids
                // dividing by zero.
                float t = run.sqrMagnitude > 0f ? Mathf.Clamp01(Vector2.Dot(p - from, run) / run.sqrMagnitude) : 0f;
                nearest = Mathf.Min(nearest, (p - (from + run * t)).magnitude);
            }

            // Alpha is fully opaque within 2.1 pixels of a stroke and fades to 0 at 3.1, about one
            // pixel of smoothing. With no strokes the distance stays at MaxValue and every pixel
            // is clear.
            return Mathf.Clamp01(3.1f - nearest);
        }

        /// <summary>Lights the carvings in the core tier's colour, or leaves them ink when there is no core.</summary>
        public static void LightEmblems(Transform terminal, CoreTier tier, float glow)
        {
            // Glow is clamped to 0 to 2. The carvings are lit only with a tier other than the
            // default and a glow above 0.01.
            glow = Mathf.Clamp(glow, 0f, 2f);
            bool lit = tier != default(CoreTier) && glow > 0.01f;
            var colour = lit ? VeltaVex.Looks.Full(CoreInfo.Colour(tier)) : EmblemInk;
            // The ink moves toward the tier colour as the glow rises and reaches it at glow 1. The
            // emission is the colour × 3 × glow, so at glow 2 it is six times the colour.
            var ink = lit ? Color.Lerp(EmblemInk, colour, Mathf.Clamp01(glow)) : EmblemInk;
            var light = lit ? colour * EmblemGlow * glow : Color.black;
            var carvings = terminal.GetComponent<Carvings>();
            if (carvings == null)
            {
                // A Carvings component added here collects the emblem renderers in its Awake, so
                // Emblems must already have cut them for them to be lit or moved.
                carvings = terminal.gameObject.AddComponent<Carvings>();
            }

            carvings.Light(ink, light);
        }

        private static Material EmblemMaterial(bool automation)
        {
            string key = automation ? "quavevio_emblem_cog" : "quavevio_emblem_chest";
            if (CarvingMaterials.TryGetValue(key, out var have))
            {
                return have;
            }

            // One material per emblem kind is built on first use and shared until Carvings makes
            // each terminal its own lit copies.
            return CarvingMaterials[key] = CarvedMaterial(key, EmblemPicture(automation));
        }

        private static Material CarvedMaterial(string name, Texture2D picture)
        {
            var standard = StandMaterials.StandardMaterial();
            Material made;
            if (standard != null)
            {
                made = new Material(standard);
            }
            else
            {
                // When no standard material can be borrowed, a new material from the "Standard"
                // shader is tried. Without either, null is returned and Emblems leaves the tops
                // plain.
                var shader = Shader.Find("Standard");
                if (shader == null)
                {
                    return null;
                }
                made = new Material(shader);
            }

            made.name = name;
            VeltaVex.Looks.ClearTextures(made, null);
            made.SetTexture("_MainTex", picture);
            // The same picture is both the colour and the emission map, so only the emblem's lines
            // glow. The emission starts black, and LightEmblems changes it on the copies.
            made.SetTexture("_EmissionMap", picture);
            made.SetColor("_Color", EmblemInk);
            made.SetColor("_EmissionColor", Color.black);
            made.EnableKeyword("_EMISSION");
            made.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            made.SetFloat("_Metallic", 0f);
            made.SetFloat("_Glossiness", 0.15f);
            VeltaVex.Looks.Fade(made, 3000);
            return made;
        }

        internal static Texture2D EmblemPicture(bool automation)
        {
            var px = new Color[128 * 128];
            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    var p = new Vector2((x + 0.5f) / 128f, (y + 0.5f) / 128f);
                    float distance = automation ? CogDistance(p) : ChestDistance(p);
                    // The alpha is 0.5 at distance 0.055 from a shape edge and reaches 1 and 0
                    // about half a pixel (1/128) either side. Each outline is therefore drawn as a
                    // band about 0.11 wide, roughly 14 pixels, with a soft edge.
                    float alpha = Mathf.Clamp01((0.055f - distance) * 128f * 0.5f + 0.5f);
                    px[y * 128 + x] = new Color(1f, 1f, 1f, alpha);
                }
            }

            return VeltaVex.Looks.Picture(automation ? "quavevio_emblem_cog" : "quavevio_emblem_chest", 128, 128, px, true, TextureWrapMode.Clamp, FilterMode.Bilinear);
        }

        private static float ChestDistance(Vector2 p)
        {
            float d = float.MaxValue;
            // The chest is drawn from three outlines: the body, the lid above it, and a small lock
            // straddling the seam.
            d = Mathf.Min(d, BoxEdge(p, new Vector2(0.14f, 0.16f), new Vector2(0.86f, 0.6f)));
            d = Mathf.Min(d, BoxEdge(p, new Vector2(0.14f, 0.6f), new Vector2(0.86f, 0.82f)));
            d = Mathf.Min(d, BoxEdge(p, new Vector2(0.43f, 0.47f), new Vector2(0.57f, 0.66f)));
            return d;
        }

        private static float CogDistance(Vector2 p)
        {
            var offset = p - new Vector2(0.5f, 0.5f);
            float r = offset.magnitude;
            // The cog is made of a ring at radius 0.27, a hub ring at 0.08 and eight teeth.
            float d = Mathf.Abs(r - 0.27f);
            d = Mathf.Min(d, Mathf.Abs(r - 0.08f));
            // The teeth are 45° apart. Each is a box from radius 0.27 to 0.41, 0.12 wide, measured
            // in that tooth's own turned coordinates.
            for (int k = 0; k < 8; k++)
            {
                float angle = k * Mathf.PI / 4f;
                var along = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle));
                var across = new Vector2(-along.y, along.x);
                var local = new Vector2(Vector2.Dot(offset, along), Vector2.Dot(offset, across));
                d = Mathf.Min(d, BoxEdge(local, new Vector2(0.27f, -0.06f), new Vector2(0.41f, 0.06f)));
            }

            return d;
        }

        private static float BoxEdge(Vector2 p, Vector2 low, Vector2 high)
        {
            // Outside the box this is the ordinary distance to it. Inside, the next return gives
            // the distance to the nearest edge, so the result is unsigned and the shapes come out
            // as outlines, not filled.
            float dx = Mathf.Max(low.x - p.x, 0f, p.x - high.x);
            float dy = Mathf.Max(low.y - p.y, 0f, p.y - high.y);
            float outside = Mathf.Sqrt(dx * dx + dy * dy);
            if (outside > 0f)
            {
                return outside;
            }

            return Mathf.Min(Mathf.Min(p.x - low.x, high.x - p.x), Mathf.Min(p.y - low.y, high.y - p.y));
        }

        // -- what a player can place ------------------------------------------

        public static ItemDrop.ItemData ItemOf(string prefab)
        {
            // This returns null when the name is empty, before the object database exists, or when
            // the prefab has no ItemDrop.
            if (string.IsNullOrEmpty(prefab) || ObjectDB.instance == null)
            {
                return null;
            }

            var item = ObjectDB.instance.GetItemPrefab(prefab);
            var drop = item != null ? item.GetComponent<ItemDrop>() : null;
            return drop != null ? drop.m_itemData : null;
        }

        public static bool Knows(Player player, string prefab)
        {
            // An empty prefab means there is nothing to learn, so it counts as known. In dev tools
            // everything counts as known.
            if (string.IsNullOrEmpty(prefab))
            {
                return true;
            }

            if (QUAVEVIOPlugin.DevTools)
            {
                return true;
            }

            var item = ItemOf(prefab);
            // Knowledge is checked against the item's shared name token, the same name the
            // player's known-materials list uses.
            return player != null && item != null && player.IsMaterialKnown(item.m_shared.m_name);
        }

        public static bool Offered(Player player, Choice c)
        {
            if (QUAVEVIOPlugin.DevTools)
            {
                return true;
            }

            // Colour choices, meaning a tint with alpha above 0 such as the book covers, are
            // offered to everyone.
            if (c.Tint.a > 0f)
            {
                return true;
            }

            if (player == null)
            {
                return false;
            }

            // The checks go in order: the gate prefab is known, the item's name is known as a
            // material, the recipe is known. Any one of them is enough.
            if (c.Gate != null && Knows(player, c.Gate))
            {
                return true;
            }

            if (c.ItemName != null && player.IsMaterialKnown(c.ItemName))
            {
                return true;
            }

            if (c.Recipe != null && player.IsRecipeKnown(c.Recipe))
            {
                return true;
            }

            // Only a choice with no gate, item name or recipe falls back to whether its icon
            // prefab is known. A choice that has none of these and no icon is not offered outside
            // dev tools.
            return c.Gate == null && c.ItemName == null && c.Recipe == null && c.Icon != null && Knows(player, c.Icon);
        }

        public static Slot[] Slots
        {
            get
            {
                if (_slots != null)
                {
                    return _slots;
                }

                // The book slot is made before the array so that BookSlot and the table share the
                // same instance.
                _book = new Slot { Key = "quavevio_look_cover", Title = "Book", Default = "dark", List = Covers, Build = BuildBookSlot, Start = new Vector3(0f, Deck, BookZ) };
                _slots = new[]
                {
                    new Slot { Key = "quavevio_look_light", Title = "Light", Default = "Candle_resin", List = Lights, Build = BuildLight, Start = new Vector3(-0.21f, Deck, -0.21f) },
                    new Slot { Key = "quavevio_look_orn", Title = "Item", Default = "", List = Ornaments, Build = BuildOrnament, Start = new Vector3(0.2f, Deck, 0.2f) },
                    new Slot { Key = "quavevio_look_furn", Title = "Furniture", Default = "", List = Furniture, Build = BuildFurniture, Start = new Vector3(-0.2f, Deck, 0.2f) },
                    new Slot { Key = "quavevio_look_rug", Title = "Rug", Default = "", List = Rugs, Build = BuildRug, Start = Vector3.zero },
                    new Slot { Key = "quavevio_look_banner", Title = "Banner", Default = "", List = Banners, Build = BuildBanner, Start = new Vector3(0f, 0.45f, 0f) },
                    new Slot { Key = "quavevio_look_quill", Title = "Quill", Default = "CelestialFeather", List = Quills, Build = BuildQuill, Start = new Vector3(0f, Deck + BookCover + BookPages, BookZ) + QuillRest },
                    new Slot { Key = "quavevio_look_holder", Title = "Holder", Default = "Pickable_SurtlingCoreStand", List = Holders, Build = BuildHolder, Always = true, Start = new Vector3(HolderX, Deck, HolderZ) },
                    _book,
                };
                return _slots;
            }
        }

        private static List<Choice> Once(string key, Func<List<Choice>> make)
        {
            if (Lists.TryGetValue(key, out var have))
            {
                return have;
            }

            var options = make();
            // Choices are dropped if they have an id, no tint, and a prefab missing from this
            // game. Empty "None" entries and colour choices are kept. The filtered list is then
            // cached for good, including a list built while the object database was not yet there.
            options.RemoveAll(c => !string.IsNullOrEmpty(c.Id) && c.Tint.a == 0f && Prefab(c.Id) == null);
            Lists[key] = options;
            return options;
        }

        private static Choice None()
        {
            // The empty id means "nothing placed". Find matches it, and ReadItems skips an empty
            // id when it reads the older per-slot keys.
            return new Choice("", () => "None", null);
        }

        private static Func<string> Said(string key)
        {
            // Both helpers return functions rather than strings, so a name is looked up in the
            // current language each time it is shown.
            return () => Txt.T(key);
        }

        private static Func<string> GameSays(string token)
        {
            return () => Localization.instance.Localize(token);
        }

        private static Choice Thing(string prefab, float size = 0f, string gate = null)
        {
            // A size of 0 means "use the slot's default size". A choice whose prefab is missing is
            // returned as it is and removed later by Once.
            var choice = new Choice(prefab, null, gate, size);
            var made = Prefab(prefab);
            if (made == null)
            {
                return choice;
            }

            var piece = made.GetComponent<Piece>();
            var drop = made.GetComponent<ItemDrop>();
            // For items, the shared name is the text shown, the material to know and the recipe to
            // know. For building pieces it is the piece name, and only the recipe is checked.
            if (drop != null)
            {
                choice.Says = GameSays(drop.m_itemData.m_shared.m_name);
                choice.ItemName = drop.m_itemData.m_shared.m_name;
                choice.Recipe = drop.m_itemData.m_shared.m_name;
            }
            else if (piece != null)
            {
                choice.Says = GameSays(piece.m_name);
                choice.Recipe = piece.m_name;
            }

            return choice;
        }

        private static Choice Level(Choice c)
        {
            c.Level = true;
            return c;
        }

        private static Choice Named(Choice c, string key, string icon)
        {
            // This replaces the shown text with one of this mod's own keys and sets the prefab
            // whose knowledge and icon stand in for the choice.
            c.Says = Said(key);
            c.Icon = icon;
            return c;
        }

        private static List<Choice> Lights()
        {
            // Each size is the length the light is copied at. BuildLight uses 0.18 when a choice
            // has none.
            return Once("light", () => new List<Choice>
            {
                None(),
                Thing("Candle_resin",       0.15f),
                Thing("piece_jackoturnip",  0.18f),
                Thing("piece_hoodedlantern",0.24f),
                Thing("piece_snowlantern",  0.20f),
                Thing("piece_Lavalantern",  0.24f),
                Thing("piece_dvergr_lantern_pole", 0.34f),
                Thing("piece_brazierfloor01", 0.30f),
                Thing("piece_brazierfloor02", 0.30f),
            });
        }

        /// <summary>
        /// A few set pieces, then every item in the game that has a picture and a name, sorted by name.
        /// </summary>
        private static List<Choice> Ornaments()
        {
            return Once("orn", () =>
            {
                // The set pieces come first, in this order. The scanned items are sorted and
                // appended after them.
                var list = new List<Choice>
                {
                    None(),
                    Named(Thing("Skull1"), "quavevio_look_skull", "Charredskull"),
                    Named(Level(Thing("Skull2")), "quavevio_look_dark_skull", "Charredskull"),
                    Thing("treasure_stack", 0f, "Coins"),
                    Named(Thing("treasure_pile", 0f, "Coins"), "quavevio_look_coin_pile", "Coins"),
                };

                // Without an object database only the set pieces are returned, and Once keeps that
                // list.
                if (ObjectDB.instance == null)
                {
                    return list;
                }

                var found = new List<Choice>();
                foreach (var prefab in ObjectDB.instance.m_items)
                {
                    if (prefab == null)
                    {
                        continue;
                    }

                    var drop = prefab.GetComponent<ItemDrop>();
                    if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null)
                    {
                        continue;
                    }

                    var shared = drop.m_itemData.m_shared;
                    // An item needs an icon and a name token to be listed.
                    if (shared.m_icons == null || shared.m_icons.Length == 0 || shared.m_icons[0] == null || string.IsNullOrEmpty(shared.m_name))
                    {
                        continue;
                    }

                    string shown = Localization.instance.Localize(shared.m_name);
                    string name = prefab.name;
                    // Names that do not localize, which come back empty or still start with "[" or
                    // "$", are skipped, as are a few prefabs by name.
                    if (string.IsNullOrEmpty(shown) || shown.StartsWith("[") || shown.StartsWith("$")
                        || name == "TrophyForestTroll" || name.StartsWith("DvergerArbalest_shoot")
                        || Array.IndexOf(NotForPlayers, name) >= 0)
                    {
                        continue;
                    }

                    // A name whose part before the first "_" is all upper case is skipped when the
                    // part after it is itself an item; for example, "ABC_Sword" is dropped when
                    // "Sword" exists.
                    int cut = name.IndexOf('_');
                    if (cut > 0 && cut < name.Length - 1
                        && name.Substring(0, cut) == name.Substring(0, cut).ToUpperInvariant()
                        && ObjectDB.instance.GetItemPrefab(name.Substring(cut + 1)) != null)
                    {
                        continue;
                    }

                    // An item that also exists as "<name>_Material" is skipped, so only that
                    // variant is listed.
                    if (ObjectDB.instance.GetItemPrefab(name + "_Material") != null)
                    {
                        continue;
                    }

                    var choice = Thing(name);
                    if (name == "Crystal")
                    {
                        choice.OnEnd = true;
                    }
                    found.Add(choice);
                }

                // In dev tools, items that share one icon sprite are logged together, to help spot
                // near-duplicates.
                if (QUAVEVIOPlugin.DevTools)
                {
                    var byPicture = new Dictionary<Sprite, List<string>>();
                    foreach (var choice in found)
                    {
                        var icon = IconOf(choice);
                        if (icon == null)
                        {
                            continue;
                        }

                        if (!byPicture.TryGetValue(icon, out var names))
                        {
                            byPicture[icon] = names = new List<string>();
                        }
                        names.Add(choice.Id + " \"" + choice.Name + "\"");
                    }

                    foreach (var names in byPicture.Values)
                    {
                        if (names.Count > 1)
                        {
                            QUAVEVIOPlugin.Log.LogInfo("look: same picture: " + string.Join(", ", names.ToArray()));
                        }
                    }
                }

                // The sort is by shown name, ignoring case, and in the current language, because
                // Name calls Says.
                found.Sort((a, b) => string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                list.AddRange(found);
                return list;
            });
        }

        private static List<Choice> Furniture()
        {
            return Once("furn", () =>
            {
                var list = new List<Choice> { None() };
                foreach (var name in new[]
                {
                    "piece_chair", "piece_chair02", "piece_chair03", "piece_bench01", "piece_logbench01",
                    "piece_table", "piece_table_round", "piece_throne01", "piece_throne02", "piece_blackmarble_throne",
                    "piece_chair_runed", "piece_table_runed_small", "piece_chest_wood", "piece_chest",
                    "piece_chest_blackmetal", "piece_chest_private", "piece_chest_barrel", "piece_workbench", "forge",
                    "piece_cauldron", "piece_stonecutter", "smelter", "fermenter", "piece_cartographytable", "bed",
                    "piece_bed02", "piece_bathtub", "piece_pot1", "piece_pot2", "piece_pot3", "piece_gift1",
                    "piece_gift2", "piece_gift3", "piece_xmastree", "piece_maypole", "ArmorStand", "portal_wood",
                    "windmill", "piece_beehive",
                })
                {
                    list.Add(Thing(name));
                }
                return list;
            });
        }

        private static List<Choice> Rugs()
        {
            return Once("rug", () => new List<Choice>
            {
                None(),
                Thing("rug_deer"),
                Thing("rug_wolf"),
                Thing("rug_fur"),
                Thing("rug_hare"),
                Thing("rug_moose"),
                Thing("rug_seal"),
                Thing("rug_Bjorn"),
                Thing("rug_asksvin"),
                Thing("rug_straw"),
            });
        }

        private static List<Choice> Banners()
        {
            return Once("banner", () =>
            {
                var list = new List<Choice> { None() };
                // The numbers are formatted "00", giving piece_banner01 to piece_banner11.
                for (int i = 1; i <= 11; i++)
                {
                    list.Add(Thing("piece_banner" + i.ToString("00")));
                }
                return list;
            });
        }

        private static List<Choice> Quills()
        {
            return Once("quill", () => new List<Choice>
            {
                None(),
                Thing("CelestialFeather"),
            });
        }

        private static List<Choice> Holders()
        {
            // There is only one holder choice. Its Size is the holder length, and it is gated on
            // knowing the core.
            return Once("holder", () => new List<Choice>
            {
                Named(Thing("Pickable_SurtlingCoreStand", HolderLength, "SurtlingCore"), "quavevio_look_core_stand", "SurtlingCore"),
            });
        }

        private static List<Choice> Covers()
        {
            // Every cover choice has a tint with alpha 1, so they are always offered and drawn as
            // swatches. Their ids ("dark" and so on) are what the book slot records.
            return Once("cover", () => new List<Choice>
            {
                new Choice("dark", Said("quavevio_look_cover_brown"), null) { Tint = new Color(0.22f, 0.14f, 0.09f, 1f) },
                new Choice("red", Said("quavevio_look_cover_red"), null) { Tint = new Color(0.36f, 0.08f, 0.07f, 1f) },
                new Choice("green", Said("quavevio_look_cover_green"), null) { Tint = new Color(0.1f, 0.24f, 0.12f, 1f) },
                new Choice("blue", Said("quavevio_look_cover_blue"), null) { Tint = new Color(0.09f, 0.15f, 0.32f, 1f) },
                new Choice("tan", Said("quavevio_look_cover_tan"), null) { Tint = new Color(0.42f, 0.29f, 0.16f, 1f) },
                new Choice("black", Said("quavevio_look_cover_black"), null) { Tint = new Color(0.05f, 0.05f, 0.05f, 1f) },
            });
        }

        private static Slot SlotOf(string key)
        {
            // A key that no slot uses gives null, and callers drop or skip that item.
            foreach (var slot in Slots)
            {
                if (slot.Key == key)
                {
                    return slot;
                }
            }

            return null;
        }

        private static string WriteNumber(float v)
        {
            // The invariant culture with at most three decimals keeps "." as the decimal mark
            // whatever the player's language: 0.12345 is written as "0.123", and 2 as "2".
            return v.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static float ReadNumber(string text)
        {
            // Text that cannot be read becomes 0.
            return float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        /// <summary>The placed items as one line: slot~id~moved~turned~size, separated by ';'.</summary>
        public static string WriteItems(List<Placed> items)
        {
            // A null or empty list is written as NoItems, not as "", so ReadItems does not mistake
            // it for an old terminal.
            if (items == null || items.Count == 0)
            {
                return NoItems;
            }

            var line = new StringBuilder();
            foreach (var item in items)
            {
                if (line.Length > 0)
                {
                    line.Append(';');
                }

                // Each entry has nine fields, for example
                // "quavevio_look_holder~Pickable_SurtlingCoreStand~0~0~0~0~0~0~1". None of the
                // fields may contain '~' or ';'.
                line.Append(item.Slot).Append('~').Append(item.Id)
                    .Append('~').Append(WriteNumber(item.Moved.x)).Append('~').Append(WriteNumber(item.Moved.y)).Append('~').Append(WriteNumber(item.Moved.z))
                    .Append('~').Append(WriteNumber(item.Turned.x)).Append('~').Append(WriteNumber(item.Turned.y)).Append('~').Append(WriteNumber(item.Turned.z))
                    .Append('~').Append(WriteNumber(item.Size));
            }

            return line.ToString();
        }

        /// <summary>
        /// The placed items, from the draft line or the terminal's own; a terminal without a line reads its
        /// older one-per-slot keys.
        /// </summary>
        public static List<Placed> ReadItems(ZDO zdo, string draft = null)
        {
            var items = new List<Placed>();
            // A draft line, when given, takes the place of the stored one. With no ZDO and no
            // draft, the line is empty.
            string line = draft ?? (zdo != null ? zdo.GetString(ItemsKey, "") : "");
            if (line == NoItems)
            {
                return Whole(items);
            }

            // An empty line comes from a terminal written before the line existed. Each slot's old
            // key is read, falling back to its default, with no move or turn and size 1.
            if (string.IsNullOrEmpty(line))
            {
                foreach (var slot in Slots)
                {
                    string id = zdo != null ? zdo.GetString(slot.Key, slot.Default) : slot.Default;
                    if (!string.IsNullOrEmpty(id) && Find(slot, id) != null)
                    {
                        items.Add(new Placed { Slot = slot.Key, Id = id });
                    }
                }

                return Whole(items);
            }

            foreach (var entry in line.Split(';'))
            {
                var parts = entry.Split('~');
                // Entries with fewer than nine fields are skipped, and any extra fields are
                // ignored.
                if (parts.Length < 9)
                {
                    continue;
                }

                var slot = SlotOf(parts[0]);
                // An entry is dropped when its slot is unknown or its id is not one of that slot's
                // choices in this game. For the book, #RRGGBB colours are also accepted.
                if (slot == null || Find(slot, parts[1]) == null)
                {
                    continue;
                }

                items.Add(new Placed
                {
                    Slot = parts[0],
                    Id = parts[1],
                    Moved = Vector3.ClampMagnitude(new Vector3(ReadNumber(parts[2]), ReadNumber(parts[3]), ReadNumber(parts[4])), Reach),
                    Turned = new Vector3(ReadNumber(parts[5]), ReadNumber(parts[6]), ReadNumber(parts[7])),
                    Size = Mathf.Clamp(ReadNumber(parts[8]), Smallest, Biggest),
                });
            }

            return Whole(items);
        }

        /// <summary>Every slot that is always there gets exactly one item, first in the list.</summary>
        private static List<Placed> Whole(List<Placed> items)
        {
            // For each Always slot, which in Slots is only the holder, the first matching item is
            // kept and every other is removed. The kept one, or a fresh default, is put at index
            // 0. Three holders come out as one, and none comes out as the default stand.
            foreach (var slot in Slots)
            {
                if (!slot.Always)
                {
                    continue;
                }

                Placed kept = null;
                for (int i = 0; i < items.Count; i++)
                {
                    if (items[i].Slot == slot.Key)
                    {
                        if (kept == null)
                        {
                            kept = items[i];
                        }
                        items.RemoveAt(i);
                        i--;
                    }
                }

                items.Insert(0, kept ?? new Placed { Slot = slot.Key, Id = slot.Default });
            }

            return items;
        }

        public static bool Stays(Placed p)
        {
            // Only items in an Always slot stay. A null item or an unknown slot does not.
            var slot = p != null ? SlotOf(p.Slot) : null;
            return slot != null && slot.Always;
        }

        /// <summary>Where the core rests and at what size, following the holder as it was moved, turned and sized.</summary>
        public static void CorePlace(List<Placed> items, out Vector3 at, out float size)
        {
            // With no holder in the list, the core rests at CoreAt at full size.
            at = CoreAt;
            size = 1f;
            foreach (var item in items)
            {
                var slot = SlotOf(item.Slot);
                if (slot != null && slot.Always)
                {
                    var start = slot.Start;
                    // The core's offset from the holder's start is scaled, turned and moved with
                    // the holder. For example, with Start (0.21, 0.9, −0.21), CoreAt (0.21, 1.19,
                    // −0.21), size 2 and no move or turn, the core rests at (0.21, 1.48, −0.21).
                    at = start + item.Moved + Quaternion.Euler(item.Turned) * ((CoreAt - start) * item.Size);
                    size = item.Size;
                    return;
                }
            }
        }

        public static string NameOf(Placed p)
        {
            var slot = SlotOf(p.Slot);
            var choice = slot != null ? Find(slot, p.Id) : null;
            // When the id is no longer a choice, the raw id is shown instead.
            return choice == null ? p.Id : choice.Name;
        }

        public static Sprite IconOf(Placed p)
        {
            var slot = SlotOf(p.Slot);
            var choice = slot != null ? Find(slot, p.Id) : null;
            // The holder is shown with its own rune icon rather than the prefab's picture.
            if (choice != null && slot.Always)
            {
                return HolderRune();
            }

            return choice == null ? null : IconOf(choice);
        }

        private static Sprite HolderRune()
        {
            if (_holderRune != null)
            {
                return _holderRune;
            }

            // The holder's icon is the '#' rune, drawn in light blue on a clear 64×64 sprite with
            // a 12-pixel margin.
            var strokes = Rune('#');
            if (strokes == null)
            {
                return null;
            }

            var px = new Color[64 * 64];
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    px[y * 64 + x] = new Color(0.72f, 0.86f, 1f, StrokeAlpha(strokes, x, y, 64, 64, 12f));
                }
            }

            _holderRune = Sprite.Create(VeltaVex.Looks.Picture("quavevio_holder_rune", 64, 64, px, false, TextureWrapMode.Repeat, FilterMode.Bilinear),
                new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 100f);
            return _holderRune;
        }

        /// <summary>
        /// A small book in the given colour, for the cover choices.  Mixed colours are kept for the last few only.
        /// </summary>
        private static Sprite Swatch(string key, Color colour)
        {
            bool mixed = IsMixed(key);
            // A hit on a #RRGGBB swatch moves it to the end of MixedSwatches, making it the most
            // recently used. Named colours are not tracked there.
            if (Swatches.TryGetValue(key, out var have) && have != null)
            {
                if (mixed)
                {
                    MixedSwatches.Remove(key);
                    MixedSwatches.Add(key);
                }
                return have;
            }

            var px = new Color[64 * 64];
            var clear = new Color(0f, 0f, 0f, 0f);
            var face = new Color(colour.r, colour.g, colour.b, 1f);
            var edge = new Color(colour.r * 0.45f, colour.g * 0.45f, colour.b * 0.45f, 1f);
            var spine = new Color(colour.r * 0.65f, colour.g * 0.65f, colour.b * 0.65f, 1f);
            var label = Color.Lerp(face, new Color(0.85f, 0.75f, 0.55f), 0.55f);
            var page = new Color(0.9f, 0.85f, 0.72f, 1f);
            var pageLine = new Color(0.7f, 0.64f, 0.52f, 1f);
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    var c = clear;
                    // The pages are drawn first, as a block shifted right and down behind the
                    // cover, so they show at its lower right edge. Every fourth diagonal gets a
                    // page line.
                    if (x >= 14 && x <= 56 && y >= 6 && y <= 52)
                    {
                        c = (x + y) % 4 == 0 ? pageLine : page;
                    }

                    if (x >= 8 && x <= 52 && y >= 10 && y <= 58)
                    {
                        // The cover has a 2-pixel dark rim, a spine 16 pixels from the left, and a
                        // lighter label band in the upper part of its face.
                        bool rim = x <= 9 || x >= 51 || y <= 11 || y >= 57;
                        c = rim ? edge : x <= 16 ? spine : face;
                        if (!rim && x >= 22 && x <= 46 && y >= 40 && y <= 47)
                        {
                            c = label;
                        }
                    }

                    px[y * 64 + x] = c;
                }
            }

            var sprite = Sprite.Create(VeltaVex.Looks.Picture(null, 64, 64, px, false, TextureWrapMode.Repeat, FilterMode.Bilinear),
                new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f));
            Swatches[key] = sprite;
            // New #RRGGBB swatches are added at the end. Beyond 48, the oldest ones are removed
            // from the front and their texture and sprite destroyed, so a player trying many
            // colours does not keep them all.
            if (mixed)
            {
                MixedSwatches.Add(key);
                while (MixedSwatches.Count > MixedKept)
                {
                    if (Swatches.TryGetValue(MixedSwatches[0], out var old) && old != null)
                    {
                        Object.Destroy(old.texture);
                        Object.Destroy(old);
                    }

                    Swatches.Remove(MixedSwatches[0]);
                    MixedSwatches.RemoveAt(0);
                }
            }

            return sprite;
        }

        private static bool IsMixed(string id)
        {
            // Only a '#' followed by six characters counts, for example "#336699". Whether it
            // parses as a colour is checked in Find.
            return id != null && id.Length == 7 && id[0] == '#';
        }

        public static Sprite IconOf(Choice c)
        {
            // A tinted choice draws its own swatch. Otherwise the icon prefab is used, or the
            // choice's id when it has no icon.
            if (c.Tint.a > 0f)
            {
                return Swatch(c.Id, c.Tint);
            }

            var prefab = Prefab(string.IsNullOrEmpty(c.Icon) ? c.Id : c.Icon);
            if (prefab == null)
            {
                return null;
            }

            var drop = prefab.GetComponent<ItemDrop>();
            if (drop != null)
            {
                // An item's icon comes first, then a building piece's icon. A prefab with neither
                // gives null.
                return drop.m_itemData.GetIcon();
            }

            var piece = prefab.GetComponent<Piece>();
            return piece != null ? piece.m_icon : null;
        }

        /// <summary>A slot's choice by id; the book also takes any colour written as #RRGGBB.</summary>
        public static Choice Find(Slot slot, string id)
        {
            if (slot == null || id == null)
            {
                return null;
            }

            foreach (var c in slot.List())
            {
                if (c.Id == id)
                {
                    return c;
                }
            }

            // A #RRGGBB id that is not in the book's list gets a new choice on every call. Its
            // text uses the colour as an argument, and a string that does not parse returns null.
            if (slot == BookSlot && IsMixed(id))
            {
                if (!ColorUtility.TryParseHtmlString(id, out var colour))
                {
                    return null;
                }

                return new Choice(id, () => Txt.T("quavevio_look_book_colour", new object[] { id }), null)
                {
                    Tint = new Color(colour.r, colour.g, colour.b, 1f),
                };
            }

            return null;
        }

        public static Slot BookSlot
        {
            get
            {
                if (_slots == null)
                {
                    // Reading Slots fills _book when the table has not been built yet.
                    _ = Slots;
                }
                return _book;
            }
        }

        /// <summary>
        /// Builds the terminal's placed items, reusing what is already standing for the same slot and id.
        /// </summary>
        public static void ApplyItems(Transform terminal, ZDO zdo, Standing standing, string draft)
        {
            // Nothing is built before the stands exist, without a ZDO, or outside a scene.
            if (!Built || zdo == null || ZNetScene.instance == null)
            {
                return;
            }

            string line = draft ?? zdo.GetString(ItemsKey, "");
            // Without a stored line, the old per-slot values are joined with "|" into a line. That
            // line is only compared with the previous one to spot changes, never parsed.
            if (line == "")
            {
                foreach (var slot in Slots)
                {
                    line = line + "|" + zdo.GetString(slot.Key, slot.Default);
                }
            }

            // If the line has not changed since the last build, the pivots already match and
            // nothing is rebuilt.
            if (standing.Line == line)
            {
                return;
            }

            standing.Line = line;
            var items = ReadItems(zdo, draft);
            CorePlace(items, out standing.CoreRests, out standing.CoreSize);

            // The existing pivots are grouped in queues by "slot~id". Pivots destroyed from
            // outside, which now compare equal to null, are left out.
            var spare = new Dictionary<string, Queue<Transform>>();
            for (int i = 0; i < standing.Pivots.Count; i++)
            {
                if (standing.Pivots[i] == null)
                {
                    continue;
                }

                if (!spare.TryGetValue(standing.Kinds[i], out var waiting))
                {
                    spare[standing.Kinds[i]] = waiting = new Queue<Transform>();
                }
                waiting.Enqueue(standing.Pivots[i]);
            }

            standing.Pivots.Clear();
            standing.Kinds.Clear();
            foreach (var item in items)
            {
                string kind = item.Slot + "~" + item.Id;
                // Each item takes a waiting pivot of the same kind if there is one, otherwise a
                // new one is made. Two identical items reuse two old pivots before anything new is
                // built.
                var pivot = spare.TryGetValue(kind, out var kept) && kept.Count > 0 ? kept.Dequeue() : Make(terminal, item);
                standing.Pivots.Add(pivot);
                standing.Kinds.Add(kind);
            }

            // Pivots of kinds that are no longer wanted are destroyed.
            foreach (var rest in spare.Values)
            {
                foreach (var left in rest)
                {
                    Object.Destroy(left.gameObject);
                }
            }

            // Every pivot, reused or new, gets the item's transform. It sits at its slot's Start
            // plus the move, so turning and sizing happen around that point.
            for (int i = 0; i < items.Count; i++)
            {
                var pivot = standing.Pivots[i];
                if (pivot == null)
                {
                    continue;
                }

                pivot.localPosition = SlotOf(items[i].Slot).Start + items[i].Moved;
                pivot.localRotation = Quaternion.Euler(items[i].Turned);
                pivot.localScale = Vector3.one * items[i].Size;
            }
        }

        private static Transform Make(Transform terminal, Placed p)
        {
            var slot = SlotOf(p.Slot);
            var choice = Find(slot, p.Id);
            // Each item has a pivot that carries the move, turn and size, and a "made" child that
            // the slot's builder fills.
            var pivot = new GameObject("quavevio_item");
            pivot.transform.SetParent(terminal, false);
            var made = new GameObject("made");
            made.transform.SetParent(pivot.transform, false);
            if (choice == null)
            {
                // An unknown choice still gets its empty pivot, so the pivot and kind lists stay
                // in line with the items.
                QUAVEVIOPlugin.Log.LogWarning("look: " + slot.Title + " '" + p.Id + "' is not in this game; left empty");
            }
            else
            {
                try
                {
                    // A failing builder is caught and logged. The item then stays empty instead of
                    // stopping the rest from being built.
                    slot.Build(slot, made.transform, choice, terminal.gameObject.layer);
                }
                catch (Exception e)
                {
                    QUAVEVIOPlugin.Log.LogWarning("look: " + slot.Title + " '" + p.Id + "' failed, " + e);
                }
            }

            // Builders place their content at the slot's Start relative to the terminal, or move
            // their holder there themselves. Subtracting Start brings the content to the pivot's
            // origin.
            made.transform.localPosition = made.transform.localPosition - slot.Start;
            return pivot.transform;
        }

        private static void BuildLight(Slot s, Transform holder, Choice c, int layer)
        {
            // Each of these builders passes its own default size to Props.Copy when the choice has
            // none (Size 0).
            Props.Copy(holder, c.Id, c.Size > 0f ? c.Size : 0.18f, s.Start, false, false, true, false, false, false, null);
        }

        private static void BuildOrnament(Slot s, Transform holder, Choice c, int layer)
        {
            Props.Copy(holder, c.Id, c.Size > 0f ? c.Size : -0.35f, s.Start, false, false, false, true, false, false, c);
        }

        private static void BuildFurniture(Slot s, Transform holder, Choice c, int layer)
        {
            Props.Copy(holder, c.Id, c.Size > 0f ? c.Size : 0.22f, s.Start, false, false, false, false, false, false, null);
        }

        private static void BuildRug(Slot s, Transform holder, Choice c, int layer)
        {
            Props.Copy(holder, c.Id, c.Size > 0f ? c.Size : 1.5f, new Vector3(0f, RugLift, 0f), false, false, false, false, false, true, null);
        }

        /// <summary>A banner hangs on each of the four faces of the post.</summary>
        private static void BuildBanner(Slot s, Transform holder, Choice c, int layer)
        {
            // Four faces, turned 0°, 90°, 180° and 270°, each get one banner at height 0.72 and
            // 0.165 out from the post's centre.
            for (int i = 0; i < 4; i++)
            {
                var face = new GameObject("face_" + i);
                face.transform.SetParent(holder, false);
                face.transform.localRotation = Quaternion.Euler(0f, i * 90f, 0f);
                Props.Copy(face.transform, c.Id, c.Size > 0f ? c.Size : 0.5f, new Vector3(0f, ShaftTop, ShaftHalf + BannerOff), true, true, false, false, true, false, null);
            }
        }

        private static void BuildQuill(Slot s, Transform holder, Choice c, int layer)
        {
            // The quill's holder takes the book's position plus QuillRest and the book's turn, so
            // the quill lies on the open pages. Make then subtracts Start, which cancels this
            // position.
            holder.localPosition = new Vector3(0f, Deck, BookZ) + QuillRest;
            holder.localRotation = Quaternion.Euler(0f, BookTurn, 0f);
            var rest = new Vector3(0.02f, 0.054f, 0f);
            if (c.Id == "CelestialFeather")
            {
                // The feather's own mesh is laid 0.34 long along (1, 0, 0.6), with its flat side
                // up and its foot just above the pages.
                var part = new Part("CelestialFeather", "attach/default", 0.34f, new Vector3(1f, 0f, 0.6f), Vector3.up, rest);
                var source = Source(part);
                var renderer = source != null ? source.GetComponent<MeshRenderer>() : null;
                if (source == null || source.sharedMesh == null || renderer == null)
                {
                    return;
                }

                PlacePart(VeltaVex.Looks.Part(holder, "quill", layer, source.sharedMesh, renderer.sharedMaterials).transform, source, part);
                return;
            }

            // Any other quill id is copied whole at 0.22.
            Props.Copy(holder, c.Id, 0.22f, rest, false, false, false, false, false, false, null);
        }

        /// <summary>The core holder: the chosen prefab's stand, stood up under where the core rests and cut off at the top.</summary>
        private static void BuildHolder(Slot s, Transform holder, Choice c, int layer)
        {
            float length = c.Size > 0f ? c.Size : HolderLength;
            // The stand is fitted upright with its foot at Deck + 0.18 − length. With the default
            // 0.545 that is y = 0.535, so only its top 0.18 rises above the deck.
            var part = new Part(c.Id, "visual/stand", length, Vector3.up, Vector3.right, new Vector3(HolderX, Deck + HolderShows - length, HolderZ));
            var source = Source(part);
            var renderer = source != null ? source.GetComponent<MeshRenderer>() : null;
            if (source == null || source.sharedMesh == null || renderer == null)
            {
                QUAVEVIOPlugin.Log.LogWarning("look: no visual/stand in " + c.Id);
                return;
            }

            var made = VeltaVex.Looks.Part(holder, "holder", layer, source.sharedMesh, renderer.sharedMaterials);
            PlacePart(made.transform, source, part);
            // When MeshCut.Above returns a mesh, that mesh replaces the one just placed. Otherwise
            // the whole stand mesh stays.
            var cut = MeshCut.Above(source.sharedMesh, made.transform, 0.88f);
            if (cut != null)
            {
                made.GetComponent<MeshFilter>().sharedMesh = cut;
            }
        }

        private static void BuildBookSlot(Slot s, Transform holder, Choice c, int layer)
        {
            holder.localPosition = s.Start;
            holder.localRotation = Quaternion.Euler(0f, BookTurn, 0f);
            // Only a #RRGGBB cover gets its own materials. The named covers share cached ones.
            BuildBook(holder, layer, c.Tint, IsMixed(c.Id));
        }

        // -- the stand's blocks -------------------------------------------------

        private static GameObject Block(Transform holder, int layer, MeshFilter mf, MeshRenderer mr, Vector3 centre, Vector3 size, Vector3 along)
        {
            // The block is a stretched copy of the beam mesh, with all of the beam's materials.
            var block = VeltaVex.Looks.Part(holder, "block", layer, mf.sharedMesh, mr.sharedMaterials);
            Fit(block.transform, mf.sharedMesh.bounds, centre, size, along);
            return block;
        }

        /// <summary>Where the log's sawn end and its bark are on its picture, read once per mesh.</summary>
        private static LogLook ReadLog(MeshFilter log)
        {
            int id = log.sharedMesh.GetInstanceID();
            if (LogLooks.TryGetValue(id, out var look))
            {
                return look;
            }

            // Null is stored before reading, so a mesh that cannot be read is tried once and not
            // again.
            LogLooks[id] = null;
            // A readable copy is made only when the mesh itself cannot be read, and the finally
            // block destroys that copy even if reading throws.
            var readable = log.sharedMesh.isReadable ? log.sharedMesh : MeshCut.Readable(log.sharedMesh);
            if (readable == null)
            {
                return null;
            }

            try
            {
                look = ReadLog(log, readable);
            }
            finally
            {
                if (readable != log.sharedMesh)
                {
                    Object.Destroy(readable);
                }
            }

            LogLooks[id] = look;
            return look;
        }

        private static LogLook ReadLog(MeshFilter log, Mesh readable)
        {
            var points = new List<Vector3>();
            readable.GetVertices(points);
            var facings = new List<Vector3>();
            readable.GetNormals(facings);
            var uvs = new List<Vector2>();
            readable.GetUVs(0, uvs);
            string meshName = log.sharedMesh.name;
            // The positions, normals and first UV set must match one to one for the per-vertex
            // readings below.
            if (facings.Count != points.Count || uvs.Count != points.Count)
            {
                QUAVEVIOPlugin.Log.LogWarning("stand: " + meshName + " has " + points.Count + " corners, " + facings.Count + " facings and " + uvs.Count + " picture positions; it is left stretched");
                return null;
            }

            var bounds = readable.bounds;
            // The log's length runs along the largest side of its bounds.
            int axis = 0;
            if (bounds.size.y > bounds.size[axis])
            {
                axis = 1;
            }

            if (bounds.size.z > bounds.size[axis])
            {
                axis = 2;
            }

            var look = new LogLook
            {
                BarkLow = new Vector2(float.MaxValue, float.MaxValue),
                BarkHigh = new Vector2(float.MinValue, float.MinValue),
            };

            int ends = 0, sides = 0;
            float slopeU = 0f, slopeV = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                // Vertices facing along the axis (above 0.6) on the upper half are the sawn end,
                // and their UVs are averaged into its middle. Vertices facing sideways (below 0.3)
                // are bark: they widen the bark's UV box and add to the slopes, which record how u
                // and v change along the log.
                float facing = Mathf.Abs(facings[i][axis]);
                if (facing > 0.6f && points[i][axis] > bounds.center[axis])
                {
                    look.EndMiddle += uvs[i];
                    ends++;
                    continue;
                }

                if (facing < 0.3f)
                {
                    look.BarkLow = Vector2.Min(look.BarkLow, uvs[i]);
                    look.BarkHigh = Vector2.Max(look.BarkHigh, uvs[i]);
                    float along = points[i][axis] - bounds.center[axis];
                    slopeU += along * uvs[i].x;
                    slopeV += along * uvs[i].y;
                    sides++;
                }
            }

            // When the sides are bevelled or smoothed so that few normals fall below 0.3, every
            // vertex not facing the ends is used as bark.
            if (ends >= 3 && sides < 3)
            {
                for (int i = 0; i < points.Count; i++)
                {
                    if (Mathf.Abs(facings[i][axis]) > 0.6f)
                    {
                        continue;
                    }

                    look.BarkLow = Vector2.Min(look.BarkLow, uvs[i]);
                    look.BarkHigh = Vector2.Max(look.BarkHigh, uvs[i]);
                    float along = points[i][axis] - bounds.center[axis];
                    slopeU += along * uvs[i].x;
                    slopeV += along * uvs[i].y;
                    sides++;
                }
            }

            // At least three vertices are needed on the end and on the bark. Otherwise the log is
            // left to be stretched.
            if (ends < 3 || sides < 3)
            {
                QUAVEVIOPlugin.Log.LogWarning("stand: found " + ends + " corners on " + meshName + "'s sawn end and " + sides + " on its bark, of " + points.Count + "; it is left stretched");
                return null;
            }

            look.EndMiddle /= ends;

            int acrossA = (axis + 1) % 3;
            int acrossB = (axis + 2) % 3;
            float corner = 0f;
            for (int i = 0; i < points.Count; i++)
            {
                // For each vertex, the distances across the log are divided by the half-widths,
                // and the largest product is kept. A square corner gives 1 × 1 = 1, while the best
                // a circle can do, at 45°, is 0.707² ≈ 0.5. Below 0.8 the log counts as round.
                float a = bounds.extents[acrossA] > 0.0001f ? Mathf.Abs(points[i][acrossA] - bounds.center[acrossA]) / bounds.extents[acrossA] : 0f;
                float b = bounds.extents[acrossB] > 0.0001f ? Mathf.Abs(points[i][acrossB] - bounds.center[acrossB]) / bounds.extents[acrossB] : 0f;
                corner = Mathf.Max(corner, a * b);
            }

            look.Round = corner < 0.8f;

            bool fromFaces = false;
            if (!look.Round)
            {
                // For a squared log the largest end triangle and the largest side triangle are
                // found. The facing is the cross product's share along the axis.
                var tris = readable.triangles;
                float biggestEnd = 0f, biggestSide = 0f;
                int endTri = -1, sideTri = -1;
                for (int t = 0; t + 2 < tris.Length; t += 3)
                {
                    var p0 = points[tris[t]];
                    var cross = Vector3.Cross(points[tris[t + 1]] - p0, points[tris[t + 2]] - p0);
                    float area = cross.magnitude;
                    if (area < 1e-06f)
                    {
                        continue;
                    }

                    float facing = Mathf.Abs(cross[axis]) / area;
                    if (facing > 0.6f && area > biggestEnd)
                    {
                        biggestEnd = area;
                        endTri = t;
                    }
                    else if (facing < 0.3f && area > biggestSide)
                    {
                        biggestSide = area;
                        sideTri = t;
                    }
                }

                if (endTri >= 0 && sideTri >= 0)
                {
                    fromFaces = true;
                    var low = Vector2.Min(uvs[tris[endTri]], Vector2.Min(uvs[tris[endTri + 1]], uvs[tris[endTri + 2]]));
                    var high = Vector2.Max(uvs[tris[endTri]], Vector2.Max(uvs[tris[endTri + 1]], uvs[tris[endTri + 2]]));
                    // The end's middle is the centre of that triangle's UV box, and its radius is
                    // 70% of half the box's smaller side. The bark box is that side triangle's UVs
                    // pulled in by 22% on each side, to stay clear of its edges.
                    look.EndMiddle = (low + high) * 0.5f;
                    look.EndRadius = Mathf.Min(high.x - low.x, high.y - low.y) * 0.5f * 0.7f;
                    look.BarkLow = Vector2.Min(uvs[tris[sideTri]], Vector2.Min(uvs[tris[sideTri + 1]], uvs[tris[sideTri + 2]]));
                    look.BarkHigh = Vector2.Max(uvs[tris[sideTri]], Vector2.Max(uvs[tris[sideTri + 1]], uvs[tris[sideTri + 2]]));
                    var inset = (look.BarkHigh - look.BarkLow) * 0.22f;
                    look.BarkLow += inset;
                    look.BarkHigh -= inset;

                    float u = 0f, v = 0f;
                    for (int j = 0; j < 3; j++)
                    {
                        for (int k = j + 1; k < 3; k++)
                        {
                            // Each pair of the side triangle's corners adds its change in u and in
                            // v, weighted by how far apart the pair is along the log. This gives
                            // the slopes that UpIsV compares.
                            float rise = Mathf.Abs(points[tris[sideTri + j]][axis] - points[tris[sideTri + k]][axis]);
                            u += rise * Mathf.Abs(uvs[tris[sideTri + j]].x - uvs[tris[sideTri + k]].x);
                            v += rise * Mathf.Abs(uvs[tris[sideTri + j]].y - uvs[tris[sideTri + k]].y);
                        }
                    }

                    slopeU = u;
                    slopeV = v;
                }
            }

            // For round logs, or when no triangles qualified, the end's radius is the farthest
            // distance of any sawn-end vertex's UV from its middle.
            for (int i = 0; i < points.Count && !fromFaces; i++)
            {
                if (Mathf.Abs(facings[i][axis]) > 0.6f && points[i][axis] > bounds.center[axis])
                {
                    look.EndRadius = Mathf.Max(look.EndRadius, (uvs[i] - look.EndMiddle).magnitude);
                }
            }

            // The bark runs along v when v changes at least as much as u along the log.
            look.UpIsV = Mathf.Abs(slopeV) >= Mathf.Abs(slopeU);

            var renderer = log.GetComponent<MeshRenderer>();
            // A texture with empty areas, such as an atlas, overrides all of the above. Its
            // largest solid rectangle is used for both the bark and the end, and the bark's
            // direction follows that rectangle's longer side.
            if (renderer != null && renderer.sharedMaterial != null && SolidPart(renderer.sharedMaterial.mainTexture, out Rect solid))
            {
                look.BarkLow = new Vector2(solid.xMin, solid.yMin);
                look.BarkHigh = new Vector2(solid.xMax, solid.yMax);
                look.EndMiddle = solid.center;
                look.EndRadius = Mathf.Min(solid.width, solid.height) * 0.5f;
                look.UpIsV = solid.height >= solid.width;
                QUAVEVIOPlugin.Log.LogInfo("stand: " + meshName + " wears a sheet with gaps; its wood is the part from " + look.BarkLow.ToString("0.00") + " to " + look.BarkHigh.ToString("0.00"));
            }

            QUAVEVIOPlugin.Log.LogInfo("stand: the log's sawn end is at " + look.EndMiddle.ToString("0.00") + " of its picture, " + look.EndRadius.ToString("0.00")
                + " across, and its bark runs " + (look.UpIsV ? "up" : "across") + " it; " + meshName + " is " + (look.Round ? "round" : "squared")
                + " (corner " + corner.ToString("0.00") + ")");
            return look;
        }

        /// <summary>
        /// The biggest solid rectangle of a picture that has empty parts, or false when it is mostly solid.
        /// </summary>
        private static bool SolidPart(Texture picture, out Rect solid)
        {
            solid = new Rect(0f, 0f, 1f, 1f);
            if (picture == null)
            {
                QUAVEVIOPlugin.Log.LogInfo("stand: no picture to look at for gaps");
                return false;
            }

            // The picture is read as a 64×64 grid, which the indexing below relies on.
            var pixels = VeltaVex.Looks.ReadSmall(picture, 64);
            var empty = new bool[pixels.Length];
            int emptyCount = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                // A cell is empty when it is mostly transparent or nearly black (r + g + b below
                // 30 out of 765).
                empty[i] = pixels[i].a < 128 || pixels[i].r + pixels[i].g + pixels[i].b < 30;
                if (empty[i])
                {
                    emptyCount++;
                }
            }

            QUAVEVIOPlugin.Log.LogInfo("stand: " + picture.name + " has nothing in " + (100 * emptyCount / pixels.Length) + "% of it");
            // Fewer than 81 empty cells, about 2% of 4096, counts as solid, and the whole picture
            // is used.
            if (emptyCount < 81)
            {
                return false;
            }

            var heights = new int[64];
            int best = 0, left = 0, bottom = 0, width = 0, height = 0;
            for (int row = 0; row < 64; row++)
            {
                for (int col = 0; col < 64; col++)
                {
                    // heights[col] counts the solid cells stacked down to this row in each column,
                    // so every row is a histogram whose largest rectangle is sought.
                    heights[col] = !empty[row * 64 + col] ? heights[col] + 1 : 0;
                }

                for (int start = 0; start < 64; start++)
                {
                    int tallest = heights[start];
                    // From each start, the run is widened while the columns stay solid, keeping
                    // the lowest height so far. The rectangle with the largest area is kept, with
                    // its bottom row worked back from the current row.
                    for (int end = start; end < 64 && heights[end] > 0; end++)
                    {
                        tallest = Mathf.Min(tallest, heights[end]);
                        int area = tallest * (end - start + 1);
                        if (area > best)
                        {
                            best = area;
                            left = start;
                            width = end - start + 1;
                            height = tallest;
                            bottom = row - tallest + 1;
                        }
                    }
                }
            }

            // Rectangles narrower or shorter than 6 cells are rejected.
            if (width < 6 || height < 6)
            {
                return false;
            }

            // The rectangle is pulled in two cells on each side and turned into 0–1 picture space.
            // For example, left 10, width 20, bottom 5 and height 30 give x 12/64, y 7/64, width
            // 16/64 and height 26/64.
            solid = new Rect((left + 2) / 64f, (bottom + 2) / 64f, (width - 4) / 64f, (height - 4) / 64f);
            return true;
        }

        /// <summary>
        /// A block cut as a slice of the log: its ends show the sawn end's picture and its sides the bark,
        /// with worn edges.  Null when the log cannot be read.
        /// </summary>
        private static GameObject Sawn(Transform holder, int layer, MeshFilter log, MeshRenderer bark, Vector3 centre, Vector3 size, bool round)
        {
            if (bark.sharedMaterial == null)
            {
                return null;
            }

            var look = ReadLog(log);
            if (look == null)
            {
                return null;
            }

            var block = new SawnBlock { Look = look, Centre = centre, Size = size, Round = round };
            // The cap is recognised by its centre height alone (0.85). Its wear and corner cuts
            // are kept smaller in ShapeBlock.
            block.IsTop = Mathf.Approximately(centre.y, Blocks[Blocks.Length - 1][0].y);
            // The seed comes from the block's height, width and shape, so a given block has the
            // same wear in every terminal and on every run. The square cap, for example, gets 850
            // × 31 + 600 × 7 = 30550.
            var random = new System.Random(Mathf.RoundToInt(centre.y * 1000f) * 31 + Mathf.RoundToInt(size.x * 1000f) * 7 + (round ? 1 : 0));
            // A round block has 36 rim points. A square one has 8, two per chamfered corner.
            int corners = round ? 36 : 8;
            block.TopWear = new float[corners];
            block.BottomWear = new float[corners];
            block.CornerCut = new float[4];
            for (int i = 0; i < corners; i++)
            {
                block.TopWear[i] = (float)random.NextDouble();
                block.BottomWear[i] = (float)random.NextDouble();
            }

            for (int i = 0; i < 4; i++)
            {
                block.CornerCut[i] = (float)random.NextDouble();
            }

            block.Mesh = new Mesh { name = round ? "quavevio_trunk_slice" : "quavevio_trunk_block" };
            ShapeBlock(block, 1f, block.Mesh);
            // Registering the mesh lets ApplyWear find each terminal's sawn blocks by their shared
            // mesh and rebuild them with other wear.
            SawnBlocks[block.Mesh] = block;
            return VeltaVex.Looks.Part(holder, "block", layer, block.Mesh, bark.sharedMaterials);
        }

        /// <summary>
        /// Reshapes the terminal's sawn blocks for the given wear (1 is as built); each terminal keeps its own copies.
        /// </summary>
        public static void ApplyWear(Transform terminal, float wear, bool again = false)
        {
            // Wear is clamped to 0 to 3. A terminal with no worn copies at the as-built wear of 1
            // needs nothing.
            wear = Mathf.Clamp(wear, 0f, 3f);
            var worn = terminal.GetComponent<WornStand>();
            if (worn == null)
            {
                if (Mathf.Approximately(wear, 1f))
                {
                    return;
                }
                worn = terminal.gameObject.AddComponent<WornStand>();
            }

            // An unchanged wear is skipped unless again is set.
            if (!again && Mathf.Approximately(worn.Wear, wear))
            {
                return;
            }

            worn.Wear = wear;
            // Only active filters are visited, so blocks under hidden stands or tops are not
            // reshaped by this call.
            foreach (var filter in terminal.GetComponentsInChildren<MeshFilter>(false))
            {
                SawnBlock block;
                // A filter that already has a copy takes its block from that copy. Any other
                // filter is reshaped only if its mesh is one Sawn registered.
                if (worn.Copies.TryGetValue(filter, out var copy))
                {
                    block = copy.Key;
                }
                else if (filter.sharedMesh == null || !SawnBlocks.TryGetValue(filter.sharedMesh, out block))
                {
                    continue;
                }

                // Returning to wear 1 puts the shared mesh back and destroys this terminal's copy.
                if (Mathf.Approximately(wear, 1f))
                {
                    if (copy.Value != null)
                    {
                        filter.sharedMesh = block.Mesh;
                        Object.Destroy(copy.Value);
                        worn.Copies.Remove(filter);
                    }
                }
                else
                {
                    // The copy is made the first time and reshaped in place after that, so the
                    // shared mesh is never changed.
                    var mesh = copy.Value;
                    if (mesh == null)
                    {
                        mesh = new Mesh { name = block.Mesh.name + "_worn" };
                        worn.Copies[filter] = new KeyValuePair<SawnBlock, Mesh>(block, mesh);
                        filter.sharedMesh = mesh;
                    }

                    ShapeBlock(block, wear, mesh);
                }
            }
        }

        private static void ShapeBlock(SawnBlock block, float wear, Mesh mesh)
        {
            var look = block.Look;
            var centre = block.Centre;
            var size = block.Size;
            bool round = block.Round;
            bool top = block.IsTop;
            float low = centre.y - size.y * 0.5f;
            float high = centre.y + size.y * 0.5f;
            // The rim's edges sink by between 0.004 and 0.014 (0.009 for the cap), times the wear.
            float leastWear = 0.004f;
            float mostWear = top ? 0.009f : 0.014f;

            var rim = new List<Vector3>();
            var outward = new List<Vector3>();
            if (round)
            {
                // The round rim is 36 points around a circle of 0.6 × the block's larger side; the
                // cap's radius is 0.36.
                float radius = Mathf.Max(size.x, size.z) * RoundTopReach;
                for (int k = 0; k < 36; k++)
                {
                    float angle = k * Mathf.PI * 2f / 36f;
                    var dir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                    rim.Add(new Vector3(centre.x, 0f, centre.z) + dir * radius);
                    outward.Add(dir);
                }
            }
            else
            {
                float hx = size.x * 0.5f;
                float hz = size.z * 0.5f;
                // The corners go (+x, +z), (−x, +z), (−x, −z), (+x, −z).
                float[] xs = { hx, -hx, -hx, hx };
                float[] zs = { hz, hz, -hz, -hz };
                for (int k = 0; k < 4; k++)
                {
                    var corner = new Vector3(centre.x + xs[k], 0f, centre.z + zs[k]);
                    var before = new Vector3(centre.x + xs[(k + 3) % 4], 0f, centre.z + zs[(k + 3) % 4]);
                    var after = new Vector3(centre.x + xs[(k + 1) % 4], 0f, centre.z + zs[(k + 1) % 4]);
                    // Each corner is chamfered by 0.008 to 0.03 (0.02 for the cap), times the
                    // wear, and never less than 0.0005, so the two points of a corner stay apart
                    // even at wear 0. The cap's cut is also capped at 0.05.
                    float cut = Mathf.Max(0.0005f, Mathf.Lerp(0.008f, top ? 0.02f : 0.03f, block.CornerCut[k]) * wear);
                    if (top)
                    {
                        cut = Mathf.Min(cut, 0.05f);
                    }

                    var inDir = (corner - before).normalized;
                    var outDir = (after - corner).normalized;
                    // One point is set back along the incoming edge and one along the outgoing
                    // edge. Each takes that edge's outward normal, (dz, 0, −dx); for the edge
                    // running +z on the +x side this is +x.
                    rim.Add(corner - inDir * cut);
                    outward.Add(new Vector3(inDir.z, 0f, -inDir.x));
                    rim.Add(corner + outDir * cut);
                    outward.Add(new Vector3(outDir.z, 0f, -outDir.x));
                }
            }

            int count = rim.Count;
            // The end texture is spread across the end face. On a square block the half width
            // reaches 0.7 of the end's radius, so the cap's 0.3 half width maps to 0.7 of it. On a
            // round block the radius reaches the full end radius.
            float spanX = round ? Mathf.Max(size.x, size.z) * RoundTopReach : size.x * 0.5f / 0.7f;
            float spanZ = round ? Mathf.Max(size.x, size.z) * RoundTopReach : size.z * 0.5f / 0.7f;
            var topWear = new float[count];
            var bottomWear = new float[count];
            for (int k = 0; k < count; k++)
            {
                topWear[k] = Mathf.Lerp(leastWear, mostWear, block.TopWear[k]) * wear;
                bottomWear[k] = Mathf.Lerp(leastWear, mostWear, block.BottomWear[k]) * wear;
                if (top)
                {
                    // On the cap, each rim point's sinking is also capped at 0.009.
                    topWear[k] = Mathf.Min(topWear[k], 0.009f);
                    bottomWear[k] = Mathf.Min(bottomWear[k], 0.009f);
                }
            }

            var verts = new List<Vector3>();
            var normals = new List<Vector3>();
            var uv = new List<Vector2>();
            var tris = new List<int>();

            // The top and bottom are fans from a centre vertex. Their rim points are pulled inward
            // by that point's wear, and the bottom is wound the opposite way so it faces down.
            for (int cap = 0; cap < 2; cap++)
            {
                float y = cap == 0 ? high : low;
                var face = cap == 0 ? Vector3.up : Vector3.down;
                int middle = verts.Count;
                verts.Add(new Vector3(centre.x, y, centre.z));
                normals.Add(face);
                uv.Add(look.EndMiddle);
                for (int k = 0; k < count; k++)
                {
                    float sink = cap == 0 ? topWear[k] : bottomWear[k];
                    var point = new Vector3(rim[k].x, y, rim[k].z) - outward[k] * sink;
                    verts.Add(point);
                    normals.Add(face);
                    var offset = new Vector2((point.x - centre.x) / spanX, (point.z - centre.z) / spanZ);
                    uv.Add(look.EndMiddle + offset * look.EndRadius * 0.96f);
                }

                for (int k = 0; k < count; k++)
                {
                    int a = middle + 1 + k;
                    int b = middle + 1 + (k + 1) % count;
                    if (cap == 0)
                    {
                        tris.Add(middle);
                        tris.Add(b);
                        tris.Add(a);
                    }
                    else
                    {
                        tris.Add(middle);
                        tris.Add(a);
                        tris.Add(b);
                    }
                }
            }

            // The share of the bark picture used grows with the block's height over 0.8, between
            // 0.12 and 1. The 0.7-tall log uses 0.875 of the bark, and the 0.1-tall cap uses
            // 0.125.
            float barkRun = (look.UpIsV ? look.BarkHigh.y - look.BarkLow.y : look.BarkHigh.x - look.BarkLow.x) * Mathf.Clamp(size.y / 0.8f, 0.12f, 1f);
            float tall = high - low;
            for (int k = 0; k < count; k++)
            {
                int next = (k + 1) % count;
                var from = rim[k];
                var to = rim[next];
                Vector3 fromOut, toOut;
                if (round)
                {
                    fromOut = outward[k];
                    toOut = outward[next];
                }
                else
                {
                    // Each square face gets one flat outward normal for both its ends, so the
                    // faces stay sharp. Round blocks take smooth per-point normals.
                    fromOut = toOut = Vector3.Cross(to - from, Vector3.up).normalized * -1f;
                }

                // Each side segment is three bands: a bottom bevel from the sunk bottom edge up by
                // the bottom wear, the straight side, and a top bevel. The bevels' normals lean
                // down or up.
                for (int band = 0; band < 3; band++)
                {
                    int first = verts.Count;
                    for (int end = 0; end < 2; end++)
                    {
                        int at = end == 0 ? k : next;
                        var rimPoint = end == 0 ? from : to;
                        var side = end == 0 ? fromOut : toOut;
                        // On a round block the bark's width wraps once around the whole rim. On a
                        // square one each face shows the full width.
                        float around = round ? (float)(k + end) / count : end;
                        for (int level = 0; level < 2; level++)
                        {
                            int step = band + level;
                            float y;
                            Vector3 point;
                            if (step == 0)
                            {
                                y = low;
                                point = rimPoint - outward[at] * bottomWear[at];
                            }
                            else if (step == 3)
                            {
                                y = high;
                                point = rimPoint - outward[at] * topWear[at];
                            }
                            else
                            {
                                y = step == 1 ? low + bottomWear[at] : high - topWear[at];
                                point = rimPoint;
                            }

                            var normal = band == 0 ? (side + Vector3.down).normalized : band == 2 ? (side + Vector3.up).normalized : side;
                            verts.Add(new Vector3(point.x, y, point.z));
                            normals.Add(normal);
                            float acrossBark = look.UpIsV ? Mathf.Lerp(look.BarkLow.x, look.BarkHigh.x, around) : Mathf.Lerp(look.BarkLow.y, look.BarkHigh.y, around);
                            // The bark's top edge is at BarkHigh, and lower points go back along
                            // it in proportion to height, which keeps the grain from stretching on
                            // short blocks.
                            float alongBark = (look.UpIsV ? look.BarkHigh.y : look.BarkHigh.x) - barkRun * (1f - (y - low) / tall);
                            uv.Add(look.UpIsV ? new Vector2(acrossBark, alongBark) : new Vector2(alongBark, acrossBark));
                        }
                    }

                    // Each band's four vertices are end 0 low, end 0 high, end 1 low and end 1
                    // high, and they are joined into two triangles.
                    tris.Add(first);
                    tris.Add(first + 1);
                    tris.Add(first + 3);
                    tris.Add(first);
                    tris.Add(first + 3);
                    tris.Add(first + 2);
                }
            }

            // The mesh is cleared and refilled in place, so renderers already using a worn copy
            // pick up the new shape.
            mesh.Clear();
            mesh.SetVertices(verts);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
        }

        /// <summary>Stretches a mesh so its longest axis runs along <paramref name="along"/> and it fills the given box.</summary>
        private static void Fit(Transform part, Bounds mesh, Vector3 centre, Vector3 size, Vector3 along)
        {
            // The mesh's largest side is turned to run along `along`.
            int longest = 0;
            if (mesh.size.y > mesh.size[longest])
            {
                longest = 1;
            }

            if (mesh.size.z > mesh.size[longest])
            {
                longest = 2;
            }

            var axis = Vector3.zero;
            axis[longest] = 1f;
            var turn = Quaternion.FromToRotation(axis, along);
            var scale = Vector3.one;
            for (int i = 0; i < 3; i++)
            {
                var unit = Vector3.zero;
                unit[i] = 1f;
                var turned = turn * unit;
                // Each local axis is scaled to the part of the box it ends up lying along. For the
                // base bar (along right), a beam whose longest side is y gets its y scaled to 0.56
                // / the mesh's y size.
                float wanted = Mathf.Abs(turned.x) * size.x + Mathf.Abs(turned.y) * size.y + Mathf.Abs(turned.z) * size.z;
                scale[i] = mesh.size[i] > 0.0001f ? wanted / mesh.size[i] : 1f;
            }

            part.localRotation = turn;
            part.localScale = scale;
            // The part is moved so the centre of the mesh's turned and scaled bounds lands on the
            // block's centre.
            part.localPosition = centre - turn * Vector3.Scale(scale, mesh.center);
        }

        // -- helper types ------------------------------------------------------

        /// <summary>Materials made for one terminal alone, destroyed with it.</summary>
        private sealed class OwnMaterials : MonoBehaviour
        {
            private readonly List<Material> _own = new List<Material>();

            public void Own(params Material[] looks)
            {
                foreach (var look in looks)
                {
                    // Null and repeated materials are ignored, so each is destroyed only once.
                    if (look != null && !_own.Contains(look))
                    {
                        _own.Add(look);
                    }
                }
            }

            private void OnDestroy()
            {
                foreach (var look in _own)
                {
                    if (look != null)
                    {
                        Object.Destroy(look);
                    }
                }
            }
        }

        /// <summary>A mesh built a quad at a time, each facing away from a given inside point.</summary>
        private class Shape
        {
            public readonly List<Vector3> Points = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly List<int> Tris = new List<int>();

            public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 inside, Vector2 ua, Vector2 ub, Vector2 uc, Vector2 ud)
            {
                // The normal is taken from a, b and c. If these three nearly lie on a line, as
                // with a repeated corner, a, c and d are used instead.
                var normal = Vector3.Cross(b - a, c - a).normalized;
                if (normal.sqrMagnitude < 0.5f)
                {
                    normal = Vector3.Cross(c - a, d - a).normalized;
                }

                // When the normal points toward the inside point, it is reversed and the triangles
                // are wound the other way. All four corners share one flat normal.
                bool flip = Vector3.Dot(normal, (a + b + c + d) * 0.25f - inside) < 0f;
                if (flip)
                {
                    normal = -normal;
                }

                int first = Points.Count;
                Points.Add(a);
                Points.Add(b);
                Points.Add(c);
                Points.Add(d);
                Uvs.Add(ua);
                Uvs.Add(ub);
                Uvs.Add(uc);
                Uvs.Add(ud);
                for (int i = 0; i < 4; i++)
                {
                    Normals.Add(normal);
                }

                if (flip)
                {
                    Tris.Add(first);
                    Tris.Add(first + 2);
                    Tris.Add(first + 1);
                    Tris.Add(first);
                    Tris.Add(first + 3);
                    Tris.Add(first + 2);
                    return;
                }

                Tris.Add(first);
                Tris.Add(first + 1);
                Tris.Add(first + 2);
                Tris.Add(first);
                Tris.Add(first + 2);
                Tris.Add(first + 3);
            }

            public Mesh Done(string name)
            {
                var mesh = new Mesh { name = name };
                mesh.SetVertices(Points);
                mesh.SetNormals(Normals);
                mesh.SetUVs(0, Uvs);
                mesh.SetTriangles(Tris, 0);
                mesh.RecalculateTangents();
                mesh.RecalculateBounds();
                return mesh;
            }
        }

        /// <summary>
        /// A terminal's carvings: their own lit copies of the materials, and pushed slightly out from their
        /// tops as the camera moves away so they stay visible.
        /// </summary>
        private sealed class Carvings : MonoBehaviour
        {
            /// <summary>
            /// Each metre of camera distance pushes the carvings out 0.003, up to 0.12 from the
            /// surface in all, their own 0.01 included.
            /// </summary>
            private const float PerMetre = 0.003f;
            private const float MostOff = 0.12f;

            /// <summary>
            /// Carvings are grouped by their top. The carvings of top t are _carvings[_from[t]] up
            /// to just before _from[t + 1].
            /// </summary>
            private Transform[] _tops;
            private int[] _from;
            private Transform[] _carvings;
            private Vector3[] _base;
            private Vector3[] _step;
            private readonly List<Material> _own = new List<Material>();
            /// <summary>
            /// −1 is never a real offset, so the first LateUpdate always applies positions.
            /// </summary>
            private float _shown = -1f;

            private void Awake()
            {
                // Only the "emblem" and "emblem_rune" renderers present at Awake are collected.
                // Each shared material gets one copy for this terminal, so lighting one terminal
                // does not light the others.
                var copies = new Dictionary<Material, Material>();
                var byTop = new Dictionary<Transform, List<Transform>>();
                var tops = new List<Transform>();
                foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
                {
                    if (renderer.name != "emblem" && renderer.name != "emblem_rune")
                    {
                        continue;
                    }

                    if (renderer.sharedMaterial == null)
                    {
                        continue;
                    }

                    if (!copies.TryGetValue(renderer.sharedMaterial, out var lit))
                    {
                        lit = new Material(renderer.sharedMaterial) { name = renderer.sharedMaterial.name + "_lit" };
                        copies[renderer.sharedMaterial] = lit;
                    }

                    renderer.sharedMaterial = lit;
                    var parent = renderer.transform.parent;
                    if (!byTop.TryGetValue(parent, out var list))
                    {
                        byTop[parent] = list = new List<Transform>();
                        tops.Add(parent);
                    }
                    list.Add(renderer.transform);
                }

                _own.AddRange(copies.Values);

                var carvings = new List<Transform>();
                _tops = tops.ToArray();
                _from = new int[_tops.Length + 1];
                for (int i = 0; i < _tops.Length; i++)
                {
                    _from[i] = carvings.Count;
                    carvings.AddRange(byTop[_tops[i]]);
                }

                _from[_tops.Length] = carvings.Count;
                _carvings = carvings.ToArray();
                _base = new Vector3[_carvings.Length];
                _step = new Vector3[_carvings.Length];
                for (int i = 0; i < _carvings.Length; i++)
                {
                    _base[i] = _carvings[i].localPosition;
                    // The outward step is the carving's −forward, which points away from the top,
                    // given in its parent's space so it already includes that space's scale.
                    _step[i] = _carvings[i].parent.InverseTransformVector(-_carvings[i].forward);
                }
            }

            public void Light(Color ink, Color light)
            {
                // Only this terminal's copies are changed. Renderers still on the shared materials
                // are not.
                foreach (var look in _own)
                {
                    look.SetColor("_Color", ink);
                    look.SetColor("_EmissionColor", light);
                }
            }

            public void Refresh()
            {
                _shown = -1f;
            }

            private void LateUpdate()
            {
                var camera = Utils.GetMainCamera();
                if (camera == null)
                {
                    return;
                }

                // At 10 m the offset is 0.03 − 0.01 = 0.02. Below about 3.3 m it is 0, and from
                // about 40 m it stops at 0.11.
                float off = Mathf.Min(MostOff - CarvingProud, Mathf.Max(0f, Vector3.Distance(camera.transform.position, transform.position) * PerMetre - CarvingProud));
                // Changes under a millimetre are ignored, so the transforms are not rewritten
                // every frame.
                if (Mathf.Abs(off - _shown) < 0.001f)
                {
                    return;
                }

                _shown = off;
                for (int t = 0; t < _tops.Length; t++)
                {
                    // Hidden tops are skipped. Refresh then forces them to update when Show
                    // reveals them.
                    if (!_tops[t].gameObject.activeInHierarchy)
                    {
                        continue;
                    }

                    for (int i = _from[t]; i < _from[t + 1]; i++)
                    {
                        _carvings[i].localPosition = _base[i] + _step[i] * off;
                    }
                }
            }

            private void OnDestroy()
            {
                foreach (var look in _own)
                {
                    Object.Destroy(look);
                }
            }
        }

        /// <summary>One thing a player can pick for a slot.</summary>
        public class Choice
        {
            public string Id;
            public Func<string> Says;
            public string Gate;
            public string ItemName;
            public string Recipe;
            public float Size;
            /// <summary>
            /// A tint with alpha above 0 marks a colour choice: it is always offered and gets a
            /// swatch icon. Gate is a prefab whose knowledge unlocks the choice.
            /// </summary>
            public Color Tint;
            public string Icon;
            public bool OnEnd;
            public bool Level;

            public string Name
            {
                // Without a text function, the id is shown.
                get { return Says == null ? Id : Says(); }
            }

            public Choice(string id, Func<string> says, string gate, float size = 0f)
            {
                Id = id;
                Says = says;
                Gate = gate;
                Size = size;
            }
        }

        /// <summary>A kind of thing that can be placed on the stand, and how it is built.</summary>
        public class Slot
        {
            public string Key;
            public string Title;
            public string Default;
            /// <summary>
            /// List gives the slot's choices (cached by Once), and Build fills an item's "made"
            /// child. Start is the slot's rest point on the terminal, used as both its pivot
            /// position and its offset.
            /// </summary>
            public Func<List<Choice>> List;
            public Action<Slot, Transform, Choice, int> Build;
            public bool Always;
            public Vector3 Start;
        }

        /// <summary>One placed item: which slot and choice, and how it was moved, turned and sized.</summary>
        public class Placed
        {
            public string Slot;
            public string Id;
            public Vector3 Moved;
            public Vector3 Turned;
            /// <summary>
            /// The size defaults to 1, and CorePlace and the pivot scale multiply by it.
            /// </summary>
            public float Size = 1f;

            public Placed Copy()
            {
                return new Placed { Slot = Slot, Id = Id, Moved = Moved, Turned = Turned, Size = Size };
            }
        }

        /// <summary>What a terminal has standing on it now.</summary>
        public class Standing
        {
            /// <summary>
            /// Line is the last line built from. Kinds and Pivots are parallel lists, one "slot~id"
            /// and one pivot per placed item.
            /// </summary>
            public string Line;
            public readonly List<string> Kinds = new List<string>();
            public readonly List<Transform> Pivots = new List<Transform>();
            /// <summary>
            /// ApplyItems fills these through CorePlace, and they start at the unmoved holder's
            /// values.
            /// </summary>
            public Vector3 CoreRests = CoreAt;
            public float CoreSize = 1f;
        }

        private class LogLook
        {
            /// <summary>
            /// Every value is in the log texture's 0–1 space: the sawn end's middle and radius, and
            /// the box of the bark. UpIsV says the bark runs along v. Round says the log's profile
            /// has no square corners.
            /// </summary>
            public Vector2 EndMiddle;
            public float EndRadius;
            public Vector2 BarkLow;
            public Vector2 BarkHigh;
            public bool UpIsV;
            public bool Round;
        }

        private class SawnBlock
        {
            /// <summary>
            /// These are the fixed inputs that ShapeBlock rebuilds from. The random wear values are
            /// drawn once, so every rebuild differs only by the wear factor.
            /// </summary>
            public LogLook Look;
            public Vector3 Centre;
            public Vector3 Size;
            public bool Round;
            public bool IsTop;
            public float[] TopWear;
            public float[] BottomWear;
            public float[] CornerCut;
            public Mesh Mesh;
        }

        /// <summary>A terminal's worn copies of its sawn blocks.</summary>
        private class WornStand : MonoBehaviour
        {
            public float Wear = 1f;
            /// <summary>
            /// Each filter is mapped to its block and this terminal's own worn mesh. On destroy the
            /// copies are destroyed, and the shared meshes are left alone.
            /// </summary>
            public readonly Dictionary<MeshFilter, KeyValuePair<SawnBlock, Mesh>> Copies = new Dictionary<MeshFilter, KeyValuePair<SawnBlock, Mesh>>();

            private void OnDestroy()
            {
                foreach (var copy in Copies.Values)
                {
                    if (copy.Value != null)
                    {
                        Object.Destroy(copy.Value);
                    }
                }
            }
        }
    }
}
