// Stand-in for Unity's ParticleSystem: no particles are drawn; the module structs write through to
// the system's own values, and Play/Stop/Emit keep its state and a particle count.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Particle counts here change only through Play, Emit, Clear, SetParticles and a Stop with
    /// StopEmittingAndClear, never through lifetimes or the emission rate over time.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, ConeVolume = 7, Circle = 10, SingleSidedEdge = 12, MeshRenderer = 13, SkinnedMeshRenderer = 14, BoxShell = 15, BoxEdge = 16, Donut = 17, Rectangle = 18, Sprite = 19, SpriteRenderer = 20 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    public sealed class ParticleSystem : Component
    {
        internal MinMaxGradient _startColor = new MinMaxGradient(Color.white), _colorOverLifetime = new MinMaxGradient(Color.white), _trailColorOverLifetime = new MinMaxGradient(Color.white), _trailColorOverTrail = new MinMaxGradient(Color.white);
        internal MinMaxCurve _startSpeed = 5f, _startLifetime = 5f, _startSize = 1f, _rateOverTime = 10f, _gravityModifier = 0f, _startRotation = 0f, _velX = 0f, _velY = 0f, _velZ = 0f, _speedModifier = 1f;
        internal ParticleSystemSimulationSpace _simulationSpace;
        internal ParticleSystemScalingMode _scalingMode = ParticleSystemScalingMode.Local;
        internal MinMaxGradient _colorBySpeed = new MinMaxGradient(Color.white);
        internal List<ParticleSystem> _subEmitters = new List<ParticleSystem>();
        internal bool _colorBySpeedEnabled;
        internal bool _loop = true, _playOnAwake = true, _emissionEnabled = true, _shapeEnabled = true, _colorEnabled, _velocityEnabled, _trailsEnabled;
        internal float _duration = 5f, _simulationSpeed = 1f, _shapeRadius = 1f, _shapeAngle = 25f, _shapeRadiusThickness = 1f;
        internal int _maxParticles = 1000;
        internal ParticleSystemShapeType _shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 _shapeRotation, _shapePosition, _shapeScale = Vector3.one;
        private bool _playing, _emitting;
        private int _count;
        private float _startedAt;

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public TrailModule trails => new TrailModule(this);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(this);
        public SubEmittersModule subEmitters => new SubEmittersModule(this);
        public bool isPlaying => _playing && !destroyed;
        public int particleCount => _count;
        /// <summary>
        /// Gives the seconds since playback began without wrapping at duration, unlike Unity, whose
        /// time is the position within the current loop; the setter is ignored here, while Unity
        /// seeks the system to the given time.
        /// </summary>
        public float time { get => _playing ? Time.time - _startedAt : 0f; set { } }

        private void Awake() { if (_playOnAwake) Play(false); }

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            _playing = _emitting = true; _startedAt = Time.time;
            // Play gives at least one particle at once, capped by the maximum, while in Unity the
            // count starts from what is alive and grows only as the system emits.
            _count = Mathf.Min(_maxParticles, Mathf.Max(_count, 1));
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.Play(false);
        }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            _emitting = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) { _playing = false; _count = 0; }
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.Stop(false, stopBehavior);
        }
        /// <summary>
        /// Empty here, where Unity freezes the system's simulation.
        /// </summary>
        public void Pause(bool withChildren = true) { }
        public void Clear() => Clear(true);
        public void Clear(bool withChildren)
        {
            _count = 0;
            if (withChildren) foreach (var child in GetComponentsInChildren<ParticleSystem>(true)) if (child != this) child.Clear(false);
        }
        public void Emit(int count) { _count = Mathf.Min(_maxParticles, _count + count); if (!_playing) { _playing = true; _startedAt = Time.time; } }
        /// <summary>
        /// The emit parameters are ignored; Unity applies their position, velocity, color, size and
        /// lifetime to the emitted particles.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        /// <summary>
        /// Leaves the array untouched and only returns how many particles would fit, whereas Unity
        /// copies the live particles into it.
        /// </summary>
        public int GetParticles(Particle[] particles) => Mathf.Min(_count, particles?.Length ?? 0);
        /// <summary>
        /// Only the size counts here and the particle data is dropped, where Unity replaces the
        /// live particles with it.
        /// </summary>
        public void SetParticles(Particle[] particles, int size) { _count = Mathf.Min(size, _maxParticles); }

        public struct EmitParams { public Vector3 position { get; set; } public Vector3 velocity { get; set; } public Color32 startColor { get; set; } public float startSize { get; set; } public float startLifetime { get; set; } }
        public struct Particle { public Color32 startColor { get; set; } }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; this.color = color; colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; color = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; this.gradient = gradient; color = gradient?.Evaluate(0f) ?? Color.white; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; gradient = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float t) => mode == ParticleSystemGradientMode.Gradient && gradient != null ? gradient.Evaluate(t) : mode == ParticleSystemGradientMode.TwoColors ? Color.Lerp(colorMin, colorMax, t) : color;
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; constant = max; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; this.curve = curve; constant = constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(t) * curveMultiplier : mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, t) : constant;
        }

        public struct MainModule
        {
            private readonly ParticleSystem _p;
            internal MainModule(ParticleSystem p) { _p = p; }
            public MinMaxGradient startColor { get => _p._startColor; set => _p._startColor = value; }
            public MinMaxCurve startSpeed { get => _p._startSpeed; set => _p._startSpeed = value; }
            public MinMaxCurve startLifetime { get => _p._startLifetime; set => _p._startLifetime = value; }
            public MinMaxCurve startSize { get => _p._startSize; set => _p._startSize = value; }
            public MinMaxCurve gravityModifier { get => _p._gravityModifier; set => _p._gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => _p._simulationSpace; set => _p._simulationSpace = value; }
            public bool loop { get => _p._loop; set => _p._loop = value; }
            public bool playOnAwake { get => _p._playOnAwake; set => _p._playOnAwake = value; }
            public float duration { get => _p._duration; set => _p._duration = value; }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem _p;
            internal EmissionModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._emissionEnabled; set => _p._emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => _p._rateOverTime; set => _p._rateOverTime = value; }
        }

        public struct ShapeModule
        {
            private readonly ParticleSystem _p;
            internal ShapeModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._shapeEnabled; set => _p._shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => _p._shapeType; set => _p._shapeType = value; }
            public float radius { get => _p._shapeRadius; set => _p._shapeRadius = value; }
            public float angle { get => _p._shapeAngle; set => _p._shapeAngle = value; }
            public float radiusThickness { get => _p._shapeRadiusThickness; set => _p._shapeRadiusThickness = value; }
            public Vector3 rotation { get => _p._shapeRotation; set => _p._shapeRotation = value; }
            public Vector3 position { get => _p._shapePosition; set => _p._shapePosition = value; }
            public Vector3 scale { get => _p._shapeScale; set => _p._shapeScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem _p;
            internal ColorOverLifetimeModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._colorEnabled; set => _p._colorEnabled = value; }
            public MinMaxGradient color { get => _p._colorOverLifetime; set => _p._colorOverLifetime = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            private readonly ParticleSystem _p;
            internal VelocityOverLifetimeModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._velocityEnabled; set => _p._velocityEnabled = value; }
            public MinMaxCurve x { get => _p._velX; set => _p._velX = value; }
            public MinMaxCurve y { get => _p._velY; set => _p._velY = value; }
            public MinMaxCurve z { get => _p._velZ; set => _p._velZ = value; }
            /// <summary>
            /// Reads the main module's simulation space and drops any value set, while Unity keeps
            /// this module's own space.
            /// </summary>
            public ParticleSystemSimulationSpace space { get => _p._simulationSpace; set { } }
        }

        public struct ColorBySpeedModule
        {
            private readonly ParticleSystem _p;
            internal ColorBySpeedModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._colorBySpeedEnabled; set => _p._colorBySpeedEnabled = value; }
            public MinMaxGradient color { get => _p._colorBySpeed; set => _p._colorBySpeed = value; }
        }

        public struct SubEmittersModule
        {
            private readonly ParticleSystem _p;
            internal SubEmittersModule(ParticleSystem p) { _p = p; }
            public int subEmittersCount => _p._subEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => _p._subEmitters[index];
        }

        public struct TrailModule
        {
            private readonly ParticleSystem _p;
            internal TrailModule(ParticleSystem p) { _p = p; }
            public bool enabled { get => _p._trailsEnabled; set => _p._trailsEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => _p._trailColorOverLifetime; set => _p._trailColorOverLifetime = value; }
            public MinMaxGradient colorOverTrail { get => _p._trailColorOverTrail; set => _p._trailColorOverTrail = value; }
        }
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Material trailMaterial { get; set; }
        public Mesh mesh { get; set; }
    }
}
