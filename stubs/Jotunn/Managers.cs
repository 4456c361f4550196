// Stand-in for Jotunn (PrefabManager, PieceManager, LocalizationManager, RenderManager, CustomPiece, CustomLocalization): works on the game stand-in's registries.
using System;
using System.Collections.Generic;
using System.Text.Json;
using Jotunn.Configs;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        public GameObject PiecePrefab { get; }
        public Piece Piece { get; }
        internal string PieceTable { get; }

        // The clone sits under the game's inactive prefab holder, so it never wakes, as a prefab must not.
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            GameObject source = Managers.PrefabManager.Instance.GetPrefab(baseName);
            if (source == null || GameStandIn.PrefabHolder == null)
            {
                Logger.LogWarning("CustomPiece " + name + ": no prefab " + baseName + " to clone");
                return;
            }
            PiecePrefab = Object.Instantiate(source, GameStandIn.PrefabHolder.transform);
            PiecePrefab.name = name;
            Piece = PiecePrefab.GetComponent<Piece>();
            PieceTable = pieceConfig?.PieceTable;
            if (Piece != null && pieceConfig != null)
            {
                Apply(pieceConfig);
            }
        }

        private void Apply(PieceConfig config)
        {
            if (config.Name != null) Piece.m_name = config.Name;
            if (config.Description != null) Piece.m_description = config.Description;
            if (config.Icon != null) Piece.m_icon = config.Icon;
            if (config.Category != null && Enum.TryParse(config.Category, true, out Piece.PieceCategory category))
            {
                Piece.m_category = category;
            }
            if (config.CraftingStation != null)
            {
                GameObject station = Managers.PrefabManager.Instance.GetPrefab(config.CraftingStation);
                Piece.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            }
            var resources = new List<Piece.Requirement>();
            foreach (RequirementConfig r in config.Requirements ?? new RequirementConfig[0])
            {
                GameObject item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(r.Item) : null;
                if (item == null || item.GetComponent<ItemDrop>() == null)
                {
                    Logger.LogWarning("CustomPiece " + PiecePrefab.name + ": no item " + r.Item + " for a requirement");
                    continue;
                }
                resources.Add(new Piece.Requirement { m_resItem = item.GetComponent<ItemDrop>(), m_amount = r.Amount, m_amountPerLevel = r.AmountPerLevel, m_recover = r.Recover });
            }
            Piece.m_resources = resources.ToArray();
        }
    }

    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> _words = new Dictionary<string, Dictionary<string, string>>();

        // A flat JSON object of key: text; the game's language here is English.
        public void AddJsonFile(string language, string fileContent)
        {
            if (!_words.TryGetValue(language, out Dictionary<string, string> words))
            {
                _words[language] = words = new Dictionary<string, string>();
            }
            using (JsonDocument doc = JsonDocument.Parse(fileContent, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
            {
                foreach (JsonProperty p in doc.RootElement.EnumerateObject())
                {
                    words[p.Name] = p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString() : p.Value.GetRawText();
                }
            }
            Apply();
        }

        // Called again once the game is up, since words added before its Localization exists wait here.
        internal void Apply()
        {
            if (Localization.instance == null || !_words.TryGetValue("English", out Dictionary<string, string> words))
            {
                return;
            }
            foreach (KeyValuePair<string, string> w in words)
            {
                Localization.instance.AddWord(w.Key, w.Value);
            }
        }
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnVanillaPrefabsAvailable;

        internal readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        // Host addition: the host calls this once the game stand-in has made its prefabs.
        public static void RaiseVanillaPrefabsAvailable()
        {
            LocalizationManager.Instance.GetLocalization().Apply();
            if (OnVanillaPrefabsAvailable == null)
            {
                return;
            }
            // One failing subscriber does not keep the others from running, as in Jotunn.
            foreach (Action handler in OnVanillaPrefabsAvailable.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception ex)
                {
                    Logger.LogError("OnVanillaPrefabsAvailable: " + ex);
                }
            }
        }

        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            if (Prefabs.TryGetValue(name, out GameObject own) && own != null)
            {
                return own;
            }
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(name) : null;
            if (found == null && ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
            }
            return found;
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        public bool AddPiece(CustomPiece customPiece)
        {
            GameObject prefab = customPiece?.PiecePrefab;
            if (prefab == null || ZNetScene.instance == null || ObjectDB.instance == null)
            {
                Logger.LogWarning("AddPiece: no piece prefab, or the game is not up yet");
                return false;
            }
            if (PrefabManager.Instance.Prefabs.ContainsKey(prefab.name))
            {
                Logger.LogWarning("AddPiece: " + prefab.name + " is already added");
                return false;
            }
            PieceTable table = FindTable(customPiece.PieceTable);
            if (table == null)
            {
                Logger.LogWarning("AddPiece: no piece table " + customPiece.PieceTable + " for " + prefab.name);
                return false;
            }
            if (!table.m_pieces.Contains(prefab)) table.m_pieces.Add(prefab);
            if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
            ZNetScene.instance.m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
            PrefabManager.Instance.Prefabs[prefab.name] = prefab;
            Logger.LogInfo("Added piece " + prefab.name + " to " + table.name);
            return true;
        }

        // The tables hang off the tools' item data, e.g. the hammer's _HammerPieceTable.
        private static PieceTable FindTable(string name)
        {
            foreach (GameObject item in ObjectDB.instance.m_items)
            {
                ItemDrop drop = item != null ? item.GetComponent<ItemDrop>() : null;
                PieceTable table = drop?.m_itemData?.m_shared?.m_buildPieces;
                if (table != null && table.name == name)
                {
                    return table;
                }
            }
            return null;
        }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();

        private readonly CustomLocalization _localization = new CustomLocalization();

        public CustomLocalization GetLocalization() => _localization;
    }

    // There is no renderer here: a render is a blank, readable picture of the size asked for.
    public class RenderManager
    {
        public static RenderManager Instance { get; } = new RenderManager();
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(23f, 51f, 25.8f);

        private readonly Dictionary<string, Sprite> _cache = new Dictionary<string, Sprite>();

        public class RenderRequest
        {
            public GameObject Target;
            public Quaternion Rotation = Quaternion.identity;
            public float FieldOfView = 0.5f;
            public float DistanceMultiplier = 1f;
            public int Width = 128;
            public int Height = 128;
            public bool UseCache;

            public RenderRequest(GameObject target)
            {
                Target = target;
            }
        }

        public Sprite Render(RenderRequest renderRequest)
        {
            if (renderRequest?.Target == null || renderRequest.Width <= 0 || renderRequest.Height <= 0)
            {
                return null;
            }
            string key = renderRequest.Target.name + "@" + renderRequest.Width + "x" + renderRequest.Height;
            if (renderRequest.UseCache && _cache.TryGetValue(key, out Sprite cached) && cached != null)
            {
                return cached;
            }
            Texture2D tex = new Texture2D(renderRequest.Width, renderRequest.Height, TextureFormat.RGBA32, false);
            tex.SetPixels(new Color[renderRequest.Width * renderRequest.Height]);
            tex.Apply();
            tex.name = "render_" + renderRequest.Target.name;
            Sprite sprite = Sprite.Create(tex, new Rect(0f, 0f, renderRequest.Width, renderRequest.Height), new Vector2(0.5f, 0.5f), 100f);
            sprite.name = tex.name;
            if (renderRequest.UseCache) _cache[key] = sprite;
            return sprite;
        }
    }
}
