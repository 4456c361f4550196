using System.Collections.Generic;
using Niflheim.Cores;
using UnityEngine;
using UnityEngine.Rendering;

namespace QUAVEVIO
{
    /// <summary>
    /// Navigation, not information. A trail of low light points from the stand to the chest it
    /// is reporting on, so the player walks with the aim of being somewhere. The eye carries
    /// the direction; the text only confirms it.
    ///
    /// Nothing here is simulated. The motes are ordinary client-side particles the game
    /// already has (the sparkle it draws when an item is put into a container, or the wisp
    /// of the pickables), instanced a few at a time along the line. No network object, no
    /// physics, no sound, and they are gone after five seconds.
    ///
    /// Each mote is then tinted to the colour passed in and its movement is stopped. The
    /// sparkle flies outwards, so left alone it comes off the chest being pinged rather than
    /// running towards it.
    /// </summary>
    internal class Ping : MonoBehaviour
    {
        private const float Spacing = 0.7f;
        private const int MaxMotes = 40;
        private const float LineSeconds = 5f;   // how long the trail stays
        private const float HighlightSeconds = 10f;   // how long the chest stays lit
        private const float HighlightStrength = 0.55f;

        private static bool _prefabChecked;
        private static GameObject _prefab;

        // Per chest, so a chest already being pinged is replaced rather than given another
        // ring of lights over it.
        private static readonly Dictionary<Component, Ping> Active = new Dictionary<Component, Ping>();

        private Component _target;
        private Color _colour;
        private float _age;

        private readonly List<GameObject> _motes = new List<GameObject>();
        private readonly Dictionary<Renderer, MaterialPropertyBlock> _lit = new Dictionary<Renderer, MaterialPropertyBlock>();
        private readonly List<GameObject> _marks = new List<GameObject>();
        private Material _outline;

        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        public static void Send(Vector3 from, Component target, Color colour)
        {
            if (target == null)
            {
                return;
            }

            // A chest can be reported on more than once in a row. Only the newest stays; the
            // older one is not worth a second set of lights and outline meshes over the same
            // chest.
            Ping existing;
            if (Active.TryGetValue(target, out existing) && existing != null)
            {
                // Cleared now rather than left to OnDestroy, because Destroy only takes effect at
                // the end of the frame. The old ping's tint must already be gone when Highlight
                // below records the chest's property blocks as the originals. Otherwise this ping
                // would later restore the old tint.
                existing.Clear();
                Destroy(existing.gameObject);
            }

            GameObject go = new GameObject("quavevio_ping");
            Ping ping = go.AddComponent<Ping>();
            ping._target = target;
            ping._colour = colour;
            Active[target] = ping;
            ping.Begin(from);
        }

        /// <summary>
        /// The particle prefab the motes are copied from, looked up once. Null when the game
        /// has none of the candidates, in which case the ping is lights only.
        /// </summary>
        private static GameObject Prefab()
        {
            // The result is cached even when it is null, so a missing prefab is looked up only
            // once per session.
            if (_prefabChecked)
            {
                return _prefab;
            }

            _prefabChecked = true;
            // The item sparkle first, the pickables' wisp if that is missing.
            string[] names = { "fx_ItemSparkles", "vfx_pick_wisp" };
            foreach (string name in names)
            {
                _prefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab(name);
                if (_prefab != null)
                {
                    QUAVEVIOPlugin.Log.LogInfo("ping particles: " + name);
                    return _prefab;
                }
            }

            QUAVEVIOPlugin.Log.LogWarning("no particle prefab found; ping will be lights only");
            return null;
        }

        private void Begin(Vector3 from)
        {
            Vector3 to = _target.transform.position + Vector3.up * 0.6f;
            float distance = Vector3.Distance(from, to);
            // Distance over spacing gives the mote count. A chest 7 m away gets 7 / 0.7 = 10
            // motes. The floor of 2 keeps count - 1 above zero in the Lerp below. Past 40 motes
            // (about 28 m) the motes spread further apart instead of growing in number.
            int count = Mathf.Clamp(Mathf.RoundToInt(distance / Spacing), 2, MaxMotes);

            GameObject prefab = Prefab();

            for (int i = 0; i < count; i++)
            {
                Vector3 pos = Vector3.Lerp(from, to, i / (float)(count - 1));
                GameObject mote;
                if (prefab != null)
                {
                    mote = Instantiate(prefab, pos, Quaternion.identity);
                    Sanitise(mote);
                    Recolour(mote);
                }
                else
                {
                    mote = new GameObject("mote");
                    mote.transform.position = pos;
                }

                // Added after Sanitise on purpose: Sanitise gathered the copy's lights before this
                // one existed. Its deferred Destroy removes only the prefab's own lights, leaving
                // this glow in the ping colour.
                Light glow = mote.AddComponent<Light>();
                glow.type = LightType.Point;
                glow.color = _colour;
                glow.range = 1.6f;
                glow.intensity = 0.6f;
                glow.shadows = LightShadows.None;
                _motes.Add(mote);
            }

            // The trail points from outside to the chest; the chest end can be lost against
            // distant terrain, so the chest itself is marked separately. Both go when the
            // ping ends.
            Highlight();
        }

