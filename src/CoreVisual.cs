/*
 * Builds a look-only copy of a tier's core item under a terminal's transform and keeps it moving.
 * Apply clears any earlier copy, clones the prefab while inactive, strips its networking and
 * physics, scales its lights by the glow setting, and centres it inside a holder child. Place
 * later moves and resizes that holder, sending the position through Spin's rest point, because
 * Spin rewrites the holder's position every frame. Spin follows the terminal's float style and
 * calls Apply again when the glow setting changes.
 */
using Niflheim.Cores;
using UnityEngine;

namespace QUAVEVIO;

// The floating core drawn above a storage terminal: a copy of the tier's core item, stripped down to
// what it looks like, centred on its own middle and left to spin or bob.
internal static class CoreVisual
{
    /// <summary>
    /// Apply and Place find the holder by this child name.
    /// </summary>
    private const string HolderName = "quavevio_core_visual";

    public static void Apply(Transform parent, CoreTier tier)
    {
        if (parent == null) return;

        Transform old = parent.Find(HolderName);
        if (old != null)
        {
            // Object.Destroy takes effect only at the end of the frame, so the old holder is
            // renamed first; otherwise a Find right after Apply, as in Remake, could return it
            // instead of the new one.
            old.name = "quavevio_core_visual_old";
            Object.Destroy(old.gameObject);
        }

        // The old copy is already gone by this point, so setting the tier back to default removes
        // the visual.
        if (tier == default(CoreTier)) return;

        string prefabName = CoreInfo.ToPrefab(tier);
        if (string.IsNullOrEmpty(prefabName) || ZNetScene.instance == null) return;

        GameObject prefab = Stand.Prefab(prefabName);
        if (prefab == null) return;

        bool wasActive = prefab.activeSelf;
        // Cloning an inactive prefab gives an inactive copy, so components such as ZNetView do not
        // run Awake before they are stripped. The prefab's own active state is then put back.
        prefab.SetActive(false);
        GameObject core = Object.Instantiate(prefab);
        prefab.SetActive(wasActive);

        // Only the looks are wanted: nothing that syncs, drops, collides or falls.
        foreach (ZSyncTransform sync in core.GetComponentsInChildren<ZSyncTransform>(true))
            Object.DestroyImmediate(sync);
        foreach (ZNetView view in core.GetComponentsInChildren<ZNetView>(true))
            Object.DestroyImmediate(view);
        foreach (ItemDrop drop in core.GetComponentsInChildren<ItemDrop>(true))
            Object.DestroyImmediate(drop);
        foreach (Collider collider in core.GetComponentsInChildren<Collider>(true))
            Object.DestroyImmediate(collider);
        foreach (Rigidbody body in core.GetComponentsInChildren<Rigidbody>(true))
            Object.DestroyImmediate(body);

        // The core's own effect stays and scales with it; every other particle system goes.
        foreach (ParticleSystem particles in core.GetComponentsInChildren<ParticleSystem>(true))
        {
            if (particles == null) continue;
            if (particles.gameObject.name.StartsWith("nif_core_fx"))
            {
                ParticleSystem.MainModule main = particles.main;
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            else
            {
                ParticleSystemRenderer particleRenderer = particles.GetComponent<ParticleSystemRenderer>();
                if (particleRenderer != null) Object.DestroyImmediate(particleRenderer);
                Object.DestroyImmediate(particles);
            }
        }

        float glow = QUAVEVIOPlugin.CoreGlow.Value;
        foreach (Light light in core.GetComponentsInChildren<Light>(true))
        {
            light.intensity *= glow;
            // The range grows by a quarter and is capped at 7, so 4 becomes 5 and 8 becomes 7.
            light.range = Mathf.Min(light.range * 1.25f, 7f);
            light.shadows = LightShadows.None;
        }

        core.transform.SetParent(parent, false);
        core.transform.localScale = Vector3.one;
        core.transform.localRotation = Quaternion.identity;

        // Measure the drawn meshes so the core turns about its middle rather than its origin.
        bool hasBounds = false;
        Bounds bounds = default(Bounds);
        Matrix4x4 toCore = core.transform.worldToLocalMatrix;
        foreach (MeshFilter filter in core.GetComponentsInChildren<MeshFilter>(true))
        {
            if (filter.sharedMesh == null || filter.GetComponent<MeshRenderer>() == null) continue;
            // Each mesh's local bounds is brought into the core's space by toCore times the mesh's
            // world matrix, so the combined box is measured in the core's own coordinates.
            Stand.GrowByCorners(ref bounds, ref hasBounds, filter.sharedMesh.bounds, toCore * filter.transform.localToWorldMatrix);
        }

        GameObject holder = new GameObject(HolderName);
        holder.transform.SetParent(parent, false);
        // When the stand is built, its stored core position is used; otherwise the core floats at
        // the configured height straight above the parent.
        holder.transform.localPosition = Stand.Built ? Stand.CoreAt : new Vector3(0f, QUAVEVIOPlugin.CoreHeight.Value, 0f);
        holder.transform.localRotation = Quaternion.identity;
        holder.transform.localScale = Scale(1f);

        core.name = "core";
        core.transform.SetParent(holder.transform, false);
        // Moving the core by minus the box centre puts its drawn middle on the holder's origin.
        // For example, a centre of (0, 0.3, 0) places the core at (0, -0.3, 0).
        core.transform.localPosition = hasBounds ? -bounds.center : Vector3.zero;
        core.SetActive(true);

        QUAVEVIOPlugin.Log.LogInfo("core visual: " + prefabName + " drawn middle " + bounds.center.ToString("0.000") + " size " + bounds.size.ToString("0.000") + " from its origin");

        Spin spin = holder.AddComponent<Spin>();
        spin.Tier = tier;
        spin.Glow = glow;
    }

    public static void Place(Transform parent, Vector3 at, float size)
    {
        Transform holder = parent != null ? parent.Find(HolderName) : null;
        if (holder == null) return;

        Spin spin = holder.GetComponent<Spin>();
        if (spin != null)
            spin.RestAt(at);
        else
            holder.localPosition = at;
        holder.localScale = Scale(size);
    }

    private static Vector3 Scale(float size)
    {
        // For example, CoreScale 2 on an unbuilt stand with size 0.5 gives a uniform scale of 1.
        return Vector3.one * QUAVEVIOPlugin.CoreScale.Value * (Stand.Built ? Stand.CoreShrink : 1f) * size;
    }

    private class Spin : MonoBehaviour
    {
        public CoreTier Tier;
        public float Glow;

        private Vector3 _rest;
        private bool _hasRest;
        private float _made;
        private CoreFloatStyle _style;
        private StorageTerminal _terminal;

        public void RestAt(Vector3 at)
        {
            _rest = at;
            _hasRest = true;
        }

        private void Awake()
        {
            _made = Time.time;
            _terminal = GetComponentInParent<StorageTerminal>();
        }

        // The glow is baked into the lights, so a changed setting redraws the core where it stands.
        private void Remake()
        {
            Transform parent = transform.parent;
            Vector3 scale = transform.localScale;
            // Apply queues this holder for destruction, so the remaining lines copy its scale and
            // rest point onto the new holder.
            Apply(parent, Tier);

            Transform holder = parent != null ? parent.Find(HolderName) : null;
            if (holder == null) return;

            holder.localScale = scale;
            holder.GetComponent<Spin>().RestAt(_rest);
        }

        private void Update()
        {
            if (!_hasRest)
            {
                // If Place has not set a rest point, the position Apply gave the holder becomes
                // the rest point.
                _rest = transform.localPosition;
                _hasRest = true;
            }

            // The half second counted from Awake means each copy rebuilds at most once every half
            // second while the glow value keeps changing.
            if (QUAVEVIOPlugin.CoreGlow.Value != Glow && Time.time - _made >= 0.5f)
            {
                Remake();
                return;
            }

            CoreFloatStyle style = _terminal != null ? _terminal.Float : default(CoreFloatStyle);
            if (style != _style)
            {
                _style = style;
                // The rotation is reset on a style change, so switching to Still leaves the core
                // upright.
                transform.localRotation = Quaternion.identity;
            }

            switch (style)
            {
                case CoreFloatStyle.Tumble:
                    transform.Rotate(Vector3.up, 25f * Time.deltaTime, Space.World);
                    transform.Rotate(Vector3.right, 17f * Time.deltaTime, Space.World);
                    transform.Rotate(Vector3.forward, 11f * Time.deltaTime, Space.Self);
                    break;
                case CoreFloatStyle.Spin:
                    transform.Rotate(Vector3.up, 25f * Time.deltaTime, Space.World);
                    break;
            }

            // The bob rises and falls by 0.015 units, and one cycle takes about 4.5 seconds (2π /
            // 1.4).
            float bob = style == CoreFloatStyle.Still ? 0f : Mathf.Sin(Time.time * 1.4f) * 0.015f;
            transform.localPosition = _rest + Vector3.up * bob;
        }
    }
}
