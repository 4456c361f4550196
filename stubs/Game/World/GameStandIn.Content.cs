// Stand-in for the game's content (GameStandIn): items, pieces, stations, decor and recipes made as prefabs under PrefabHolder.
using System.Collections.Generic;
using UnityEngine;
using Type = ItemDrop.ItemData.ItemType;

public static partial class GameStandIn
{
    private static readonly Color WoodBrown = new Color(0.45f, 0.3f, 0.16f);

    // The decor the plug-in's stand can show, each a plain object with one box part.
    private static readonly string[] Decor =
    {
        "Candle_resin", "piece_jackoturnip", "piece_hoodedlantern", "piece_snowlantern", "piece_Lavalantern", "piece_dvergr_lantern_pole",
        "piece_brazierfloor01", "piece_brazierfloor02", "Skull1", "Skull2", "treasure_stack", "treasure_pile",
        "piece_chair", "piece_chair02", "piece_chair03", "piece_bench01", "piece_logbench01", "piece_table", "piece_table_round",
        "piece_throne01", "piece_throne02", "piece_blackmarble_throne", "piece_chair_runed", "piece_table_runed_small", "piece_chest",
        "piece_chest_blackmetal", "piece_chest_barrel", "forge", "piece_cauldron", "piece_stonecutter", "fermenter",
        "piece_cartographytable", "bed", "piece_bed02", "piece_bathtub", "piece_pot1", "piece_pot2", "piece_pot3", "piece_gift1",
        "piece_gift2", "piece_gift3", "piece_xmastree", "piece_maypole", "ArmorStand", "portal_wood", "windmill", "piece_beehive",
        "rug_deer", "rug_wolf", "rug_fur", "rug_hare", "rug_moose", "rug_seal", "rug_Bjorn", "rug_asksvin", "rug_straw",
    };

    private static readonly string[] Lit = { "Candle_resin", "piece_jackoturnip", "piece_hoodedlantern", "piece_snowlantern", "piece_Lavalantern", "piece_dvergr_lantern_pole", "piece_brazierfloor01", "piece_brazierfloor02" };

    // The woods the stand is sawn from: prefab, the path of its beam, and the beam's size.
    private static readonly (string prefab, string path, Vector3 size)[] Beams =
    {
        ("wood_beam_1", "New", new Vector3(2f, 0.2f, 0.2f)), ("wood_pole_log", "New/log (1)", new Vector3(0.3f, 2f, 0.3f)),
        ("darkwood_pole", "New/default", new Vector3(0.2f, 2f, 0.2f)), ("dvergrprops_wood_beam", "New/High", new Vector3(2f, 0.25f, 0.25f)),
        ("ashwood_beam_1m", "New/default", new Vector3(1f, 0.2f, 0.2f)), ("stave_pole_2m", "New/default", new Vector3(0.2f, 2f, 0.2f)),
    };