        /// <summary>
        /// The particle prefabs can carry a ZNetView, colliders and bodies. A throwaway copy
        /// keeps none of that: it must not be a network object, nor bump into anything.
        /// </summary>
        private static void Sanitise(GameObject go)
        {
            foreach (ZNetView zns in go.GetComponentsInChildren<ZNetView>(true))
            {
                Destroy(zns);
            }

            foreach (Collider col in go.GetComponentsInChildren<Collider>(true))
            {
                Destroy(col);
            }

            foreach (Rigidbody body in go.GetComponentsInChildren<Rigidbody>(true))
            {
                Destroy(body);
            }

            // Not named, to keep Unity's sound off this assembly's import list. A copied clip
            // would play anyway, from wherever the copy happens to be.
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                // Guarded because GetComponentsInChildren can return null entries.
                if (c != null && c.GetType().Name == "AudioSource")
                {
                    Destroy(c);
                }
            }

            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                Destroy(l);
            }
        }

        /// <summary>
        /// Tints every particle system and renderer of a copy and stops its particles from
        /// moving, so they stay where they were placed.
        /// </summary>
        private void Recolour(GameObject go)
        {
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = ps.main;
                main.startColor = _colour;
                main.startSpeed = 0f;
                main.gravityModifier = 0f;
                // Local space keeps the particles on the mote's own transform. Together with zero
                // speed and gravity and the modules disabled below, nothing carries them off the
                // line.
                main.simulationSpace = ParticleSystemSimulationSpace.Local;

                ParticleSystem.VelocityOverLifetimeModule vel = ps.velocityOverLifetime;
                vel.enabled = false;
                ParticleSystem.ForceOverLifetimeModule force = ps.forceOverLifetime;
                force.enabled = false;
                ParticleSystem.NoiseModule noise = ps.noise;
                noise.enabled = false;
                ParticleSystem.InheritVelocityModule inherit = ps.inheritVelocity;
                inherit.enabled = false;
            }

            // The colour is a material property, set through a block rather than by replacing
            // the material.
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>(true))
            {
                // The renderer's existing block is read first so the properties it already sets
                // are kept.
                MaterialPropertyBlock block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                block.SetColor(ColorId, _colour);
                block.SetColor(EmissionId, _colour);
                r.SetPropertyBlock(block);
            }
        }

        /// <summary>
        /// Marks the chest itself: its renderers are tinted towards the ping colour (the
        /// original property blocks are kept to be written back), an outline shows it through
        /// walls, a lamp lights it, and a ring of motes circles it.
        /// </summary>
        private void Highlight()
        {
            foreach (Renderer r in _target.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null)
                {
                    continue;
                }

                // Two reads of the same block: one is kept untouched to be written back in Clear,
                // the other is changed.
                MaterialPropertyBlock original = new MaterialPropertyBlock();
                r.GetPropertyBlock(original);
                MaterialPropertyBlock tinted = new MaterialPropertyBlock();
                r.GetPropertyBlock(tinted);
                // Only part way towards the ping colour. For red, Lerp(white, red, 0.55) gives (1,
                // 0.45, 0.45), so the chest's own texture still shows.
                tinted.SetColor(ColorId, Color.Lerp(Color.white, _colour, HighlightStrength));
                r.SetPropertyBlock(tinted);
                _lit[r] = original;
            }

            // This runs after the tint loop, so the outline renderers it adds are never tinted or
            // recorded in _lit. They are children of the chest, so the bounds below include them.
            Silhouette();

            // Starts as a 1 m cube at the chest's pivot, so a chest without renderers still has a
            // size. The lamp range is at least 4: a 1 x 1 x 1 box gives 1.73 x 2 = 3.46, so 4 is
            // used.
            Bounds bounds = new Bounds(_target.transform.position, Vector3.one);
            foreach (Renderer r in _target.GetComponentsInChildren<Renderer>(true))
            {
                if (r != null)
                {
                    bounds.Encapsulate(r.bounds);
                }
            }

            GameObject lamp = new GameObject("quavevio_ping_lamp");
            lamp.transform.position = bounds.center;
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = _colour;
            light.range = Mathf.Max(4f, bounds.size.magnitude * 2f);
            light.intensity = 2.2f;
            light.shadows = LightShadows.None;
            _marks.Add(lamp);

            GameObject prefab = Prefab();
            if (prefab == null)
            {
                return;
            }

            // A 1 m cube has extents of magnitude 0.87, giving a ring radius of 0.69. The floor is
            // 0.5.
            float radius = Mathf.Max(0.5f, bounds.extents.magnitude * 0.8f);
            for (int i = 0; i < 6; i++)
            {
                float angle = i / 6f * Mathf.PI * 2f;
                Vector3 pos = bounds.center + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                // Ring motes go into _marks, not _motes, so they outlast the trail and stay until
                // the ping ends.
                GameObject ring = Instantiate(prefab, pos, Quaternion.identity);
                Sanitise(ring);
                Recolour(ring);
                _marks.Add(ring);
            }
        }

        /// <summary>
        /// A slightly enlarged copy of each of the chest's meshes, drawn in the ping colour
        /// over everything, so the chest can be seen through walls.
        /// </summary>
        private void Silhouette()
        {
            Shader shader = Shader.Find("Hidden/Internal-Colored");
            if (shader == null)
            {
                QUAVEVIOPlugin.Log.LogWarning("no Internal-Colored shader; chest will not show through walls");
                return;
            }

            // Kept in _outline because HideAndDontSave keeps Unity from unloading it; Clear
            // destroys it.
            Material material = _outline = new Material(shader);
            material.hideFlags = HideFlags.HideAndDontSave;
            material.SetColor(ColorId, _colour);
            // Always passes the depth test, so the outline is drawn over walls. With ZWrite 0 it
            // hides nothing behind it. Queue 4000 draws it after the opaque and transparent
            // geometry.
            material.SetInt("_ZTest", (int)CompareFunction.Always);
            material.SetInt("_ZWrite", 0);
            material.SetInt("_Cull", (int)CullMode.Off);
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha);
            material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha);
            material.renderQueue = 4000;

            foreach (MeshFilter filter in _target.GetComponentsInChildren<MeshFilter>(true))
            {
                if (filter.sharedMesh == null)
                {
                    continue;
                }

                MeshRenderer source = filter.GetComponent<MeshRenderer>();
                // Disabled renderers are skipped so hidden parts of the chest are not outlined.
                if (source == null || !source.enabled)
                {
                    continue;
                }

                GameObject outline = new GameObject("quavevio_ping_outline", typeof(MeshFilter), typeof(MeshRenderer));
                // Parented to the mesh, so the outline moves with the chest and goes when the
                // chest goes. It is scaled 4% about the mesh's pivot.
                outline.transform.SetParent(filter.transform, false);
                outline.transform.localPosition = Vector3.zero;
                outline.transform.localRotation = Quaternion.identity;
                outline.transform.localScale = Vector3.one * 1.04f;
                outline.GetComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
                MeshRenderer shown = outline.GetComponent<MeshRenderer>();
                shown.sharedMaterial = material;
                shown.shadowCastingMode = ShadowCastingMode.Off;
                shown.receiveShadows = false;
                _marks.Add(outline);
            }
        }

        private void Update()
        {
            _age += Time.deltaTime;

            // The ping object is not parented to the chest, so it must notice on its own when the
            // chest is gone.
            if (_target == null)
            {
                // The chest was removed mid-ping. Nothing left to report on.
                Destroy(gameObject);
                return;
            }

            // The trail lapses but the chest does not: it stays lit until the ping is over.
            if (_age >= LineSeconds && _motes.Count > 0)
            {
                ClearMotes();
            }

            if (_age >= HighlightSeconds)
            {
                Destroy(gameObject);
            }
        }

        private void ClearMotes()
        {
            foreach (GameObject mote in _motes)
            {
                if (mote != null)
                {
                    Destroy(mote);
                }
            }

            _motes.Clear();
        }

        private void Forget()
        {
            Ping current;
            // ReferenceEquals, not ==, because a destroyed chest compares equal to null under
            // Unity yet is still the key in Active. This way the entry of a removed chest is
            // dropped too. The current == this test leaves a newer ping on the same chest in
            // place.
            if (!ReferenceEquals(_target, null) && Active.TryGetValue(_target, out current) && current == this)
            {
                Active.Remove(_target);
            }
        }

        private void Clear()
        {
            ClearMotes();

            foreach (GameObject mark in _marks)
            {
                if (mark != null)
                {
                    Destroy(mark);
                }
            }

            _marks.Clear();

            // Each renderer gets back the property block it had before the ping.
            foreach (KeyValuePair<Renderer, MaterialPropertyBlock> kv in _lit)
            {
                // A renderer destroyed with its chest is skipped.
                if (kv.Key != null)
                {
                    kv.Key.SetPropertyBlock(kv.Value);
                }
            }

            _lit.Clear();

            if (_outline != null)
            {
                Destroy(_outline);
            }

            _outline = null;
        }

        private void OnDestroy()
        {
            Clear();
            Forget();
        }
    }
}
