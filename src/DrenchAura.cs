using UnityEngine;

namespace MutagenicWilds
{
    /// <summary>The drenching mist around a creature, the size of the field. Stops when the
    /// creature dies, is hidden, or no local player is near, so a field of dead creatures is
    /// not left emitting.</summary>
    public class DrenchAura : MonoBehaviour
    {
        public float radius = 5f;
        private GameObject _cloud;
        private float _next;
        private float _builtAt;
        private bool _loops;
        private bool _builtFinal;

        // The signature of what the current cloud was built for.
        private long _sig;
        private Character _c;
        private bool _cLooked;

        private const float PersistLife = 130f;
        // How long a looping cloud is kept between renewals.
        private const float RenewLooping = 120f;
        // How long any other cloud is kept; a fresh one is built before the old one goes,
        // and the two overlap.
        private const float RenewOther = 4f;
        private const float Overlap = 1.5f;

        private void Update()
        {
            if (Time.time < _next) return;
            _next = Time.time + 1f;

            var p = Player.m_localPlayer;
            if (!_cLooked) { _cLooked = true; _c = GetComponent<Character>(); }
            var cc = _c;
            // Beyond 60 units from the local player, the cloud is dropped to spare particles
            // nobody sees.
            if (p == null || (p.transform.position - transform.position).sqrMagnitude > 60f * 60f
                || (cc != null && (cc.IsDead() || MimicEffect.IsHidden(cc))))
            {
                Drop();
                return;
            }

            radius = AuraSize.Radius(cc, DrenchingEffect.Id, 3.2f);
            // The visual scale is held to 0.5 to 3 and the opacity to 0 to 1, whatever the config
            // says.
            float visual = Mathf.Clamp(Plugin.Cfg.EffectFloat(DrenchingEffect.Id, "auraVisualScale", 1f), 0.5f, 3f);
            float opacity = Mathf.Clamp01(Plugin.Cfg.EffectFloat(DrenchingEffect.Id, "auraOpacity", 0.7f));
            // The creature's own element colour, or the mod's colour for creatures without one.
            var col = DrenchingEffect.TintOf(cc);
            col.a = opacity;
            // The visual follows the check's radius.
            float creatureScale = Mathf.Max(0.3f, transform.lossyScale.x);
            long sig = DrenchRules.Signature(radius * visual, creatureScale, col.r, col.g, col.b, col.a);
            float span = ToxicVisual.ScaleNow(radius * visual, out bool settled);
            // While the size is still moving, the check runs four times a second so the mist keeps
            // up.
            if (!settled) _next = Time.time + 0.25f;
            // The cloud is kept only when it was built for the same look and, once the size has
            // settled, was built at the final size.
            var keep = _cloud != null && DrenchRules.KeepCloud(sig == _sig && (!settled || _builtFinal), Alive(_cloud), _loops, Time.time - _builtAt, RenewLooping, RenewOther);
            if (keep) return;
            // A replacement is built while the old one still exists, and the two overlap
            // for a moment.
            var old = _cloud;
            var clk = Perf.Start();
            // The span is divided by the creature's scale because the cloud is parented to it;
            // with a span of 6 and a scale of 2, the local size is 3.
            _cloud = ToxicVisual.Build(transform, Mathf.Max(0.02f, span / creatureScale), col, PersistLife);
            if (_cloud != null && _cloud.GetComponent<NoRecolour>() == null) _cloud.AddComponent<NoRecolour>();
            // The time of building and whether it loops decide when KeepCloud next renews it.
            if (_cloud != null) { _sig = sig; _builtAt = Time.time; _loops = LoopsOf(_cloud); _builtFinal = settled; }
            // One that fails is retried later, not on every second.
            if (_cloud == null) _next = Time.time + RenewOther;
            // The old cloud lingers for the overlap only when a new one was built, so the mist
            // does not blink out.
            if (old != null) Destroy(old, _cloud != null ? Overlap : 0f);
            Perf.Stop(clk, "drenching mist on " + Utils.GetPrefabName(gameObject));
        }

        /// <summary>Whether the cloud is still there to be seen.</summary>
        private static bool Alive(GameObject go)
        {
            if (go == null) return false;
            var all = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && (all[i].IsAlive(true) || all[i].main.loop)) return true;
            return false;
        }

        /// <summary>Whether the built cloud is a looping one.</summary>
        private static bool LoopsOf(GameObject go)
        {
            var all = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].main.loop) return true;
            return false;
        }

        private void Drop()
        {
            if (_cloud != null) { Destroy(_cloud); _cloud = null; }
        }

        private void OnDestroy()
        {
            // The cloud is a child of this creature but is destroyed explicitly, so no copy
            // lingers on a pending Destroy.
            if (_cloud != null) Destroy(_cloud);
        }
    }
}
