// Stand-in for the Unity engine: cameras, lights and particle systems as plain data (nothing is drawn here), and small enums.
using System;

namespace UnityEngine
{
    public enum Space { World = 0, Self = 1 }
    /// <summary>
    /// Only Spot and Point are declared here, at Unity's values; Unity's LightType also has
    /// Directional (1) and area types, which this stub cannot name.
    /// </summary>
    public enum LightType { Spot = 0, Point = 2 }
    public enum LightShadows { None = 0 }
    public enum ParticleSystemScalingMode { Hierarchy = 0, Local = 1 }
    public enum ParticleSystemSimulationSpace { Local = 0 }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public Rect rect { get; set; } = new Rect(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0);

        // The first enabled, active camera tagged "MainCamera", as the engine looks it up.
        public static Camera main
        {
            get
            {
                foreach (var c in FindObjectsOfType<Camera>())
                    if (c.enabled && c.CompareTag("MainCamera")) return c;
                return null;
            }
        }

        // Copies the other camera's settings, and its placement and layer, as the engine does.
        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            depth = other.depth; rect = other.rect; targetTexture = other.targetTexture; orthographic = other.orthographic;
            orthographicSize = other.orthographicSize; cullingMask = other.cullingMask; backgroundColor = other.backgroundColor;
            transform.position = other.transform.position;
            transform.rotation = other.transform.rotation;
            gameObject.layer = other.gameObject.layer;
        }

    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
    }

    public sealed class ParticleSystemRenderer : Renderer { }

    public sealed class ParticleSystem : Component
    {
        // The modules are views onto this shared data, so changing a module's copy changes the system, as in the engine.
        internal sealed class Data
        {
            public MinMaxGradient startColor = new MinMaxGradient(Color.white);
            public MinMaxCurve startSpeed = 5, startSize = 1, startLifetime = 5, gravityModifier = 0, rateOverTime = 10;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            public bool loop = true, playOnAwake = true, emission = true, force, inherit, noise, velocity;
        }
        internal Data d = new Data();
        private bool? playing;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ForceOverLifetimeModule forceOverLifetime => new ForceOverLifetimeModule(this);
        public InheritVelocityModule inheritVelocity => new InheritVelocityModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        /// <summary>
        /// Play only records a flag on this system and, by default, its children; no particles are
        /// emitted or simulated here, unlike Unity.
        /// </summary>
        public void Play(bool withChildren = true) => Each(withChildren, p => p.playing = true);
        private void Each(bool withChildren, Action<ParticleSystem> a)
        {
            if (withChildren) foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) a(p);
            else a(this);
        }

        /// <summary>
        /// This stub keeps no curve mode, and constant is stored apart from constantMax, whereas in
        /// Unity constant reads and writes the same value as constantMax.
        /// </summary>
        public struct MinMaxCurve
        {
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public MinMaxCurve(float constant) { this.constant = constant; constantMin = constantMax = constant; }
            public MinMaxCurve(float min, float max) { constant = max; constantMin = min; constantMax = max; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public MinMaxGradient(Color color) { this.color = color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { color = max; colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }
        public struct MainModule
        {
            private readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxGradient startColor { get => ps.d.startColor; set => ps.d.startColor = value; }
            public MinMaxCurve startSpeed { get => ps.d.startSpeed; set => ps.d.startSpeed = value; }
            public MinMaxCurve gravityModifier { get => ps.d.gravityModifier; set => ps.d.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => ps.d.simulationSpace; set => ps.d.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => ps.d.scalingMode; set => ps.d.scalingMode = value; }
        }
        public struct EmissionModule
        {
            private readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.d.emission; set => ps.d.emission = value; }
        }
        public struct ForceOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal ForceOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.d.force; set => ps.d.force = value; }
        }
        public struct InheritVelocityModule
        {
            private readonly ParticleSystem ps;
            internal InheritVelocityModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.d.inherit; set => ps.d.inherit = value; }
        }
        public struct NoiseModule
        {
            private readonly ParticleSystem ps;
            internal NoiseModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.d.noise; set => ps.d.noise = value; }
        }
        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem ps;
            internal VelocityOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get => ps.d.velocity; set => ps.d.velocity = value; }
        }
    }
}
