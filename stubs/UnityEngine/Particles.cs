// Stand-in for the Unity engine (UnityEngine.dll and its modules): see README.md.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Each system keeps its settings and particles in one State object, which the module structs
    /// read and write. Particles are advanced on demand from the elapsed game time rather than
    /// every frame. The enums hold only some of the engine's members, with no SphereShell, Mesh or
    /// TwoCurves, but the members shown keep the engine's numeric values.
    /// </summary>
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemScalingMode { Hierarchy, Local }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemRenderMode { Billboard, Stretch }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Circle = 10 }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoConstants = 3 }
    public enum ParticleSystemCullingMode { Pause = 2 }
    public enum ParticleSystemNoiseQuality { Low, High = 2 }

    // Nothing is drawn, but particles are kept: emission by rate and shape, Emit, ageing,
    // velocity and gravity are simulated lazily from Time.time, and by Simulate.
    // The modules are handles on the system's state: a setter on a copy changes the system.
    public sealed class ParticleSystem : Component
    {
        internal sealed class State
        {
            public bool loop = true, playOnAwake = true, prewarm;
            public float duration = 5f;
            public MinMaxCurve startLifetime = 5f, startSpeed = 5f, startSize = 1f, startRotation = 0f, gravityModifier = 0f;
            public MinMaxGradient startColor = new Color(1f, 1f, 1f, 1f);
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemScalingMode scalingMode = ParticleSystemScalingMode.Local;
            /// <summary>
            /// cullingMode starts at 0, which has no name in this enum; in the engine 0 is
            /// Automatic, the default. Nothing here reads this field.
            /// </summary>
            public ParticleSystemCullingMode cullingMode;
            public int maxParticles = 1000;

            public bool emEnabled = true;
            public MinMaxCurve rateOverTime = 10f;

            public bool shEnabled = true;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public float radius = 1f, radiusThickness = 1f, arc = 360f, angle = 25f;
            public Vector3 shRotation, shScale = new Vector3(1f, 1f, 1f);

            public bool colEnabled, cbsEnabled, trEnabled, solEnabled, volEnabled, lightsEnabled, collEnabled, noiseEnabled;
            public MinMaxGradient col = new Color(1f, 1f, 1f, 1f), cbsCol = new Color(1f, 1f, 1f, 1f);
            public MinMaxGradient trCol = new Color(1f, 1f, 1f, 1f), trColOverTrail = new Color(1f, 1f, 1f, 1f);
            public MinMaxCurve sol = 1f, vx, vy, vz, orbX, orbY, orbZ, noiseStrength = 1f;
            public ParticleSystemSimulationSpace volSpace;
            public float noiseFrequency = 0.5f;
            public ParticleSystemNoiseQuality noiseQuality = ParticleSystemNoiseQuality.High;

            public bool playing = true, emitting = true, paused;
            public float time, lastSync = -1f, emitAcc;
            public List<Particle> parts = new List<Particle>();
        }

        internal State _s = new State();

        // The engine gives every particle system a renderer (its RequireComponent).
        public ParticleSystem()
        {
            if (gameObject != null && gameObject.GetComponent<ParticleSystemRenderer>() == null) gameObject.AddComponent<ParticleSystemRenderer>();
        }

        public MainModule main => new MainModule(_s);
        public EmissionModule emission => new EmissionModule(_s);
        public ShapeModule shape => new ShapeModule(_s);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(_s);
        public ColorBySpeedModule colorBySpeed => new ColorBySpeedModule(_s);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(_s);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(_s);
        public TrailModule trails => new TrailModule(_s);
        public LightsModule lights => new LightsModule(_s);
        public CollisionModule collision => new CollisionModule(_s);
        public NoiseModule noise => new NoiseModule(_s);

        public bool isPlaying { get { Sync(); return _s.playing; } }

        IEnumerable<ParticleSystem> Family(bool withChildren) =>
            withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };

        public void Play(bool withChildren = true)
        {
            foreach (var p in Family(withChildren))
            {
                p.Sync();
                var s = p._s;
                if (!s.playing && !s.paused) { s.time = 0f; s.emitAcc = 0f; }
                s.playing = s.emitting = true; s.paused = false;
            }
        }
        public void Stop(bool withChildren = true, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            foreach (var p in Family(withChildren))
            {
                p.Sync();
                p._s.playing = p._s.emitting = p._s.paused = false;
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) p._s.parts.Clear();
            }
        }
        public bool IsAlive(bool withChildren = true)
        {
            foreach (var p in Family(withChildren))
            {
                p.Sync();
                if ((p._s.playing && p._s.emitting) || p._s.parts.Count > 0) return true;
            }
            return false;
        }

        // Fast-forwards by t seconds, then pauses, as the engine does.
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true)
        {
            // fixedTimeStep is ignored in this stub. Advance always splits the time into steps of
            // at most a thirtieth of a second, unlike the engine, which uses its fixed time step
            // when asked.
            foreach (var p in Family(withChildren))
            {
                var s = p._s;
                if (restart) { s.parts.Clear(); s.time = 0f; s.emitAcc = 0f; s.emitting = true; }
                s.playing = true;
                p.Advance(t);
                s.paused = true; s.playing = false;
                s.lastSync = Time.time;
            }
        }

        public void Emit(int count)
        {
            Sync();
            for (int i = 0; i < count && _s.parts.Count < _s.maxParticles; i++) _s.parts.Add(Spawn());
        }
        public void Emit(EmitParams emitParams, int count)
        {
            Sync();
            for (int i = 0; i < count && _s.parts.Count < _s.maxParticles; i++)
            {
                var p = Spawn();
                if (emitParams._pos) p.position = emitParams._position;
                if (emitParams._vel) p.velocity = emitParams._velocity;
                if (emitParams._life) p.startLifetime = p.remainingLifetime = emitParams._startLifetime;
                if (emitParams._col) p.startColor = emitParams._startColor;
                _s.parts.Add(p);
            }
        }

        public int GetParticles(Particle[] particles)
        {
            Sync();
            int n = Math.Min(particles.Length, _s.parts.Count);
            _s.parts.CopyTo(0, particles, 0, n);
            return n;
        }

        // Brings the particles up to Time.time (an inactive or paused system does not move).
        void Sync()
        {
            float now = Time.time;
            float dt = _s.lastSync < 0f ? 0f : now - _s.lastSync;
            _s.lastSync = now;
            if (dt <= 0f || _s.paused || gameObject == null || !gameObject.activeInHierarchy) return;
            if (_s.playing || _s.parts.Count > 0) Advance(dt);
        }

        void Advance(float dt)
        {
            var s = _s;
            int steps = Math.Clamp((int)Math.Ceiling(dt * 30f), 1, 300);
            float h = dt / steps;
            for (int k = 0; k < steps; k++)
            {
                // Gravity here is a fixed -9.81 on y, with the modifier read at time 0 and its
                // midpoint. The engine scales Physics.gravity instead and evaluates the modifier
                // over the system's time.
                float g = -9.81f * s.gravityModifier.Evaluate(0f, 0.5f) * h;
                for (int i = s.parts.Count - 1; i >= 0; i--)
                {
                    var p = s.parts[i];
                    p.remainingLifetime -= h;
                    if (p.remainingLifetime <= 0f) { s.parts.RemoveAt(i); continue; }
                    float f = 1f - p.remainingLifetime / Math.Max(1e-4f, p.startLifetime);
                    p.velocity = new Vector3(p.velocity.x, p.velocity.y + g, p.velocity.z);
                    Vector3 v = p.velocity;
                    // Only the linear x, y and z curves move particles here, taken at their
                    // midpoint where the engine picks per particle. The orbital curves, the
                    // velocity space, noise, collision, lights, colour and trail settings are
                    // stored but never change the particles, as they do in the engine.
                    if (s.volEnabled) v = new Vector3(v.x + s.vx.Evaluate(f, 0.5f), v.y + s.vy.Evaluate(f, 0.5f), v.z + s.vz.Evaluate(f, 0.5f));
                    p.position = new Vector3(p.position.x + v.x * h, p.position.y + v.y * h, p.position.z + v.z * h);
                    s.parts[i] = p;
                }
                if (s.playing && s.emitting)
                {
                    if (!s.loop && s.time >= s.duration) s.emitting = false;
                    else if (s.emEnabled)
                    {
                        s.emitAcc += s.rateOverTime.Evaluate(s.time / Math.Max(1e-4f, s.duration), Random.value) * h;
                        for (; s.emitAcc >= 1f; s.emitAcc -= 1f)
                            if (s.parts.Count < s.maxParticles) s.parts.Add(Spawn());
                    }
                }
                s.time += h;
                if (s.loop && s.time >= s.duration) s.time -= s.duration;
            }
            if (s.playing && !s.emitting && s.parts.Count == 0) s.playing = false;
        }

        // A new particle from the shape, in the simulation space.
        Particle Spawn()
        {
            var s = _s;
            float t = s.time / Math.Max(1e-4f, s.duration);
            Vector3 pos = Vector3.zero, dir;
            if (!s.shEnabled) dir = Random.onUnitSphere;
            else
            {
                float thick = Math.Clamp(s.radiusThickness, 0f, 1f);
                switch (s.shapeType)
                {
                    case ParticleSystemShapeType.Box:
                        pos = new Vector3(Random.value - 0.5f, Random.value - 0.5f, Random.value - 0.5f);
                        dir = new Vector3(0f, 0f, 1f);
                        break;
                    case ParticleSystemShapeType.Circle:
                    case ParticleSystemShapeType.Cone:
                    {
                        // In this stub the arc applies only to Circle, and Cone always spreads
                        // over 360 degrees. The engine's cone also honours its arc.
                        double a = Random.value * (s.shapeType == ParticleSystemShapeType.Circle ? s.arc : 360f) * Math.PI / 180.0;
                        float r = s.radius * (1f - thick + thick * (float)Math.Sqrt(Random.value));
                        var radial = new Vector3((float)Math.Cos(a), (float)Math.Sin(a), 0f);
                        pos = radial * r;
                        if (s.shapeType == ParticleSystemShapeType.Circle) dir = radial;
                        else
                        {
                            double cone = s.angle * Math.PI / 180.0, k = s.radius > 0f ? r / s.radius : 0f;
                            dir = new Vector3(radial.x * (float)(Math.Sin(cone) * k), radial.y * (float)(Math.Sin(cone) * k), (float)Math.Cos(cone)).normalized;
                        }
                        break;
                    }
                    default:
                        dir = Random.onUnitSphere;
                        if (s.shapeType == ParticleSystemShapeType.Hemisphere && dir.z < 0f) dir = new Vector3(dir.x, dir.y, -dir.z);
                        pos = dir * (s.radius * (1f - thick + thick * (float)Math.Cbrt(Random.value)));
                        break;
                }
                var rot = Quaternion.Euler(s.shRotation);
                pos = rot * Vector3.Scale(pos, s.shScale);
                dir = rot * dir;
            }
            Vector3 vel = dir * s.startSpeed.Evaluate(t, Random.value);
            if (s.simulationSpace == ParticleSystemSimulationSpace.World)
            {
                pos = transform.TransformPoint(pos);
                vel = transform.TransformDirection(vel);
            }
            float life = s.startLifetime.Evaluate(t, Random.value);
            Color c = s.startColor.Pick(Random.value);
            return new Particle
            {
                position = pos, velocity = vel, startLifetime = life, remainingLifetime = life,
                startSize = s.startSize.Evaluate(t, Random.value),
                startColor = new Color32((byte)(Mathf.Clamp01(c.r) * 255f), (byte)(Mathf.Clamp01(c.g) * 255f), (byte)(Mathf.Clamp01(c.b) * 255f), (byte)(Mathf.Clamp01(c.a) * 255f)),
            };
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curveMax { get; set; }

            public MinMaxCurve(float constant) : this() { mode = ParticleSystemCurveMode.Constant; constantMax = constant; }
            public MinMaxCurve(float min, float max) : this() { mode = ParticleSystemCurveMode.TwoConstants; constantMin = min; constantMax = max; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { mode = ParticleSystemCurveMode.Curve; curveMultiplier = multiplier; curveMax = curve; }

            public float Evaluate(float time, float lerpFactor)
            {
                switch (mode)
                {
                    case ParticleSystemCurveMode.TwoConstants: return constantMin + (constantMax - constantMin) * lerpFactor;
                    case ParticleSystemCurveMode.Curve: return curveMax != null ? curveMax.Evaluate(time) * curveMultiplier : 0f;
                    default: return constantMax;
                }
            }
            // The engine's "...Multiplier" properties: the curve multiplier for curves, else the (max) constant.
            internal float Mult => mode == ParticleSystemCurveMode.Curve ? curveMultiplier : constantMax;
            internal MinMaxCurve WithMult(float v)
            {
                var c = this;
                if (mode == ParticleSystemCurveMode.Curve) c.curveMultiplier = v; else c.constantMax = v;
                return c;
            }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Color color { get => colorMax; set => colorMax = value; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public Gradient gradient { get => gradientMax; set => gradientMax = value; }

            public MinMaxGradient(Color color) : this() { mode = ParticleSystemGradientMode.Color; colorMax = color; }
            public MinMaxGradient(Color min, Color max) : this() { mode = ParticleSystemGradientMode.TwoColors; colorMin = min; colorMax = max; }
            public MinMaxGradient(Gradient gradient) : this() { mode = ParticleSystemGradientMode.Gradient; gradientMax = gradient; }
            public MinMaxGradient(Gradient min, Gradient max) : this() { mode = ParticleSystemGradientMode.TwoGradients; gradientMin = min; gradientMax = max; }

            internal Color Pick(float r)
            {
                switch (mode)
                {
                    case ParticleSystemGradientMode.TwoColors: return Color.Lerp(colorMin, colorMax, r);
                    // Gradient and TwoGradients sample at time 0 here. The engine samples a start
                    // colour gradient at the system's normalized time.
                    case ParticleSystemGradientMode.Gradient: return gradientMax != null ? gradientMax.Evaluate(0f) : colorMax;
                    case ParticleSystemGradientMode.RandomColor: return gradientMax != null ? gradientMax.Evaluate(r) : colorMax;
                    case ParticleSystemGradientMode.TwoGradients:
                        return gradientMin != null && gradientMax != null ? Color.Lerp(gradientMin.Evaluate(0f), gradientMax.Evaluate(0f), r) : colorMax;
                    default: return colorMax;
                }
            }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
        }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float startLifetime { get; set; }
            public float remainingLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }

            public float GetCurrentSize(ParticleSystem system)
            {
                var s = system._s;
                if (!s.solEnabled) return startSize;
                float f = 1f - remainingLifetime / Math.Max(1e-4f, startLifetime);
                // For two constants the size curve is taken at its midpoint here. The engine picks
                // a value per particle.
                return startSize * s.sol.Evaluate(f, 0.5f);
            }
        }

        public struct EmitParams
        {
            internal bool _pos, _vel, _life, _col;
            internal Vector3 _position, _velocity;
            internal float _startLifetime;
            internal Color32 _startColor;
            public Vector3 position { get => _position; set { _position = value; _pos = true; } }
            public Vector3 velocity { get => _velocity; set { _velocity = value; _vel = true; } }
            public float startLifetime { get => _startLifetime; set { _startLifetime = value; _life = true; } }
            public Color32 startColor { get => _startColor; set { _startColor = value; _col = true; } }
        }

        public struct MainModule
        {
            readonly State s;
            internal MainModule(State s) { this.s = s; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public float startSpeedMultiplier { get => s.startSpeed.Mult; set => s.startSpeed = s.startSpeed.WithMult(value); }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public float startSizeMultiplier { get => s.startSize.Mult; set => s.startSize = s.startSize.WithMult(value); }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.scalingMode; set => s.scalingMode = value; }
            public ParticleSystemCullingMode cullingMode { get => s.cullingMode; set => s.cullingMode = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
        }

        public struct EmissionModule
        {
            readonly State s;
            internal EmissionModule(State s) { this.s = s; }
            public bool enabled { get => s.emEnabled; set => s.emEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
            public float rateOverTimeMultiplier { get => s.rateOverTime.Mult; set => s.rateOverTime = s.rateOverTime.WithMult(value); }
        }

        public struct ShapeModule
        {
            readonly State s;
            internal ShapeModule(State s) { this.s = s; }
            public bool enabled { get => s.shEnabled; set => s.shEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
            public float radiusThickness { get => s.radiusThickness; set => s.radiusThickness = value; }
            public float arc { get => s.arc; set => s.arc = value; }
            public Vector3 rotation { get => s.shRotation; set => s.shRotation = value; }
            public Vector3 scale { get => s.shScale; set => s.shScale = value; }
        }

        public struct ColorOverLifetimeModule
        {
            readonly State s;
            internal ColorOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.colEnabled; set => s.colEnabled = value; }
            public MinMaxGradient color { get => s.col; set => s.col = value; }
        }

        public struct ColorBySpeedModule
        {
            readonly State s;
            internal ColorBySpeedModule(State s) { this.s = s; }
            public bool enabled { get => s.cbsEnabled; set => s.cbsEnabled = value; }
            public MinMaxGradient color { get => s.cbsCol; set => s.cbsCol = value; }
        }

        public struct SizeOverLifetimeModule
        {
            readonly State s;
            internal SizeOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.solEnabled; set => s.solEnabled = value; }
            public MinMaxCurve size { get => s.sol; set => s.sol = value; }
        }

        public struct VelocityOverLifetimeModule
        {
            readonly State s;
            internal VelocityOverLifetimeModule(State s) { this.s = s; }
            public bool enabled { get => s.volEnabled; set => s.volEnabled = value; }
            public ParticleSystemSimulationSpace space { get => s.volSpace; set => s.volSpace = value; }
            public MinMaxCurve x { get => s.vx; set => s.vx = value; }
            public MinMaxCurve y { get => s.vy; set => s.vy = value; }
            public MinMaxCurve z { get => s.vz; set => s.vz = value; }
            public MinMaxCurve orbitalX { get => s.orbX; set => s.orbX = value; }
            public MinMaxCurve orbitalY { get => s.orbY; set => s.orbY = value; }
            public MinMaxCurve orbitalZ { get => s.orbZ; set => s.orbZ = value; }
        }

        public struct TrailModule
        {
            readonly State s;
            internal TrailModule(State s) { this.s = s; }
            public bool enabled { get => s.trEnabled; set => s.trEnabled = value; }
            public MinMaxGradient colorOverLifetime { get => s.trCol; set => s.trCol = value; }
            public MinMaxGradient colorOverTrail { get => s.trColOverTrail; set => s.trColOverTrail = value; }
        }

        public struct LightsModule
        {
            readonly State s;
            internal LightsModule(State s) { this.s = s; }
            public bool enabled { get => s.lightsEnabled; set => s.lightsEnabled = value; }
        }

        public struct CollisionModule
        {
            readonly State s;
            internal CollisionModule(State s) { this.s = s; }
            public bool enabled { get => s.collEnabled; set => s.collEnabled = value; }
        }

        public struct NoiseModule
        {
            readonly State s;
            internal NoiseModule(State s) { this.s = s; }
            public bool enabled { get => s.noiseEnabled; set => s.noiseEnabled = value; }
            public MinMaxCurve strength { get => s.noiseStrength; set => s.noiseStrength = value; }
            public float frequency { get => s.noiseFrequency; set => s.noiseFrequency = value; }
            public ParticleSystemNoiseQuality quality { get => s.noiseQuality; set => s.noiseQuality = value; }
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public SpriteMaskInteraction maskInteraction { get; set; }
    }
}