    private static void MakeContent()
    {
        // The game's messages and labels that the stand-ins show.
        string[] words =
        {
            "msg_newitem", "New item", "msg_added", "Added", "msg_missingrequirement", "Missing requirements", "msg_missingstation", "Requires a crafting station",
            "msg_privatezone", "Private zone", "msg_noroom", "No room", "msg_crafted", "Crafted", "msg_itsfull", "It's full", "msg_cantaddmore", "Can't add more",
            "msg_cantopen", "Can't open", "msg_inuse", "In use", "msg_isfull", "Is full", "msg_nomore", "No more", "msg_itemworldlevel", "From a lower world",
            "piece_guardstone_active", "Active", "piece_guardstone_inactive", "Inactive", "piece_guardstone_activate", "Activate",
            "piece_guardstone_deactivate", "Deactivate", "piece_guardstone_add", "Add me", "piece_guardstone_remove", "Remove me", "tool_cart", "Cart",
            "item_crafter", "Crafter", "item_quality", "Quality", "item_durability", "Durability", "item_food_health", "Health",
            "item_food_duration", "Duration", "item_weight", "Weight", "item_stack", "Stack", "piece_container_open", "Open",
            "piece_container_empty", "Empty", "piece_noaccess", "You have no access", "inventory_pickup", "Pick up", "piece_use", "Use",
        };
        for (int i = 0; i < words.Length; i += 2) Word(words[i], words[i + 1]);

        Item("SurtlingCore", "Surtling core", Type.Material, 20, 1f, new Color(1f, 0.45f, 0.1f));
        string[] tiers = { "Surtling", "Guck", "Rime", "Tar", "Black", "Molten", "Frost" };
        Color[] tints = { new Color(1f, 0.42f, 0.08f), new Color(0.42f, 0.78f, 0.18f), new Color(0.62f, 0.88f, 1f), new Color(0.42f, 0.3f, 0.2f), new Color(0.5f, 0.22f, 0.85f), new Color(1f, 0.16f, 0.05f), new Color(0.2f, 0.48f, 1f) };
        // The first tier is named apart from the game's own surtling core it is made from.
        for (int i = 0; i < tiers.Length; i++) Item("Core" + tiers[i], i == 0 ? "Kindled surtling core" : tiers[i] + " core", Type.Material, 10, 1f, tints[i]);
        Item("CopperOre", "Copper ore", Type.Material, 30, 10f, new Color(0.6f, 0.4f, 0.3f));
        Item("Copper", "Copper", Type.Material, 50, 8f, new Color(0.85f, 0.5f, 0.25f));
        Item("TinOre", "Tin ore", Type.Material, 30, 10f, new Color(0.55f, 0.55f, 0.5f));
        Item("Tin", "Tin", Type.Material, 50, 8f, new Color(0.8f, 0.8f, 0.78f));
        Item("Coal", "Coal", Type.Material, 50, 2f, new Color(0.1f, 0.1f, 0.1f));
        Item("Wood", "Wood", Type.Material, 50, 2f, WoodBrown);
        Item("FineWood", "Fine wood", Type.Material, 50, 2f, new Color(0.7f, 0.5f, 0.3f));
        Item("RoundLog", "Core wood", Type.Material, 50, 2f, new Color(0.5f, 0.35f, 0.2f));
        Item("Stone", "Stone", Type.Material, 50, 2f, new Color(0.5f, 0.5f, 0.5f));
        Item("Resin", "Resin", Type.Material, 50, 0.3f, new Color(0.9f, 0.6f, 0.1f));
        Item("Flint", "Flint", Type.Material, 50, 1f, new Color(0.3f, 0.3f, 0.35f));
        Item("Tar", "Tar", Type.Material, 50, 1f, new Color(0.05f, 0.05f, 0.05f));
        Item("YggdrasilWood", "Yggdrasil wood", Type.Material, 50, 2f, new Color(0.6f, 0.7f, 0.9f));
        Item("Blackwood", "Blackwood", Type.Material, 50, 2f, new Color(0.2f, 0.15f, 0.12f));
        Item("Frostwood", "Frostwood", Type.Material, 50, 2f, new Color(0.75f, 0.85f, 0.95f));
        Item("CelestialFeather", "Celestial feather", Type.Material, 50, 0.1f, new Color(0.8f, 0.9f, 1f));
        Item("Charredskull", "Charred skull", Type.Trophy, 20, 1f, new Color(0.25f, 0.2f, 0.2f));
        Item("Coins", "Coins", Type.Material, 999, 0f, new Color(1f, 0.85f, 0.2f));
        Item("RawMeat", "Boar meat", Type.Material, 20, 1f, new Color(0.8f, 0.3f, 0.3f));
        Item("CookedMeat", "Cooked boar meat", Type.Consumable, 20, 1f, new Color(0.55f, 0.25f, 0.1f));
        Item("ArrowWood", "Wood arrow", Type.Ammo, 100, 0.1f, WoodBrown);
        var hammer = Item("Hammer", "Hammer", Type.Tool, 1, 2f, new Color(0.6f, 0.6f, 0.6f));
        hammer.m_itemData.m_shared.m_useDurability = true;
        hammer.m_itemData.m_shared.m_maxDurability = 100f;
        hammer.m_itemData.m_durability = 100f;
        var table = new GameObject("_HammerPieceTable");
        table.transform.SetParent(PrefabHolder.transform, false);
        hammer.m_itemData.m_shared.m_buildPieces = table.AddComponent<PieceTable>();

        var segment = Plain("circle_segment", false);
        Model(segment, "quad", new Vector3(0.4f, 0.05f, 0.1f), new Color(1f, 0.8f, 0.3f));

        var bench = Station("piece_workbench", "Workbench", new Vector3(2f, 1f, 1f), ("Wood", 10));
        var workbench = bench.AddComponent<CraftingStation>();
        workbench.m_name = PieceToken(bench);
        workbench.m_rangeBuild = 20f;
        var marker = new GameObject("AreaMarker");
        marker.transform.SetParent(bench.transform, false);
        var ring = marker.AddComponent<CircleProjector>();
        ring.m_radius = 20f;
        ring.m_nrOfSegments = 80;
        ring.m_prefab = segment;
        workbench.m_areaMarker = marker;

        // The game's artisan table costs wood and dragon tears, not flint.
        var artisan = Station("piece_artisanstation", "Artisan table", new Vector3(2f, 1f, 1f), ("Wood", 10), ("Flint", 10));
        var craft = artisan.AddComponent<CraftingStation>();
        craft.m_name = PieceToken(artisan);
        craft.m_rangeBuild = 20f;
        var area = new GameObject("PlayerBase");
        area.transform.SetParent(artisan.transform, false);
        var sphere = area.AddComponent<SphereCollider>();
        sphere.radius = 20f;
        sphere.isTrigger = true;
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase;

        Chest("piece_chest_wood", "Chest", false);
        Chest("piece_chest_private", "Personal chest", true);
        var ward = Station("guard_stone", "Ward", new Vector3(0.5f, 1.5f, 0.5f), ("FineWood", 5), ("SurtlingCore", 1));
        var privateArea = ward.AddComponent<PrivateArea>();
        privateArea.m_name = PieceToken(ward);
        privateArea.m_radius = 32f;
        privateArea.m_enabledByDefault = true;

        foreach (var horizontal in new[] { false, true })
        {
            string id = horizontal ? "itemstandh" : "itemstand";
            var standGo = Station(id, horizontal ? "Item stand (horizontal)" : "Item stand", new Vector3(0.8f, 0.1f, 0.8f), ("FineWood", 1));
            var stand = standGo.AddComponent<ItemStand>();
            stand.m_name = PieceToken(standGo);
            stand.m_orientationType = horizontal ? 2 : 1;
            var other = new GameObject("attach_other");
            other.transform.SetParent(standGo.transform, false);
            other.transform.localPosition = new Vector3(0f, horizontal ? 0.1f : 0f, horizontal ? 0f : 0.1f);
            stand.m_attachOther = other.transform;
            // The wall stand holds gear and trophies; the horizontal one takes anything with an attach form.
            if (!horizontal) stand.m_supportedTypes.AddRange(new[] { Type.OneHandedWeapon, Type.TwoHandedWeapon, Type.Bow, Type.Shield, Type.Helmet, Type.Tool, Type.Torch, Type.Trophy });
        }

        var smelterGo = Station("smelter", "Smelter", new Vector3(1.5f, 2.5f, 1.5f), ("Stone", 20), ("SurtlingCore", 5));
        var smelter = smelterGo.AddComponent<Smelter>();
        smelter.m_name = PieceToken(smelterGo);
        smelter.m_fuelItem = Drop("Coal");
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("CopperOre"), m_to = Drop("Copper") });
        smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop("TinOre"), m_to = Drop("Tin") });
        var output = new GameObject("output");
        output.transform.SetParent(smelterGo.transform, false);
        output.transform.localPosition = new Vector3(0f, 0.5f, 1.5f);
        smelter.m_outputPoint = output.transform;

        var fireGo = Station("fire_pit", "Campfire", new Vector3(1.2f, 0.3f, 1.2f), ("Stone", 5), ("Wood", 2));
        var fire = fireGo.AddComponent<Fireplace>();
        fire.m_name = PieceToken(fireGo);
        fire.m_fuelItem = Drop("Wood");
        fire.m_maxFuel = 10f;
        fire.m_secPerFuel = 60f;
        fire.m_enabledObject = Model(fireGo, "_enabled", new Vector3(0.4f, 0.6f, 0.4f), new Color(1f, 0.5f, 0f), new Vector3(0f, 0.4f, 0f));
        fire.m_enabledObject.AddComponent<Light>();
        fire.m_emptyObject = Model(fireGo, "_empty", new Vector3(0.8f, 0.05f, 0.8f), new Color(0.2f, 0.2f, 0.2f));

        var cookGo = Station("piece_cookingstation", "Cooking station", new Vector3(1f, 0.1f, 0.3f), ("Wood", 2));
        var cook = cookGo.AddComponent<CookingStation>();
        cook.m_name = PieceToken(cookGo);
        cook.m_conversion.Add(new CookingStation.ItemConversion { m_from = Drop("RawMeat"), m_to = Drop("CookedMeat"), m_cookTime = 25f });
        cook.m_overCookedItem = Drop("Coal");
        cook.m_slots = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            cook.m_slots[i] = new GameObject("slot" + i).transform;
            cook.m_slots[i].SetParent(cookGo.transform, false);
            cook.m_slots[i].localPosition = new Vector3(-0.3f + i * 0.6f, 0f, 0f);
        }

        var shieldGo = Station("piece_shieldgenerator", "Shield generator", new Vector3(1f, 2f, 1f), ("Copper", 5), ("SurtlingCore", 1));
        var shield = shieldGo.AddComponent<ShieldGenerator>();
        shield.m_name = PieceToken(shieldGo);
        shield.m_fuelItems.Add(Drop("Resin"));
        shield.m_maxFuel = 10f;
        shield.m_defaultFuel = 1f;
        shield.m_shieldDome = Model(shieldGo, "dome", new Vector3(4f, 4f, 4f), new Color(0.3f, 0.6f, 1f, 0.3f), new Vector3(0f, 2f, 0f));
        shield.m_shieldDome.SetActive(false);

        foreach (var beam in Beams) Model(Plain(beam.prefab, true), beam.path, beam.size, WoodBrown);
        foreach (var name in Decor)
        {
            var go = Plain(name, true);
            // Every decor piece is the same box, with a tint taken from its name's length, where
            // the game gives each piece its own shape. For example, an 11-letter name gives 11 % 5
            // = 1, so red is 0.4 + 0.1 = 0.5.
            var model = Model(go, "model", new Vector3(0.6f, 0.8f, 0.5f), new Color(0.4f + name.Length % 5 * 0.1f, 0.35f, 0.3f), new Vector3(0f, 0.4f, 0f));
            // The game draws its greenery with its own vegetation shader, which the plug-in swaps out on its stand.
            if (name == "piece_xmastree" || name == "piece_maypole")
                model.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Vegetation") ?? Shader.Create("Custom/Vegetation", 2450, "_Color:Color=1,1,1,1", "_MainTex:Texture"))
                    { name = "vegetation_" + name, color = new Color(0.2f, 0.5f, 0.2f), mainTexture = Material(new Color(0.2f, 0.5f, 0.2f)).mainTexture };
            if (System.Array.IndexOf(Lit, name) >= 0) Model(go, "flame", new Vector3(0.1f, 0.2f, 0.1f), new Color(1f, 0.7f, 0.2f), new Vector3(0f, 0.9f, 0f)).AddComponent<Light>();
        }
        for (int i = 1; i <= 11; i++) Model(Plain("piece_banner" + i.ToString("00"), true), "model", new Vector3(0.8f, 2f, 0.05f), new Color(0.1f * i % 1f, 0.3f, 0.5f), new Vector3(0f, 1f, 0f));
        var holder = Plain("Pickable_SurtlingCoreStand", true);
        Model(holder, "visual/stand", new Vector3(0.15f, 1.2f, 0.15f), new Color(0.3f, 0.3f, 0.3f), new Vector3(0f, 0.6f, 0f));
        Model(holder, "visual/core", new Vector3(0.2f, 0.2f, 0.2f), new Color(1f, 0.45f, 0.1f), new Vector3(0f, 1.3f, 0f));
        foreach (var fx in new[] { "fx_dynamite_explosion", "fx_ItemSparkles", "vfx_pick_wisp" })
        {
            var go = Plain(fx, true);
            go.AddComponent<ParticleSystem>();
            go.AddComponent<Light>();
        }

        var station = workbench;
        Recipe("Hammer", 1, null, ("Wood", 3), ("Stone", 2));
        Recipe("ArrowWood", 20, station, ("Wood", 8));
        Recipe("CoreSurtling", 1, station, ("SurtlingCore", 1), ("Coal", 5));
        Recipe("CoreGuck", 1, station, ("CoreSurtling", 1), ("Resin", 5));
        Recipe("CoreRime", 1, station, ("CoreGuck", 1), ("Stone", 5));
        Recipe("CoreTar", 1, station, ("CoreRime", 1), ("Tar", 5));
        Recipe("CoreBlack", 1, station, ("CoreTar", 1), ("Flint", 5));
        Recipe("CoreMolten", 1, station, ("CoreBlack", 1), ("Copper", 5));
        Recipe("CoreFrost", 1, station, ("CoreMolten", 1), ("Tin", 5));

        foreach (var name in new[] { "piece_workbench", "piece_chest_wood", "piece_artisanstation", "guard_stone", "itemstand", "itemstandh", "smelter", "fire_pit", "piece_cookingstation", "piece_shieldgenerator", "wood_beam_1" })
            table.GetComponent<PieceTable>().m_pieces.Add(ZNetScene.instance.GetPrefab(name));
    }

    private static string PieceToken(GameObject go) => go.GetComponent<Piece>().m_name;

    private static void Word(string key, string english) { Localization.instance.AddWord(key, english); }

    private static ItemDrop Drop(string name)
    {
        var go = ObjectDB.instance.GetItemPrefab(name);
        return go != null ? go.GetComponent<ItemDrop>() : null;
    }

    private static GameObject Plain(string name, bool register)
    {
        var go = new GameObject(name);
        go.transform.SetParent(PrefabHolder.transform, false);
        if (register) Register(go);
        return go;
    }

    private static void Register(GameObject go)
    {
        ZNetScene.instance.m_prefabs.Add(go);
        ZNetScene.instance.m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    // An item prefab: a dropped box on the item layer, an inactive "attach/default" form for stands, and its shared data.
    private static ItemDrop Item(string name, string english, Type type, int stack, float weight, Color colour)
    {
        string token = "item_" + name.ToLowerInvariant();
        Word(token, english);
        // Each description only repeats the English name, unlike the game's written item
        // descriptions.
        Word(token + "_description", english);
        var go = Plain(name, true);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.3f, 0.3f);
        Model(go, "model", new Vector3(0.3f, 0.3f, 0.3f), colour);
        Model(go, "attach/default", new Vector3(0.25f, 0.25f, 0.25f), colour).transform.parent.gameObject.SetActive(false);
        var drop = go.AddComponent<ItemDrop>();
        var shared = drop.m_itemData.m_shared;
        shared.m_name = "$" + token;
        shared.m_description = "$" + token + "_description";
        shared.m_itemType = type;
        shared.m_maxStackSize = stack;
        shared.m_weight = weight;
        // The icon is a plain coloured square from Icon, not the game's drawn picture.
        shared.m_icons = new[] { Icon(colour) };
        // The picture is named after its item, so a screen read as text says what it shows.
        shared.m_icons[0].name = go.name;
        drop.m_itemData.m_stack = 1;
        ObjectDB.instance.m_items.Add(go);
        return drop;
    }

    // A built piece: network view, piece, wear and a solid box on the piece layer with its look under "New".
    private static GameObject Station(string name, string english, Vector3 size, params (string item, int amount)[] cost)
    {
        var go = Plain(name, true);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>();
        var piece = go.AddComponent<Piece>();
        string token = name.StartsWith("piece_") ? name : "piece_" + name;
        piece.m_name = "$" + token;
        // Every piece gets the same brown square icon, where the game gives each piece its own
        // picture.
        piece.m_icon = Icon(WoodBrown);
        var resources = new List<Piece.Requirement>();
        foreach (var (item, amount) in cost) resources.Add(new Piece.Requirement { m_resItem = Drop(item), m_amount = amount, m_recover = true });
        piece.m_resources = resources.ToArray();
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        var wear = go.AddComponent<WearNTear>();
        wear.m_new = Model(go, "New", size, WoodBrown, new Vector3(0f, size.y * 0.5f, 0f));
        wear.m_worn = Model(go, "Worn", size, WoodBrown * 0.8f, new Vector3(0f, size.y * 0.5f, 0f));
        wear.m_worn.SetActive(false);
        Word(token, english);
        return go;
    }

    private static void Chest(string name, string english, bool locked)
    {
        var go = Station(name, english, new Vector3(1.2f, 0.8f, 0.8f), ("Wood", 10));
        var container = go.AddComponent<Container>();
        container.m_name = PieceToken(go);
        // Both chests get 6 by 4 slots here, while the game's wood chest is 5 by 2.
        container.m_width = 6;
        container.m_height = 4;
        if (locked) container.m_privacy = Container.PrivacySetting.Private;
    }

    private static void Recipe(string item, int amount, CraftingStation station, params (string item, int amount)[] cost)
    {
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "Recipe_" + item;
        recipe.m_item = Drop(item);
        recipe.m_amount = amount;
        recipe.m_craftingStation = station;
        recipe.m_minStationLevel = 1;
        var resources = new List<Piece.Requirement>();
        foreach (var (res, n) in cost) resources.Add(new Piece.Requirement { m_resItem = Drop(res), m_amount = n });
        recipe.m_resources = resources.ToArray();
        ObjectDB.instance.m_recipes.Add(recipe);
    }
}

// Stand-in for the game's piece table (PieceTable): the pieces a build tool such as the hammer offers.
public class PieceTable : MonoBehaviour
{
    /// <summary>
    /// Only the list of pieces is kept; the game's table also tracks categories and the selected
    /// piece.
    /// </summary>
    public List<GameObject> m_pieces = new List<GameObject>();
}
