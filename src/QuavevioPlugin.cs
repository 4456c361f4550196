/*
 * The plugin's entry point. Awake binds the settings and applies the Harmony hooks, and it defers
 * building the two terminal pieces until Jotunn reports that the vanilla prefabs exist.
 * AddTerminal clones the artisan table and removes its crafting station. It hands the clone to
 * Stand for its look and build-menu picture, then adds a StorageTerminal component and registers
 * the piece. Each frame, Update drives three tickers in a fixed order. The static config entries
 * and Log are shared with the rest of the assembly, so they must be set before any of it reads
 * them.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Niflheim.Cores;
using UnityEngine;

namespace QUAVEVIO
{
    /// <summary>
    /// Needs Jotunn and niflheim.cores loaded first and refuses to load beside the two listed
    /// plugins. Jotunn's network check requires every client to run this mod with the same major
    /// and minor version.
    /// </summary>
    [BepInPlugin(Guid, "QUAVEVIO", Version)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("niflheim.cores")]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    [BepInIncompatibility("georo.vss")]
    [BepInIncompatibility("niflheim.vssstorehousebridge")]
    public class QUAVEVIOPlugin : BaseUnityPlugin
    {
        public const string Guid = "niflheim.quavevio";
        public const string Version = "0.1.2";

        internal static ManualLogSource Log;
        /// <summary>
        /// Seven radius ceilings, one per core tier from surtling at index 0 to frost at index 6,
        /// filled in BindConfig.
        /// </summary>
        internal static readonly ConfigEntry<float>[] Caps = new ConfigEntry<float>[7];
        internal static ConfigEntry<float> LineSpeed;
        internal static ConfigEntry<float> MinRadius;
        internal static ConfigEntry<bool> RespectWards;
        internal static ConfigEntry<bool> RespectPrivateChests;
        internal static ConfigEntry<bool> CraftFromNetwork;
        internal static ConfigEntry<bool> ReadingTest;

        // Whether the terminal windows show their tutorial boxes.
        internal static ConfigEntry<bool> ShowTips;

        // Read off the Darkroom plugin when it is installed; looked up once it is found.
        private static FieldInfo _darkroomActive;
        private static FieldInfo _darkroomTools;

        /// <summary>
        /// The reflection lookup repeats on each read until the plugin with GUID niflheim.darkroom
        /// is found with an Active field. After that the cached fields are read directly.
        /// </summary>
        internal static bool DevTools
        {
            get
            {
                PluginInfo info;
                if (_darkroomActive == null && Chainloader.PluginInfos.TryGetValue("niflheim.darkroom", out info) && info.Instance != null)
                {
                    BindingFlags flags = BindingFlags.Static | BindingFlags.Public;
                    _darkroomActive = info.Instance.GetType().GetField("Active", flags);
                    _darkroomTools = info.Instance.GetType().GetField("DevTools", flags);
                }

                // True only while that plugin's static Active field is true and, if it also has a
                // DevTools field, that field is true as well. Without the plugin, this is false.
                return _darkroomActive != null
                    && (bool)_darkroomActive.GetValue(null)
                    && (_darkroomTools == null || (bool)_darkroomTools.GetValue(null));
            }
        }

        // The appearance of the core socketed into a terminal. User settings rather than admin
        // ones: they are taste.
        internal static ConfigEntry<float> CoreHeight;
        internal static ConfigEntry<float> CoreScale;
        internal static ConfigEntry<float> CoreGlow;

        // How much light a terminal's window throws onto the wood of its own frame, in the
        // colour of the socketed core; 0 for none.
        internal static ConfigEntry<float> FrameLight;

        // How many rows of the player's inventory a terminal window shows at once.
        internal static ConfigEntry<int> BagRows;

        // Whether the unticked containers are left out of a terminal's container lists.
        internal static ConfigEntry<bool> HideUnticked;

        /// <summary>
        /// Log is assigned first because Words.Load receives it and the later steps log through it.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            VeltaVex.Words.Load(Log);
            // A delegate, so Pad.Active is read each time the wording asks rather than once at
            // load.
            VeltaVex.Words.PadWording = () => VeltaVex.Pad.Active;
            VeltaVex.Words.PadNames = VeltaVex.Pad.Named;
            CoreInfo.AddUse("$quavevio_piece_storage");
            CoreInfo.AddUse("$quavevio_piece_automation");
            BindConfig();
            ApplyPatches();
            // Both pieces are cloned from the artisan table, so they are registered once the
            // vanilla prefabs exist.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterContent;
            Log.LogInfo("QUAVEVIO " + Version + " loaded");
        }

        /// <summary>
        /// Runs once per frame, and the three tickers run in this order every frame.
        /// </summary>
        private void Update()
        {
            Handoff.Tick();
            Automation.Tick();
            PrefabDump.Tick();
        }

        /// <summary>
        /// Each class carrying [HarmonyPatch] is patched on its own, so one broken hook is logged
        /// and skipped while the others still apply.
        /// </summary>
        private void ApplyPatches()
        {
            Harmony harmony = new Harmony(Guid);
            foreach (Type type in typeof(QUAVEVIOPlugin).Assembly.GetTypes())
            {
                // Only attributes declared on the class itself count, because inherit is false.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0)
                {
                    // A hook that names a member the game no longer has throws here, and
                    // Harmony throws opaquely. Say which hook it was.
                    try
                    {
                        harmony.CreateClassProcessor(type).Patch();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError("hook " + type.Name + " failed and is disabled: " + ex.Message);
                    }
                }
            }
        }

        private void BindConfig()
        {
            // The cores here mean seven tiers, surtling through frost.
            LineSpeed = Admin("Automation", "LineSpeed", 1f, 0.1f, 20f,
                "Multiplies how many items per second an automation terminal feeds into its machines. " +
                "At 1 the cores move 2, 4, 6, 8, 12, 16 and 24 items per second from surtling up to frost.");
            // The defaults climb by 5 from 5 to 35 across the tiers. Every cap is clamped to the
            // range 1 to 64.
            Caps[0] = Admin("Radius", "CapL1Surtling", 5f, 1f, 64f, "Maximum radius a surtling core can be dialed up to. This is a ceiling, not the radius; each terminal has its own slider under it.");
            Caps[1] = Admin("Radius", "CapL2Guck", 10f, 1f, 64f, "Maximum radius a guck core can be dialed up to.");
            Caps[2] = Admin("Radius", "CapL3Rime", 15f, 1f, 64f, "Maximum radius a rime core can be dialed up to.");
            Caps[3] = Admin("Radius", "CapL4Tar", 20f, 1f, 64f, "Maximum radius a tar core can be dialed up to.");
            Caps[4] = Admin("Radius", "CapL5Black", 25f, 1f, 64f, "Maximum radius a black core can be dialed up to.");
            Caps[5] = Admin("Radius", "CapL6Molten", 30f, 1f, 64f, "Maximum radius a molten core can be dialed up to.");
            Caps[6] = Admin("Radius", "CapL7Frost", 35f, 1f, 64f, "Maximum radius a frost core can be dialed up to. Frostcore comes from the Winding Tunnels in the Deep North.");
            MinRadius = Admin("Radius", "MinRadius", 2f, 0f, 16f, "Lowest a terminal's slider can go. A cap set below this wins, so lowering a cap is never overridden by the floor.");
            RespectWards = Admin("Access", "RespectWards", true, "Skip containers inside a ward you do not have access to, and keep players out of a terminal inside a ward they do not have access to. Off makes the terminal reach through other people's wards and lets anyone use any terminal.");
            RespectPrivateChests = Admin("Access", "RespectPrivateChests", true, "Skip personal and private chests belonging to other players.");
            ReadingTest = Admin("Terminal", "ReadingTest", true,
                "After three ordinary cores in a row are offered to a terminal, cover its window with a plain statement of why that does not work and ask the player whether they are ready to read. Yes carries on. No blows the terminal up, when the player has access to it under the ward rules; what it was built from drops. Turn off to have the terminal only refuse, as many times as it is asked.");
            CraftFromNetwork = Admin("Crafting", "CraftFromNetwork", true, "Building and crafting use items from the containers in reach while you stand inside a powered terminal's reach. Your own inventory is always spent first.");

            // A user setting: how much of the inventory the window shows.
            BagRows = Config.Bind("Window", "InventoryRows", 5,
                new ConfigDescription(
                    "How many rows of your inventory the terminal window shows. An inventory with more " +
                    "rows (ExtraSlots and the like) scrolls the rest into view: the mouse wheel over it, " +
                    "its scrollbar, or a controller pressed past the last row. At least 3, the height of " +
                    "the three buttons beside it. Takes effect the next time a terminal is opened. Local only.",
                    new AcceptableValueRange<int>(3, 10)));

            // Visual only, local and not synced.
            FrameLight = Config.Bind("Appearance", "FrameLightStrength", 1f,
                    new ConfigDescription("How strongly the grain of the terminal window's frame is lit in the colour of the socketed core. 0 is no light at all. Also a slider in the terminal's Settings. Local only.",
                        new AcceptableValueRange<float>(0f, 1f)));
            CoreHeight = Config.Bind("Appearance", "CoreHeight", 1.05f,
                    new ConfigDescription("How high above the terminal the socketed core floats. Local only.",
                        new AcceptableValueRange<float>(0f, 3f)));
            CoreScale = Config.Bind("Appearance", "CoreScale", 1f,
                    new ConfigDescription("Size of the socketed core on the terminal. Local only.",
                        new AcceptableValueRange<float>(0.1f, 4f)));
            ShowTips = Config.Bind("Tutorials", "ShowTutorials", true,
                "Show the tutorial boxes in the terminal windows. Also a button in the terminal's Settings, and a tutorial's Don't show again turns it off.");
            HideUnticked = Config.Bind("Window", "HideUntickedChests", false,
                "Leave the unticked containers out of a terminal's container lists. Also a button in those lists. Local only.");

            // How bright, as a multiple of the core item's own light.
            CoreGlow = Config.Bind("Appearance", "CoreGlow", 1.2f,
                new ConfigDescription("How much light the socketed core throws, as a multiple of the core item's own. 1 matches the item exactly. Local only.",
                    new AcceptableValueRange<float>(0f, 6f)));
        }

        /// <summary>
        /// Configuration bound as admin only.
        /// </summary>
        private ConfigEntry<float> Admin(string section, string key, float value, float min, float max, string desc)
        {
            // The range is enforced by BepInEx on the entry, and IsAdminOnly marks the entry for
            // Jotunn's admin-only config handling.
            return Config.Bind(section, key, value,
                new ConfigDescription(desc, new AcceptableValueRange<float>(min, max), new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Booleans take no range, so the acceptable-value argument is null.
        /// </summary>
        private ConfigEntry<bool> Admin(string section, string key, bool value, string desc)
        {
            return Config.Bind(section, key, value,
                new ConfigDescription(desc, null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        /// <summary>
        /// Unsubscribes itself after one run, so a later firing of the event does not register the
        /// terminals a second time.
        /// </summary>
        private void RegisterContent()
        {
            AddTerminal("piece_quavevio_terminal", "Storage Terminal");
            AddTerminal("piece_quavevio_automation", "Automation Terminal");
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterContent;
        }

        /// <summary>
        /// Badges a build-menu picture with the terminal's emblem in its bottom right corner,
        /// ringed with a dark edge. A picture that cannot be read is returned as it is.
        /// </summary>
        private static Sprite Badged(Sprite icon, bool automation)
        {
            // GetPixels needs a CPU-readable texture, so an icon without one is passed through
            // untouched rather than badged.
            if (icon == null || icon.texture == null || !icon.texture.isReadable)
            {
                return icon;
            }

            Texture2D source = icon.texture;
            int w = source.width;
            int h = source.height;
            // GetPixels returns rows from the bottom up, so oy counts from the bottom edge and the
            // badge lands in the bottom-right corner.
            Color[] pixels = source.GetPixels();

            Texture2D emblem = Stand.EmblemPicture(automation);
            // For a 64 by 64 icon, size is round(26.88) = 27, ox is 64 - 27 - round(1.28) = 36,
            // and oy is round(1.28) = 1. The badge therefore covers x 36 to 62 and y 1 to 27.
            int size = Mathf.RoundToInt(Mathf.Min(w, h) * 0.42f);
            int ox = w - size - Mathf.RoundToInt(w * 0.02f);
            int oy = Mathf.RoundToInt(h * 0.02f);
            Color ink = new Color(0.95f, 0.88f, 0.7f);
            Color shade = new Color(0.08f, 0.05f, 0.03f);

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = (x + 0.5f) / size;
                    float v = (y + 0.5f) / size;
                    // The emblem is sampled by UV, so its own resolution does not have to match
                    // the badge size.
                    float mark = emblem.GetPixelBilinear(u, v).a;
                    // The dark edge is the mark dilated outwards, sampled on a ring of fixed
                    // width around each pixel.
                    float outline = 0f;
                    // Eight samples at 45 degree steps, 0.035 UV from the pixel, give roughly a
                    // 3.5 percent wide rim. Taking their maximum alpha grows the mark outwards.
                    for (int k = 0; k < 8; k++)
                    {
                        float angle = k * Mathf.PI / 4f;
                        outline = Mathf.Max(outline, emblem.GetPixelBilinear(u + Mathf.Cos(angle) * 0.035f, v + Mathf.Sin(angle) * 0.035f).a);
                    }

                    int i = (oy + y) * w + ox + x;
                    Color p = pixels[i];
                    // The dark edge goes down first and the light mark over it, so the mark stays
                    // on top and the rim only shows around it. Alpha takes the maximum, so the
                    // badge also shows over transparent parts of the icon.
                    Color b = Color.Lerp(p, shade, outline);
                    b.a = Mathf.Max(p.a, outline);
                    Color c = Color.Lerp(b, ink, mark);
                    c.a = Mathf.Max(b.a, mark);
                    pixels[i] = c;
                }
            }

            // A fresh texture without mipmaps, so the source icon's texture is left unchanged.
            // Apply(false) uploads the edited pixels without generating mipmaps.
            Texture2D badged = new Texture2D(w, h, TextureFormat.RGBA32, false);
            badged.SetPixels(pixels);
            badged.Apply(false);
            badged.name = automation ? "quavevio_icon_automation" : "quavevio_icon_storage";
            // Keeps the source sprite's pixels-per-unit and uses a centred pivot.
            return Sprite.Create(badged, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f), icon.pixelsPerUnit);
        }

        /// <summary>
        /// The build-menu picture of a terminal: the stand rendered isometrically by Jotunn's
        /// RenderManager, then badged with the terminal's emblem. On failure the piece keeps
        /// the picture it was cloned with.
        /// </summary>
        private static void StandIcon(GameObject go, GameObject shown, string name, bool automation)
        {
            // Any failure in rendering or badging is caught here, so registration of the piece
            // carries on with its cloned picture.
            try
            {
                if (shown == null)
                {
                    return;
                }

                // UseCache is false, so the picture is rendered fresh rather than taken from
                // Jotunn's render cache.
                RenderManager.RenderRequest request = new RenderManager.RenderRequest(shown)
                {
                    Rotation = RenderManager.IsometricRotation,
                    FieldOfView = 20f,
                    DistanceMultiplier = 1.1f,
                    UseCache = false
                };
                // Badged passes a null or unreadable render straight back, so a null here falls to
                // the warning branch.
                Sprite icon = Badged(RenderManager.Instance.Render(request), automation);
                Piece piece = go.GetComponent<Piece>();
                if (icon != null && piece != null)
                {
                    piece.m_icon = icon;
                    Log.LogInfo("stand: build menu picture drawn for " + name);
                }
                else
                {
                    Log.LogWarning("stand: no build menu picture for " + name + "; it keeps the one it was cloned with");
                }
            }
            catch (Exception ex)
            {
                Log.LogWarning("stand: could not draw the build menu picture for " + name + ", " + ex.Message);
            }
        }

        /// <summary>
        /// Called once per terminal from RegisterContent. Whether the piece is the automation kind
        /// is decided only by comparing the prefab name with StorageTerminal.AutomationPrefab.
        /// </summary>
        private void AddTerminal(string prefab, string name)
        {
            bool automation = prefab == StorageTerminal.AutomationPrefab;
            // Each requirement costs 5, does not scale with piece level, and is marked as
            // recovered when the piece is removed.
            CustomPiece piece = new CustomPiece(prefab, "piece_artisanstation", new PieceConfig
            {
                Name = automation ? "$quavevio_piece_automation" : "$quavevio_piece_storage",
                Description = automation ? "$quavevio_piece_automation_desc" : "$quavevio_piece_storage_desc",
                PieceTable = PieceTables.Hammer,
                Category = "Crafting",
                CraftingStation = CraftingStations.Workbench,
                Requirements = new[]
                {
                    new RequirementConfig("RoundLog", 5, 0, true),
                    new RequirementConfig("FineWood", 5, 0, true)
                }
            });

            GameObject go = piece.PiecePrefab;
            if (go == null)
            {
                Log.LogError("Could not clone piece_artisanstation; " + name + " not registered");
                return;
            }

            // Removed at once, because a deferred Destroy would leave the station on the prefab
            // while it is still being set up and registered. Without this, the clone would still
            // work as an artisan table.
            CraftingStation station = go.GetComponentInChildren<CraftingStation>();
            if (station != null)
            {
                UnityEngine.Object.DestroyImmediate(station);
            }

            // The stand, which is what the piece is now.
            GameObject shown = Stand.Apply(go);
            // When Stand.Apply returns null, the emblem, picture and debris steps are all skipped
            // and the clone keeps its original look.
            if (shown != null)
            {
                Stand.Emblems(go, automation);
                StandIcon(go, shown, name, automation);
                Stand.Debris(go, shown);
            }

            // The clone's effect areas describe the source piece's function, not the
            // terminal's. Those without a collider of their own are removed.
            foreach (EffectArea area in go.GetComponentsInChildren<EffectArea>(true))
            {
                // Effect areas that have a collider on their own object are kept, and only the
                // others are destroyed.
                if (area.GetComponent<Collider>() == null)
                {
                    UnityEngine.Object.DestroyImmediate(area);
                }
            }

            // The check avoids adding a second StorageTerminal if the clone already carries one.
            if (go.GetComponent<StorageTerminal>() == null)
            {
                go.AddComponent<StorageTerminal>();
            }

            // Registration comes last, after every change above has been made to the prefab.
            PieceManager.Instance.AddPiece(piece);
        }
    }
}
