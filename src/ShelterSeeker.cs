using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace MutagenicWilds;

/// Vampiric: while out in the sun the creature looks for a spot with a roof over it. It follows a marker object,
/// so the AI walks there as it would to any follow target. Once VampiricEffect.Sheltered holds, it stops where it stands.
///
/// A spot it cannot reach, or one that turns out to be in the sun anyway, goes on a list of cells that are
/// skipped. The list is cleared when a search finds nothing.
public class ShelterSeeker : MonoBehaviour
{
    /// <summary>
    /// Resolved on first use and shared by every seeker; it stays -1 until a search runs, and a
    /// zero mask means none of the layers exist, so searches give up.
    /// </summary>
    static int _mask = -1;

    GameObject _marker;
    MonsterAI _ai;
    Vector3 _spot;
    bool _holding;
    float _best;
    float _bestAt;
    float _nextSearch;
    float _exposedAt = -1f;
    /// <summary>
    /// Keys come from ShelterRules.Cell on x and z, so two spots in the same cell share one entry
    /// whatever their height.
    /// </summary>
    readonly HashSet<long> _bad = new();   // 1 m cells that have shown to be in the sun

    public void Seek(MonsterAI ai, MobEntry e)
    {
        try
        {
            // A seeker reused by another AI must not leave the old one following a marker it no
            // longer owns.
            if (_ai != ai) { Release(); _ai = ai; }
            Vector3 pos = transform.position;
            float now = Time.time;

            if (VampiricEffect.Sheltered(e.c))
            {
                // Standing in the shade: stop where you are rather than walking back to the marker.
                if (!_holding) Place(pos, pos, hold: true);
                _exposedAt = -1f;
                return;
            }

            // Reached only when no longer sheltered, so a held marker means the shade it stood in
            // has gone.
            if (_holding)
            {
                // The shade has gone: drop the marker and look again at once.
                Drop();
                _nextSearch = 0f;
            }

            if (_marker != null)
            {
                float gap = Flat(pos - _spot).magnitude;
                // Progress only counts when the gap shrinks by more than 0.7 m, so shuffling on
                // the spot does not reset the stuck timer.
                if (gap < _best - ShelterRules.MinProgress) { _best = gap; _bestAt = now; }
                // Within 3.5 m counts as arrived; after 2.5 s there still unsheltered, the spot is
                // given up.
                bool near = gap <= 3.5f;
                if (near) { if (_exposedAt < 0f) _exposedAt = now; }
                else _exposedAt = -1f;
                // _exposedAt is set whenever near holds, so the subtraction never uses the -1
                // sentinel.
                if (ShelterRules.Stuck(now - _bestAt) || (near && now - _exposedAt >= ShelterRules.ExposedSeconds))
                {
                    // The creature cannot reach it, or has reached the cell and finds it in the sun anyway: this 1 m cell
                    // is not offered to this creature again for now.
                    _bad.Add(ShelterRules.Cell(_spot.x, _spot.z));
                    Drop();
                    _nextSearch = 0f;
                }
            }
            // A marker dropped above is replaced in the same call, since _nextSearch was reset to
            // zero.
            if (_marker == null && now >= _nextSearch)
            {
                // With nothing found, wait 10 s and forget the bad cells, since the sun or the
                // ground may have changed.
                if (Find(pos, out Vector3 spot)) Place(spot, pos, hold: false);
                else { _nextSearch = now + ShelterRules.RetrySeconds; _bad.Clear(); }
            }
        }
        catch (Exception ex) { Safe.Err("Vampiric shelter", ex); Release(); }
    }

    void Place(Vector3 spot, Vector3 from, bool hold)
    {
        // Clears any earlier marker first so only one is ever followed.
        Drop();
        // Mark past a found spot so the creature walks into it rather than stopping short of it; a held spot is
        // where it already stands, so it stays put.
        Vector3 mark = spot;
        if (!hold)
        {
            Vector3 toIt = Flat(spot - from);
            // A spot 5 m away marks 8 m out along the same line; a spot within 0.1 m keeps the
            // mark on it, as there is no usable direction.
            if (toIt.sqrMagnitude > 0.01f) mark = spot + toIt.normalized * ShelterRules.StopShort;
        }
        _marker = new GameObject("MutagenicWilds_shade");
        _marker.transform.position = mark;
        _spot = spot;
        _holding = hold;
        // The stuck timer starts from the distance at placing time, not from zero.
        _best = Flat(transform.position - spot).magnitude;
        _bestAt = Time.time;
        _exposedAt = -1f;
        if (_ai != null) _ai.SetFollowTarget(_marker);
    }

    void Drop()
    {
        // Only clears the follow target if it is still this marker, so a target the AI took up
        // since is kept.
        if (_ai != null && _marker != null && _ai.GetFollowTarget() == _marker) _ai.SetFollowTarget(null);
        if (_marker != null) Destroy(_marker);
        _marker = null;
        _holding = false;
        _exposedAt = -1f;
    }

    public void Release() { try { Drop(); _bad.Clear(); } catch (Exception e) { Safe.Err("Vampiric shelter release", e); } }
    void OnDestroy() { Release(); }

    static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

    /// A ground spot with a roof over it, close in and not somewhere it could not stand.
    bool Find(Vector3 pos, out Vector3 spot)
    {
        spot = pos;
        var zs = ZoneSystem.instance;
        if (zs == null) return false;
        // A missing layer name contributes no bit; all three missing gives 0.
        if (_mask < 0) _mask = LayerMask.GetMask("Default", "static_solid", "piece");
        if (_mask == 0) return false;

        // The radius is clamped to 4-34 m before it becomes a ring count.
        int rings = ShelterRules.Rings(Mathf.Clamp(VampiricShelter.F("shelterRadius", 30f), 4f, 34f));
        // A random start angle keeps creatures from always picking the same side.
        float start = UnityEngine.Random.Range(0f, 360f);
        for (int ring = 0; ring < rings; ring++)
        for (int i = ShelterRules.PointsIn(ring), k = 0; k < i; k++)
        {
            ShelterRules.Offset(ring, k, start, out float dx, out float dz);
            Vector3 p = new(pos.x + dx, pos.y, pos.z + dz);
            if (_bad.Contains(ShelterRules.Cell(p.x, p.z))) continue;   // known to be in the sun
            float ground = zs.GetGroundHeight(p);
            // Ground more than 6 m above or below the creature is skipped as out of reach.
            if (Mathf.Abs(ground - pos.y) > 6f) continue;
            Vector3 place = new(p.x, ground, p.z);
            if (_ai != null && _ai.m_avoidWater && Floating.GetLiquidLevel(place, 1f) - ground > 0.5f) continue;
            if (_ai != null && (_ai.m_avoidLava || _ai.m_avoidLavaFlee) && zs.IsLava(place)) continue;
            // The ray starts 0.2 m up so it does not hit the ground it stands on; no hit within 20
            // m means no roof.
            if (!Physics.Raycast(place + Vector3.up * 0.2f, Vector3.up, 20f, _mask, QueryTriggerInteraction.Ignore)) continue;
            spot = place;
            return true;
        }
        return false;
    }
}
