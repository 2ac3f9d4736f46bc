// Stand-in for the game's own assembly: see README.md.
using System;
using System.Collections.Generic;
using UnityEngine;

public class EffectArea : MonoBehaviour
{
    /// <summary>
    /// This stub defines only the fire flag. The game's type has flags for more kinds of areas.
    /// </summary>
    [Flags]
    public enum Type { None = 0, Fire = 2 }

    private static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    public string m_statusEffect = "";

    private void Awake() { s_allAreas.Add(this); }

    private void OnDestroy() { s_allAreas.Remove(this); }

    public float GetRadius()
    {
        SphereCollider col = GetComponent<SphereCollider>();
        return col != null ? col.radius * transform.lossyScale.x : 1f;
    }

    public static EffectArea IsPointInsideArea(Vector3 p, Type type, float radius = 0f)
    {
        foreach (EffectArea area in s_allAreas)
        {
            if (area == null || (area.m_type & type) == 0) continue;
            if (Vector3.Distance(area.transform.position, p) <= area.GetRadius() + radius) return area;
        }
        return null;
    }
}
