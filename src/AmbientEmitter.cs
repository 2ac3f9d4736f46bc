using UnityEngine;

namespace MutagenicWilds;

/// <summary>
///   One reusable particle system parented to a creature, using the shared material from AmbientArt.
/// </summary>
internal sealed class AmbientEmitter
{
    public readonly GameObject Go;
    public readonly ParticleSystem Ps;
    private readonly float _sMin, _sMax, _radius, _y;
    private bool _on;

    public bool Ok => Go != null && Ps != null;
    /// <summary>
    /// -1 sentinels make the first Set apply every value.
    /// </summary>
    private float _k = -1f, _h = -1f, _rate = -1f;
    /// <summary>
    /// A negative red channel can never equal a real colour, so the first colour is always applied;
    /// Off reads its alpha of 0 as set.
    /// </summary>
    private Color _col = new Color(-1f, 0, 0, 0);

    public AmbientEmitter(Transform parent, string name, int tex, float sizeMin, float sizeMax, float radius, float yFraction)
    {
        var mat = AmbientArt.Mat(tex);
        if (mat == null) return;   // degrade silently

        _sMin = sizeMin;
        _sMax = sizeMax;
        _radius = radius;
        _y = yFraction;

        Go = new GameObject("pm_amb_" + name);
        Go.transform.SetParent(parent, false);                       // local space: rides the creature
        Ps = Go.AddComponent<ParticleSystem>();
        // A fresh system may start playing; it is stopped and cleared so it stays silent until Set
        // gives a nonzero rate.
        Ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var r = Go.GetComponent<ParticleSystemRenderer>();
        r.renderMode = ParticleSystemRenderMode.Billboard;
        r.sharedMaterial = mat;
        r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        r.receiveShadows = false;

        var main = Ps.main;
        main.loop = true;
        main.playOnAwake = false;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.maxParticles = 60;
        main.simulationSpace = ParticleSystemSimulationSpace.Local;
        main.startRotation = 0f;

        var e = Ps.emission;
        e.enabled = true;
        e.rateOverTime = 0f;
    }

    /// <summary>Particle lifetime in seconds.</summary>
    public void Life(float seconds)
    {
        var main = Ps.main;
        main.startLifetime = seconds;
    }

    /// <summary>Gravity modifier for falling particles.</summary>
    public void Gravity(float g)
    {
        var main = Ps.main;
        main.gravityModifier = g;
    }

    public void Trail(float speed)
    {
        var main = Ps.main;
        // World simulation leaves particles behind as the creature moves, which overrides the
        // local space set in the constructor.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startSpeed = speed;
    }

    public void Fade(float fadeIn, float fadeOutAt)
    {
        var col = Ps.colorOverLifetime;
        col.enabled = true;
        var grad = new Gradient();
        grad.SetKeys(
            new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, fadeIn), new GradientAlphaKey(1f, fadeOutAt), new GradientAlphaKey(0f, 1f) });
        col.color = new ParticleSystem.MinMaxGradient(grad);
    }

    /// <summary>Velocity over lifetime in local space, with an optional orbit around Y.</summary>
    public void Drift(float x, float y, float z, float orbitalY = 0f)
    {
        var v = Ps.velocityOverLifetime;
        v.enabled = true;
        v.space = ParticleSystemSimulationSpace.Local;
        v.x = new ParticleSystem.MinMaxCurve(x);
        v.y = new ParticleSystem.MinMaxCurve(y);
        v.z = new ParticleSystem.MinMaxCurve(z);
        v.orbitalX = 0f;
        v.orbitalY = orbitalY;
        v.orbitalZ = 0f;
    }

    public void Grow(float to)
    {
        var s = Ps.sizeOverLifetime;
        s.enabled = true;
        s.size = new ParticleSystem.MinMaxCurve(1f,
            new AnimationCurve(new Keyframe(0f, 1f), new Keyframe(1f, to)));
    }

    public void Sphere()
    {
        var sh = Ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Sphere;
        sh.radiusThickness = 1f;     // particles appear anywhere inside the sphere
    }

    /// <summary>A ring on the ground.</summary>
    public void FlatCircle(bool edgeOnly)
    {
        var sh = Ps.shape;
        sh.enabled = true;
        sh.shapeType = ParticleSystemShapeType.Circle;
        sh.rotation = new Vector3(90f, 0, 0);          // lie flat
        sh.radiusThickness = edgeOnly ? 0f : 1f;       // 0 = spawn on the rim only
        sh.arc = 360f;                                 // NOT `angle` - for Circle that is the cone angle
    }

    /// <summary>Shape module off.</summary>
    public void NoShape()
    {
        var sh = Ps.shape;
        sh.enabled = false;
    }

    /// <summary>Applies size, height, colour and rate, touching the system only on a real change.</summary>
    public void Set(float sizeK, float height, Color col, float rate)
    {
        if (!Ok) return;

        if (Mathf.Abs(sizeK - _k) > 0.02f)
        {
            _k = sizeK;
            var main = Ps.main;
            main.startSize = new ParticleSystem.MinMaxCurve(_sMin * sizeK, _sMax * sizeK);
            var sh = Ps.shape;
            if (sh.enabled) sh.radius = _radius * sizeK;   // bigger creature, wider emission circle
        }
        if (Mathf.Abs(height - _h) > 0.03f)
        {
            _h = height;
            Go.transform.localPosition = new Vector3(0f, _y * height, 0f);
        }
        if (col != _col)
        {
            _col = col;
            var main = Ps.main;
            main.startColor = col;             // Color -> MinMaxGradient, implicitly
        }
        // The rate threshold is relative, 2% of the current rate, but at least 0.02, so small
        // jitter does not reset emission every frame.
        if (Mathf.Abs(rate - _rate) > 0.02f * Mathf.Max(1f, _rate))
        {
            _rate = rate;
            var e = Ps.emission;
            e.rateOverTime = rate;
        }

        // Start on a nonzero rate, stop emitting on zero.
        bool onNow = rate > 0.001f;
        if (onNow != _on)
        {
            _on = onNow;
            if (onNow) { if (!Ps.isPlaying) Ps.Play(); }
            else Ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
    }

    public void Off()
    {
        if (Ok && (_on || _rate > 0f))
            Set(_k < 0 ? 1f : _k, _h < 0 ? 1f : _h, _col.a < 0 ? Color.white : _col, 0f);
    }

    /// <summary>Emits n particles at once.</summary>
    public void Burst(int n)
    {
        if (!Ok) return;
        if (!Ps.isPlaying) Ps.Play();
        Ps.Emit(n);
    }

    /// <summary>Destroys this emitter's object; the shared material stays.</summary>
    public void Destroy()
    {
        if (Go != null) Object.Destroy(Go);
    }
}
