// Stand-in for the game's small services (Localization, Game, MessageHud, Hoverable, Interactable, Utils, ZoneSystem with ZoneLocation): word table, world level, on-screen messages, the flat ground.
using System;
using System.Collections.Generic;
using System.Text;
using SoftReferenceableAssets;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance;
    public Dictionary<string, string> m_translations = new Dictionary<string, string>();
    // The keys the game shows for its bindings ("$KEY_Use" reads as the key that uses).
    private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>
    {
        { "Use", "E" }, { "Inventory", "Tab" }, { "Menu", "Esc" }, { "Hide", "R" }, { "Jump", "Space" }, { "Run", "Shift" }, { "AltPlace", "Shift" },
    };

    public Localization() { s_instance = this; }

    public void AddWord(string key, string text) => m_translations[key] = text;

    // Every "$token" is replaced by its word; a token with none reads "[token]", as in the game.
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] != '$' || i + 1 >= text.Length || !IsWordChar(text[i + 1])) { sb.Append(text[i]); continue; }
            int end = i + 1;
            while (end < text.Length && IsWordChar(text[end])) end++;
            sb.Append(Translate(text.Substring(i + 1, end - i - 1)));
            i = end - 1;
        }
        return sb.ToString();
    }

    public string Translate(string word)
    {
        if (m_translations.TryGetValue(word, out string text)) return text;
        if (word.StartsWith("KEY_")) return s_keys.TryGetValue(word.Substring(4), out string key) ? key : word.Substring(4);
        return "[" + word + "]";
    }

    private static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public static int m_worldLevel;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // What has been shown, oldest first, localized ("Center: text"); a host reads it to see what the player was told.
    public readonly List<string> m_shown = new List<string>();
    [NonSerialized] private readonly LinkedList<string> m_queue = new LinkedList<string>();
    [NonSerialized] private float m_nextTopLeft;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    // A centre message shows at once; top-left ones wait their turn, a second apiece, unless asked to go first.
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        text = Localization.instance != null ? Localization.instance.Localize(text) : text;
        if (amount > 1) text += " x" + amount;
        if (type == MessageType.Center) Show("Center", text);
        else if (insertFront) m_queue.AddFirst(text);
        else m_queue.AddLast(text);
    }

    private void Update()
    {
        if (m_queue.Count == 0 || Time.time < m_nextTopLeft) return;
        m_nextTopLeft = Time.time + 1f;
        Show("TopLeft", m_queue.First.Value);
        m_queue.RemoveFirst();
    }

    private void Show(string where, string text)
    {
        m_shown.Add(where + ": " + text);
        Console.Out.WriteLine("[Message: " + where + "] " + text);
    }
}

public static class Utils
{
    private static readonly System.Random s_random = new System.Random();

    public static long GenerateUID() { lock (s_random) return s_random.NextInt64(1L, long.MaxValue); }

    // "smelter(Clone)" and "smelter (1)" both come from the prefab "smelter".
    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return cut >= 0 ? name.Substring(0, cut) : name;
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static Camera GetMainCamera() => Camera.main;
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float x = v1.x - v0.x, z = v1.z - v0.z; return Mathf.Sqrt(x * x + z * z); }
}

public class ZoneSystem : MonoBehaviour
{
    [Serializable]
    public class ZoneLocation
    {
        public string m_prefabName = "";
        private SoftReference<GameObject> m_prefab;

        public ZoneLocation() { }
        public ZoneLocation(string prefabName, Func<GameObject> load) { m_prefabName = prefabName; m_prefab = new SoftReference<GameObject>(load); }
    }

    public static ZoneSystem instance;
    public List<ZoneLocation> m_locations = new List<ZoneLocation>();
    // The stand-in's world is a flat plain at this height.
    public float m_groundHeight;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => m_groundHeight;

    internal static float Ground(Vector3 p) => instance != null ? instance.GetGroundHeight(p) : 0f;
}

namespace SoftReferenceableAssets
{
    // An asset that is only made when loaded and forgotten when the last user releases it.
    public class SoftReference<T> where T : UnityEngine.Object
    {
        private readonly Func<T> m_load;
        private int m_users;
        public T Asset { get; private set; }

        public SoftReference(Func<T> load) { m_load = load; }

        public void Load()
        {
            if (m_users++ == 0 && m_load != null) Asset = m_load();
        }

        public void Release()
        {
            if (m_users > 0 && --m_users == 0) Asset = null;
        }
    }
}
