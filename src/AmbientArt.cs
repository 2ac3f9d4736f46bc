/*
 * Builds the particle textures and additive materials for four shapes, lazily and at most once per
 * shape, and caches them in two arrays indexed by shape. A material is a copy of RadiantAura's
 * glow material with the shape's texture. Heart, star and drop textures are drawn by testing
 * points in a [-1,1] square against a shape predicate. The dot uses RadiantAura's soft dot.
 */
using UnityEngine;

namespace MutagenicWilds;

// Shared art: one texture + additive material per shape, not per creature.

// ============================================================ art ============================
/// <summary>One texture and material per shape, shared by every emitter. Procedural, generated once.</summary>
internal static class AmbientArt
{
    private static readonly Texture2D[] _tex = new Texture2D[4];
    private static readonly Material[] _mat = new Material[4];
    /// <summary>
    /// Latches on the first failure and is never cleared here, so every later Mat call for every
    /// shape returns null.
    /// </summary>
    private static bool _failed;

    /// <summary>
    /// Indices into the four-slot arrays; Mat must be given a value from 0 to 3.
    /// </summary>
    public const int TDot = 0, THeart = 1, TStar = 2, TDrop = 3;

    public static Material Mat(int t)
    {
        if (_failed) return null;   // a dead material must NOT be re-fetched every burst
        if (_mat[t] != null) return _mat[t];
        try
        {
            Material src = RadiantAura.Glow();
            // A missing source material latches the failure just as an exception does.
            if (src == null) { _failed = true; return null; }
            var m = new Material(src) { name = "pm_ambient_" + t };
            m.mainTexture = Tex(t);
            _mat[t] = m;
            return m;
        }
        catch (System.Exception ex)
        {
            Safe.Err("Ambient material", ex);
            _failed = true;
            return null;
        }
    }

    private static Texture2D Tex(int t)
    {
        if (_tex[t] != null) return _tex[t];
        switch (t)
        {
            case THeart: _tex[t] = Shape("pm_heart", Heart); break;
            case TStar: _tex[t] = Shape("pm_star", Star); break;
            case TDrop: _tex[t] = Shape("pm_drop", Drop); break;
            default: _tex[t] = RadiantAura.SoftDot(); break;
        }
        return _tex[t];
    }

    private static Texture2D Shape(string name, System.Func<float, float, bool> inside)
    {
        const int N = 64;
        var tex = new Texture2D(N, N, TextureFormat.RGBA32, false)
        {
            name = name,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };
        // 3x3 supersample - soft edges instead of a binary mask.
        var pix = new Color[N * N];
        const int S = 3;
        for (int y = 0; y < N; y++)
            for (int x = 0; x < N; x++)
            {
                int hit = 0;
                for (int sy = 0; sy < S; sy++)
                    for (int sx = 0; sx < S; sx++)
                    {
                        // Maps a pixel plus a sub-sample offset into [-1,1]: x=0, sx=0 gives
                        // (0+0.5/3)/64*2-1 ≈ -0.995.
                        float u = ((x + (sx + 0.5f) / S) / N) * 2f - 1f;
                        float v = ((y + (sy + 0.5f) / S) / N) * 2f - 1f;
                        if (inside(u, v)) hit++;
                    }
                // Colour stays white and alpha is the share of the nine samples inside, so 4 hits
                // give about 0.44.
                pix[y * N + x] = new Color(1, 1, 1, hit / (float)(S * S));
            }
        tex.SetPixels(pix);
        tex.Apply();
        return tex;
    }

    // Implicit (x^2+y^2-1)^3 - x^2 y^3 <= 0 - the classic heart.
    private static bool Heart(float u, float v)
    {
        // Scaling by 1.3 and offsetting y shrinks the curve inside the texture and moves it
        // vertically.
        float x = u * 1.3f, y = v * 1.3f + 0.1f;
        float a = x * x + y * y - 1f;
        return a * a * a - x * x * y * y * y < 0f;
    }

    private static readonly float[] StarX = new float[10], StarY = new float[10];

    private static bool Star(float u, float v)
    {
        if (StarX[0] == 0)
            for (int i = 0; i < 10; i++)
            {
                // Vertices alternate between an outer radius of 0.97 and an inner radius of 0.40,
                // 36° apart, starting straight up; this forms a five-pointed star moved down by
                // 0.04.
                float rr = i % 2 == 0 ? 0.97f : 0.40f;
                float a = (90f + i * 36f) * Mathf.Deg2Rad;
                StarX[i] = rr * Mathf.Cos(a);
                StarY[i] = rr * Mathf.Sin(a) - 0.04f;
            }
        return InPoly(u, v, StarX, StarY);
    }

    private static bool Drop(float u, float v)
    {
        // Round belly under the centre, point at the top.
        if (u * u + (v + 0.30f) * (v + 0.30f) <= 0.55f * 0.55f) return true;
        // The point is a triangle from v=-0.12 to 0.95, with a half-width of 0.5 at the bottom
        // that narrows to 0 at the tip.
        if (v < -0.12f || v > 0.95f) return false;
        float half = 0.5f * (0.95f - v) / 1.07f;
        return Mathf.Abs(u) <= half;
    }

    private static bool InPoly(float x, float y, float[] px, float[] py)
    {
        bool inside = false;
        // This is an even-odd crossing test: j trails i so each step checks the edge between two
        // neighbouring vertices.
        for (int i = 0, j = px.Length - 1; i < px.Length; j = i++)
        {
            // The first test requires the edge to straddle y, which also keeps the divisor
            // nonzero. The point is then counted when it lies left of the crossing.
            if (((py[i] > y) != (py[j] > y)) &&
                x < (px[j] - px[i]) * (y - py[i]) / (py[j] - py[i]) + px[i])
                inside = !inside;
        }
        return inside;
    }
}
