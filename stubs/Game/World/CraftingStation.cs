// Stand-in for the game's crafting station (CraftingStation): every awake station is listed so build range can be asked of it.
using System.Collections.Generic;
using UnityEngine;

public class CraftingStation : MonoBehaviour, Hoverable, Interactable
{
    public static List<CraftingStation> m_allStations = new List<CraftingStation>();
    public string m_name = "";
    public float m_rangeBuild = 10f;
    public GameObject m_areaMarker;
    public List<GameObject> m_extensions = new List<GameObject>();

    private void Awake()
    {
        if (!m_allStations.Contains(this)) m_allStations.Add(this);
        if (m_areaMarker != null) m_areaMarker.SetActive(false);
    }

    private void OnDestroy() { m_allStations.Remove(this); }

    // The nearest station of that name whose build range covers the point.
    public static CraftingStation HaveBuildStationInRange(string name, Vector3 point)
    {
        CraftingStation best = null;
        float nearest = float.MaxValue;
        foreach (var station in m_allStations)
        {
            if (station == null || station.m_name != name || !station.isActiveAndEnabled) continue;
            float d = Vector3.Distance(station.transform.position, point);
            if (d <= station.m_rangeBuild && d < nearest) { best = station; nearest = d; }
        }
        return best;
    }

    // A station's level is one plus an extension for each upgrade standing in its reach.
    public int GetLevel(bool checkExtensions = true)
    {
        int level = 1;
        if (checkExtensions)
            foreach (var extension in m_extensions)
                if (extension != null && extension.activeInHierarchy && Vector3.Distance(extension.transform.position, transform.position) <= m_rangeBuild) level++;
        return level;
    }

    // Pressing a station opens the inventory screen with its crafting panel.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || user != Player.m_localPlayer || InventoryGui.instance == null) return false;
        InventoryGui.instance.Show(null);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

    public string GetHoverName() => m_name;

    public string GetHoverText() => Localization.instance.Localize(m_name);
}

// Stand-in for the game's effect area (EffectArea): a collider that marks heat, a base, a private zone and so on.
public class EffectArea : MonoBehaviour
{
    [System.Flags]
    public enum Type { None = 0, PlayerBase = 4 }

    public Type m_type = Type.None;
}

// Stand-in for the game's ground ring (CircleProjector): m_nrOfSegments copies of m_prefab laid round a circle of m_radius.
public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    private readonly List<GameObject> m_segments = new List<GameObject>();

    private void Start() { Build(); }

    private void Update()
    {
        if (m_segments.Count != m_nrOfSegments) Build();
        for (int i = 0; i < m_segments.Count; i++)
        {
            float a = i * Mathf.PI * 2f / m_segments.Count;
            var seg = m_segments[i].transform;
            seg.position = transform.position + new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a)) * m_radius;
            seg.rotation = Quaternion.Euler(0f, a * Mathf.Rad2Deg, 0f);
        }
    }

    private void Build()
    {
        foreach (var seg in m_segments) if (seg != null) Destroy(seg);
        m_segments.Clear();
        for (int i = 0; i < Mathf.Max(0, m_nrOfSegments); i++)
        {
            var seg = m_prefab != null ? Instantiate(m_prefab, transform) : new GameObject("segment");
            seg.transform.SetParent(transform, false);
            seg.SetActive(true);
            m_segments.Add(seg);
        }
    }
}
