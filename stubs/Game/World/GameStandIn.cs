// Stand-in for the game's start-up (GameStandIn): the singletons, the screen, the local player and the game's content as prefabs.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public static partial class GameStandIn
{
    public static GameObject PrefabHolder;
    public static GameObject Main;
    public static GameObject Gui;
    private static readonly Dictionary<Vector3, Mesh> Boxes = new Dictionary<Vector3, Mesh>();
    private static readonly Dictionary<Color, Material> Materials = new Dictionary<Color, Material>();

    // Everything the game has made by the time a plug-in's prefab hook runs; the host calls this once.
    public static void Start()
    {
        if (PrefabHolder != null) return;
        PrefabHolder = new GameObject("_GameStandInPrefabs");
        PrefabHolder.SetActive(false);

        Main = new GameObject("_GameMain");
        Main.AddComponent<ZNet>();
        Main.AddComponent<ZoneSystem>();
        Main.AddComponent<ZNetScene>();
        Main.AddComponent<ObjectDB>();
        Main.AddComponent<Game>();
        if (Localization.instance == null) new Localization();

        var camera = new GameObject("Main Camera") { tag = "MainCamera" };
        camera.AddComponent<Camera>();
        camera.transform.position = new Vector3(0f, 2.5f, -4f);
        camera.transform.LookAt(new Vector3(0f, 1f, 0f));

        MakeContent();
        MakeGui();

        var player = new GameObject("Player");
        player.layer = LayerMask.NameToLayer("character");
        player.transform.position = Vector3.zero;
        player.AddComponent<ZNetView>();
        var capsule = player.AddComponent<CapsuleCollider>();
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        // The local player here is a bare object with a capsule collider, not the game's player
        // prefab with its body, animation and physics.
        Player.m_localPlayer = player.AddComponent<Player>();
    }

    private static void MakeGui()
    {
        Gui = new GameObject("GUI", typeof(RectTransform));
        Gui.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        Stretched("Hud").AddComponent<Hud>();
        Stretched("MessageHud").AddComponent<MessageHud>();
        Stretched("HotkeyBar").AddComponent<HotkeyBar>();

        var tip = UiPrefab("InventoryTooltip", new Vector2(260f, 140f));
        tip.AddComponent<Image>().color = new Color(0.1f, 0.08f, 0.05f, 0.95f);
        GuiKit.Label("Topic", tip.transform, new Vector2(0.5f, 1f), new Vector2(0f, -16f), new Vector2(240f, 28f), "", 18);
        GuiKit.Label("Text", tip.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -14f), new Vector2(240f, 100f), "", 14);

        var element = UiPrefab("InventoryElement", new Vector2(64f, 64f));
        element.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.5f);
        var slot = element.AddComponent<InventoryElement>();
        slot.m_icon = GuiKit.Image("icon", element.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(56f, 56f), Color.white);
        slot.m_icon.raycastTarget = false;
        slot.m_amount = GuiKit.Label("amount", element.transform, new Vector2(0.5f, 0f), new Vector2(0f, 10f), new Vector2(60f, 18f), "", 14);
        slot.m_quality = GuiKit.Label("quality", element.transform, new Vector2(1f, 1f), new Vector2(-8f, -8f), new Vector2(16f, 16f), "", 12);
        slot.m_equiped = GuiKit.Image("equiped", element.transform, new Vector2(0f, 1f), new Vector2(8f, -8f), new Vector2(12f, 12f), Color.blue);
        slot.m_equiped.raycastTarget = false;
        slot.m_tooltip = element.AddComponent<UITooltip>();
        slot.m_tooltip.m_tooltipPrefab = tip;

        // Built switched off so InventoryGui and SplitDialog wake only once their parts are in place.
        var root = Stretched("InventoryGui");
        root.SetActive(false);
        var gui = root.AddComponent<InventoryGui>();
        gui.m_player = GuiKit.Panel("Player", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, -200f), new Vector2(580f, 300f));
        gui.m_playerGrid = Grid(gui.m_player, element);
        gui.m_container = GuiKit.Panel("Container", root.transform, new Vector2(0.5f, 0.5f), new Vector2(0f, 180f), new Vector2(580f, 300f));
        gui.m_containerGrid = Grid(gui.m_container, element);
        gui.m_crafting = GuiKit.Panel("Crafting", root.transform, new Vector2(0.5f, 0.5f), new Vector2(-560f, 0f), new Vector2(400f, 500f));
        gui.m_recipeName = GuiKit.Label("RecipeName", gui.m_crafting.transform, new Vector2(0.5f, 1f), new Vector2(0f, -30f), new Vector2(380f, 30f), "", 20);
        gui.m_recipeRequirementList = new Transform[4];
        for (int i = 0; i < 4; i++)
        {
            var row = GuiKit.Rect("res_" + i, gui.m_crafting.transform, new Vector2(0.5f, 1f), new Vector2(0f, -90f - i * 60f), new Vector2(380f, 56f));
            GuiKit.Image("res_icon", row, new Vector2(0f, 0.5f), new Vector2(30f, 0f), new Vector2(48f, 48f), Color.white);
            GuiKit.Label("res_name", row, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200f, 24f), "", 16);
            GuiKit.Label("res_amount", row, new Vector2(1f, 0.5f), new Vector2(-40f, 0f), new Vector2(70f, 24f), "", 16);
            gui.m_recipeRequirementList[i] = row;
        }
        gui.m_craftButton = GuiKit.Button("Craft", gui.m_crafting.transform, new Vector2(0.5f, 0f), new Vector2(0f, 40f), new Vector2(160f, 44f), "Craft");

        var split = GuiKit.Rect("SplitDialog", root.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1920f, 1080f)).gameObject;
        split.SetActive(false);
        var panel = GuiKit.Panel("panel", split.transform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(360f, 220f)).transform;
        var dialog = split.AddComponent<SplitDialog>();
        dialog.m_splitIcon = GuiKit.Image("icon", panel, new Vector2(0f, 1f), new Vector2(40f, -40f), new Vector2(48f, 48f), Color.white);
        dialog.m_splitName = GuiKit.Label("name", panel, new Vector2(0.5f, 1f), new Vector2(30f, -40f), new Vector2(240f, 30f), "", 18);
        dialog.m_splitSlider = GuiKit.Slider("Slider", panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(300f, 20f));
        dialog.m_splitAmount = GuiKit.Label("amount", panel, new Vector2(0.5f, 0.5f), new Vector2(0f, -30f), new Vector2(120f, 24f), "", 16);
        dialog.m_splitOkButton = GuiKit.Button("ok", panel, new Vector2(0.5f, 0f), new Vector2(-70f, 34f), new Vector2(120f, 40f), "OK");
        dialog.m_splitCancelButton = GuiKit.Button("cancel", panel, new Vector2(0.5f, 0f), new Vector2(70f, 34f), new Vector2(120f, 40f), "Cancel");
        gui.m_splitDialog = dialog;
        root.SetActive(true);

        Stretched("Menu").AddComponent<Menu>();
    }

    private static GameObject Stretched(string name)
    {
        var rt = GuiKit.Rect(name, Gui.transform, new Vector2(0.5f, 0.5f), Vector2.zero, Vector2.zero);
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        return rt.gameObject;
    }

    private static GameObject UiPrefab(string name, Vector2 size)
    {
        var rt = GuiKit.Rect(name, PrefabHolder.transform, new Vector2(0.5f, 0.5f), Vector2.zero, size);
        rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        return rt.gameObject;
    }

    private static InventoryGrid Grid(GameObject panel, GameObject element)
    {
        var grid = panel.AddComponent<InventoryGrid>();
        grid.m_elementPrefab = element;
        grid.m_gridRoot = GuiKit.Rect("Grid", panel.transform, new Vector2(0f, 1f), new Vector2(10f, -10f), new Vector2(560f, 280f));
        grid.m_gridRoot.pivot = new Vector2(0f, 1f);
        return grid;
    }

    // A box mesh of the given size with corners, facings and picture positions, made once per size.
    public static Mesh Box(Vector3 size)
    {
        if (Boxes.TryGetValue(size, out var made)) return made;
        var h = size * 0.5f;
        var verts = new List<Vector3>();
        var normals = new List<Vector3>();
        var uvs = new List<Vector2>();
        var tris = new List<int>();
        Vector3[] faces = { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back };
        foreach (var n in faces)
        {
            var u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.Cross(Vector3.up, n);
            var v = Vector3.Cross(n, u);
            int b = verts.Count;
            for (int c = 0; c < 4; c++)
            {
                float su = c == 1 || c == 2 ? 1f : -1f, sv = c >= 2 ? 1f : -1f;
                verts.Add(Vector3.Scale(n + u * su + v * sv, h));
                normals.Add(n);
                uvs.Add(new Vector2((su + 1f) * 0.5f, (sv + 1f) * 0.5f));
            }
            tris.AddRange(new[] { b, b + 2, b + 1, b, b + 3, b + 2 });
        }
        var mesh = new Mesh { name = "box_" + size.x + "x" + size.y + "x" + size.z };
        mesh.SetVertices(verts);
        mesh.SetNormals(normals);
        mesh.SetUVs(0, uvs);
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateBounds();
        return Boxes[size] = mesh;
    }

    public static Material Material(Color colour)
    {
        if (Materials.TryGetValue(colour, out var made)) return made;
        var texture = new Texture2D(4, 4);
        var pixels = new Color[16];
        for (int i = 0; i < 16; i++) pixels[i] = colour;
        texture.SetPixels(pixels);
        texture.Apply();
        // Unity's Standard shader is used for every colour, where the game draws its pieces and
        // items with its own shaders.
        return Materials[colour] = new Material(Shader.Find("Standard")) { name = "mat_" + ColorUtility.ToHtmlStringRGB(colour), color = colour, mainTexture = texture };
    }

    // A part at the path under the root ("New/log (1)" makes New, then log (1)), drawn as a box.
    public static GameObject Model(GameObject root, string path, Vector3 size, Color colour, Vector3 at = default)
    {
        var parent = root.transform;
        foreach (var part in path.Split('/'))
        {
            var next = parent.Find(part);
            if (next == null)
            {
                next = new GameObject(part).transform;
                next.SetParent(parent, false);
                next.gameObject.layer = root.layer;
            }
            parent = next;
        }
        parent.localPosition = at;
        parent.gameObject.AddComponent<MeshFilter>().sharedMesh = Box(size);
        parent.gameObject.AddComponent<MeshRenderer>().sharedMaterial = Material(colour);
        return parent.gameObject;
    }

    public static Sprite Icon(Color colour)
    {
        var texture = new Texture2D(32, 32);
        var pixels = new Color[32 * 32];
        for (int i = 0; i < pixels.Length; i++)
        {
            int x = i % 32, y = i / 32;
            bool edge = x < 3 || y < 3 || x > 28 || y > 28;
            pixels[i] = edge ? new Color(0f, 0f, 0f, 0f) : colour;
        }
        texture.SetPixels(pixels);
        texture.Apply();
        return Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f);
    }
}
