using System;

namespace MutagenicWilds
{
    // The compendium's book icon, drawn per requested size so it stays crisp at small
    // item-icon sizes: a leather cover with gold tooling, bronze corner caps and clasp,
    // a slab of pages behind it and a ribbon hanging below, the whole book slightly tilted.
    public static class BookIconArt
    {
        // the cover's footprint in the 128px design sheet
        private const float X0 = 26f, X1 = 88f, Y0 = 16f, Y1 = 96f;        // footprint in icon px
        /// <summary>
        /// The slab extends this far right and down from the cover footprint; Shade and Pages
        /// divide by these, so neither may be zero.
        /// </summary>
        private const float DX = 8f, DY = 8f;                               // depth of the page slab
        private const float Tilt = -7f;                                     // about the icon centre, degrees

        // Returns size*size RGBA8 bytes, bottom-up as texture rows.
        public static byte[] Render(int size, int samples = 3)
        {
            // Size is clamped, so the returned array is always at least 16*16*4 bytes, whatever
            // was asked.
            if (size < 16) { size = 16; }                                   // below that the binding fold and frame stop reading
            if (samples < 1) { samples = 1; }
            // Scale from output pixels to the 128px design sheet, e.g. size 32 gives s = 0.25, so
            // one pixel spans four design units.
            float s = size / 128f;
            var coverA = new float[size * size];
            var coverRGB = new float[size * size * 3];
            // the book's tilt so it reads as a book rather than flat UI
            double fz = Tilt * Math.PI / 180d;
            float cosz = (float)Math.Cos(fz), sinz = (float)Math.Sin(fz);
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    float a = 0, r = 0, g = 0, b = 0;
                    for (int si = 0; si < samples; si++)
                    {
                        for (int sj = 0; sj < samples; sj++)
                        {
                            // Each sample sits at the centre of its cell in a samples*samples
                            // grid, e.g. with 3 samples the offsets are 1/6, 1/2 and 5/6 of a
                            // pixel.
                            float fx = (col + (sj + 0.5f) / samples) / s;
                            float fy = (row + (si + 0.5f) / samples) / s;
                            float rx = fx - 64f, ry = fy - 64f;                   // rotate about the icon centre
                            // The rotated point is shifted to 61,60 rather than back to 64,64,
                            // which moves the book slightly up and left within the icon.
                            float vx = cosz * rx + sinz * ry + 61f;
                            float vy = -sinz * rx + cosz * ry + 60f;
                            Px p = Shade(vx, vy);
                            if (p.A <= 0) { continue; }
                            // Colour is weighted by coverage so partly covered samples do not
                            // darken the edge; it is divided back by total alpha below.
                            a += p.A; r += p.R * p.A; g += p.G * p.A; b += p.B * p.A;
                        }
                    }
                    int n = samples * samples, i = row * size + col;
                    coverA[i] = a / n;
                    // Pixels with no coverage keep RGB zero, and the outline pass then uses the
                    // outline colour for them.
                    if (a > 0) { coverRGB[i * 3] = r / a; coverRGB[i * 3 + 1] = g / a; coverRGB[i * 3 + 2] = b / a; }
                }
            }
            // A dark outline: the drawn silhouette widened by a few pixels in every
            // direction and laid behind it, so the icon stays readable on any background.
            float thick = Math.Max(1.2f, 2.1f * s);       // outline radius in pixels
            // The search window must reach the whole outline radius, e.g. thick 2.1 at size 128
            // gives a 7x7 window.
            int pad = (int)Math.Ceiling(thick);
            var data = new byte[size * size * 4];
            for (int row = 0; row < size; row++)
            {
                for (int col = 0; col < size; col++)
                {
                    int i = row * size + col;
                    float outline = 0;
                    for (int dr = -pad; dr <= pad; dr++)
                    {
                        for (int dc = -pad; dc <= pad; dc++)
                        {
                            int cc = col + dc, rr = row + dr;
                            if (cc < 0 || rr < 0 || cc >= size || rr >= size) { continue; }
                            float dist = (float)Math.Sqrt(dc * dc + dr * dr);
                            if (dist > thick) { continue; }
                            // The last 0.8px of the radius fades linearly to zero, giving the
                            // outline an antialiased rim.
                            float w = dist <= thick - 0.8f ? 1f : (thick - dist) / 0.8f;     // soft outer edge
                            outline = Math.Max(outline, coverA[rr * size + cc] * w);
                        }
                    }
                    float ca = coverA[i];
                    // The outline is composited under the cover: the cover keeps its own alpha,
                    // and the outline fills only what is left.
                    float outA = ca + (1f - ca) * outline;
                    // The outline's red channel reuses X0, so changing the footprint also changes
                    // the outline colour.
                    float edgeR = X0, edgeG = 13f, edgeB = 9f;      // the outline colour
                    float cR = ca > 0 ? coverRGB[i * 3] : edgeR;
                    float cG = ca > 0 ? coverRGB[i * 3 + 1] : edgeG;
                    float cB = ca > 0 ? coverRGB[i * 3 + 2] : edgeB;
                    float outR = outA > 0 ? (cR * ca + edgeR * (1f - ca) * outline) / outA : 0;
                    float outG = outA > 0 ? (cG * ca + edgeG * (1f - ca) * outline) / outA : 0;
                    float outB = outA > 0 ? (cB * ca + edgeB * (1f - ca) * outline) / outA : 0;
                    // Rows are computed top-down but stored bottom-up, matching texture row order.
                    int di = ((size - 1 - row) * size + col) * 4;   // flip to bottom-up
                    data[di] = Cl(outR); data[di + 1] = Cl(outG); data[di + 2] = Cl(outB);
                    data[di + 3] = Cl(outA * 255f);
                }
            }
            return data;
        }

        /// <summary>
        /// Adding 0.5 before the cast rounds to nearest, and the clamp keeps overshooting shades
        /// such as 1.35 times leather inside 0..255.
        /// </summary>
        private static byte Cl(float v) { return (byte)Math.Max(0, Math.Min(255, v + 0.5f)); }

        // shared materials
        private static readonly float[] Leather = { 118, 31, 38 };
        private static readonly float[] Bronze = { 176, 128, 62 };
        private static readonly float[] Gold = { 226, 184, 92 };

        private struct Px { public float R, G, B, A; }

        // One point of the book: ribbon in front, then the cover, then the page
        // slab behind it.
        private static Px Shade(float x, float y)
        {
            Px p = new Px();
            Px rb;
            // The ribbon is tested first so it draws over both the cover and the pages.
            if (Ribbon(x, y, out rb)) { return rb; }                        // the ribbon lies in front of everything
            if (InRound(x, y, X0, Y0, X1, Y1, 3.5f)) { return Cover(x, y); }
            // the page slab: the cover's footprint pushed down and to the right,
            // up to one slab depth back
            float ry = Math.Max(0f, Math.Max((x - X1) / DX, (y - Y1) / DY));
            // rx caps how far back the slab may be seen; a point is on the slab only while ry does
            // not exceed it, which shears the footprint diagonally.
            float rx = Math.Min(1f, Math.Min((x - X0) / DX, (y - Y0) / DY));
            if (ry > rx) { return p; }
            return Pages(x, y, ry);
        }

        private static bool InRound(float x, float y, float x0, float y0, float x1, float y1, float r)
        {
            if (x < x0 || x > x1 || y < y0 || y > y1) { return false; }
            // The point is clamped into the inner rectangle shrunk by r, so only the corner
            // regions test against a circle.
            float cx = x < x0 + r ? x0 + r : (x > x1 - r ? x1 - r : x);
            float cy = y < y0 + r ? y0 + r : (y > y1 - r ? y1 - r : y);
            float dx = x - cx, dy = y - cy;
            return dx * dx + dy * dy <= r * r;
        }

        private static float Hash(int x, int y)
        {
            // Integer multiplication wraps on overflow, which the hash relies on to scramble bits.
            // The result is a value in [0, 1).
            int n = x * 374761393 + y * 668265263;
            n = (n ^ (int)((uint)n >> 13)) * 1274126177;
            return ((n ^ (int)((uint)n >> 16)) & 0xffffff) / 16777216f;
        }

        private static float Noise(float x, float y)
        {
            int x0 = (int)Math.Floor(x), y0 = (int)Math.Floor(y);
            float u = x - x0, v = y - y0;
            // Smoothstep weights keep value noise continuous in slope across cell borders.
            u = u * u * (3 - 2 * u); v = v * v * (3 - 2 * v);
            float a = Hash(x0, y0), b = Hash(x0 + 1, y0), c = Hash(x0, y0 + 1), d = Hash(x0 + 1, y0 + 1);
            // Bilinear mix of the four corner hashes, written out in expanded form.
            return a + (b - a) * u + (c - a) * v + (a - b - c + d) * u * v;
        }

        private static Px Mul(float[] c, float s, float alpha = 1f)
        {
            Px p = new Px();
            p.R = c[0] * s; p.G = c[1] * s; p.B = c[2] * s; p.A = alpha;
            return p;
        }

        private static Px Rgb(float r, float g, float b)
        {
            Px p = new Px();
            p.R = r; p.G = g; p.B = b; p.A = 1f;
            return p;
        }

        private static Px Lerp(Px a, Px b, float t)
        {
            t = Math.Max(0, Math.Min(1, t));
            Px p = new Px();
            p.R = a.R + (b.R - a.R) * t; p.G = a.G + (b.G - a.G) * t; p.B = a.B + (b.B - a.B) * t; p.A = 1f;
            return p;
        }

        private static float SegDist(float px, float py, float ax, float ay, float bx, float by)
        {
            float dx = bx - ax, dy = by - ay, vx = px - ax, vy = py - ay;
            // A zero-length segment divides by zero here; every segment passed in has distinct
            // endpoints.
            float t = (dx * vx + dy * vy) / (dx * dx + dy * dy);
            t = Math.Max(0, Math.Min(1, t));
            float rx = vx - dx * t, ry = vy - dy * t;
            return (float)Math.Sqrt(rx * rx + ry * ry);
        }

        // The leather cover: grained and shaded leather, a banded spine, a double gold
        // frame, a gold sigil in a darkened medallion, bronze corner caps, a strap with a
        // bronze clasp at the foredge and a lit top-left rim.
        private static Px Cover(float x, float y)
        {
            float W = X1 - X0, H = Y1 - Y0;
            float u = (x - X0) / W, v = (y - Y0) / H;
            // Leather is lit from the top left, e.g. shade 1.14 at the top-left corner and 0.80 at
            // the bottom right.
            float shade = 1.14f - 0.34f * (0.55f * u + 0.45f * v);
            float g = (Noise(x * 1.7f, y * 1.7f) - 0.5f) * 0.16f + (Noise(x * 0.42f + 9, y * 0.42f + 3) - 0.5f) * 0.2f;
            float k = Noise(x * 0.18f + 40, y * 0.18f + 11);
            // Broad noise above 0.62 adds faint light patches on top of the fine and coarse grain.
            Px face = Mul(Leather, shade + g + (k > 0.62f ? (k - 0.62f) * 0.5f : 0f), 1f);
            if (u < 0.13f)
            {
                // the rounded spine: leather shaded by a sine across its width, with bronze bands
                float slice = 0.7f + 0.42f * (float)Math.Sin(Math.PI * u / 0.13f);
                face = Mul(Leather, (shade + g) * slice * 0.92f, 1f);
                if ((y > Y0 + 0.115f * H && y < Y0 + 0.15f * H) || (y > Y0 + 0.85f * H && y < Y0 + 0.885f * H))
                {
                    face = Mul(Bronze, 0.8f + 0.35f * (float)Math.Sin(Math.PI * u / 0.13f), 1f);
                }
                if ((y > Y0 + 0.46f * H && y < Y0 + 0.475f * H) || (y > Y0 + 0.525f * H && y < Y0 + 0.54f * H))
                {
                    face = Mul(Bronze, 0.55f, 1f);
                }
            }
            else if (u < 0.145f)
            {
                // A dark groove just past the spine marks the binding fold.
                face = Mul(Leather, 0.45f, 1f);
            }
            float outer = 0.205f, inner = 0.93f;
            float fx0 = X0 + outer * W, fx1 = X0 + inner * W, fy0 = Y0 + 0.075f * H, fy1 = Y0 + 0.925f * H;
            float d1 = FrameDist(x, y, fx0, fy0, fx1, fy1, 5f), d2 = FrameDist(x, y, fx0 + 3.1f, fy0 + 3.1f, fx1 - 3.1f, fy1 - 3.1f, 3f);
            // Frame lines sampled 0.9px up and left darken the leather first, a drop shadow that
            // the gold drawn next mostly covers.
            if (Math.Min(FrameDist(x - 0.9f, y - 0.9f, fx0, fy0, fx1, fy1, 5f), 9f) < 0.65f
                || FrameDist(x - 0.9f, y - 0.9f, fx0 + 3.1f, fy0 + 3.1f, fx1 - 3.1f, fy1 - 3.1f, 3f) < 0.4f)
            { face = Mul(new[] { face.R, face.G, face.B }, 0.55f, 1f); }
            if (d1 < 0.65f) { face = Mul(Gold, 0.74f + 0.34f * (1f - (u + v) * 0.5f), 1f); }
            else if (d2 < 0.4f) { face = Mul(Gold, 0.62f + 0.3f * (1f - (u + v) * 0.5f), 1f); }
            float cx = (fx0 + fx1) * 0.5f + 1f, cy = (fy0 + fy1) * 0.5f;
            float ddx = x - cx, ddy = y - cy;
            // Darkened medallion behind the sigil: 15.2 * 0.86 = 13.07 units in radius, centred 1
            // unit right of the frame's middle.
            if ((float)Math.Sqrt(ddx * ddx + ddy * ddy) < 15.2f * 0.86f) { face = Mul(new[] { face.R, face.G, face.B }, 0.62f, 1f); }
            if (Sigil(x - 0.9f, y - 0.9f, cx, cy) > 0) { face = Mul(new[] { face.R, face.G, face.B }, 0.5f, 1f); }
            if (Sigil(x, y, cx, cy) > 0) { face = Mul(Gold, 0.78f + 0.36f * (1f - (u + v) * 0.5f), 1f); }
            face = Caps(x, y, face);
            float ty0 = Y0 + 0.455f * H, ty1 = Y0 + 0.545f * H;
            if (u > 0.8f && y > ty0 && y < ty1)
            {
                // The strap colour's blue channel reuses X0; the strap is lighter toward its top
                // edge.
                Px tP = Mul(new float[] { 74, 42, X0 }, 0.9f + 0.4f * (1f - (y - ty0) / (ty1 - ty0)) * 0.5f + g * 0.5f, 1f);
                if (y < ty0 + 0.9f) { tP = Mul(new float[] { 120, 80, 48 }, 1f, 1f); }
                face = tP;
            }
            float bx0 = X0 + 0.865f * W, bx1 = X0 + 0.975f * W, by0 = Y0 + 0.425f * H, by1 = Y0 + 0.575f * H;
            // The clasp outline is drawn over the strap, and a horizontal bar is drawn inside it.
            if (FrameDist(x, y, bx0, by0, bx1, by1, 1.5f) < 1.05f)
            { face = Mul(Bronze, 0.82f + 0.4f * (1f - (y - by0) / (by1 - by0)), 1f); }
            else if (x > bx0 && x < bx1 && y > by0 && y < by1 && SegDist(x, y, bx0 + 2f, (ty0 + ty1) * 0.5f, bx1 + 1f, (ty0 + ty1) * 0.5f) < 0.7f)
            { face = Mul(Bronze, 0.7f, 1f); }
            float edge = Math.Min(Math.Min(x - X0, X1 - x), Math.Min(y - Y0, Y1 - y));
            if (edge < 1.1f)
            {
                // A 1.1-unit rim is light on the left and top edges and dark on the right and
                // bottom, completing the top-left lighting.
                face = (x - X0 < 1.1f || y - Y0 < 1.1f)
                    ? Mul(Leather, 1.35f + g, 1f)
                    : Mul(Leather, 0.38f, 1f);
            }
            else if (edge < 2.4f)
            {
                if (X1 - x < 2.4f || Y1 - y < 2.4f) { face = Mul(new[] { face.R, face.G, face.B }, 0.8f, 1f); }
            }
            face.A = 1f;
            return face;
        }

        private static float FrameDist(float x, float y, float x0, float y0, float x1, float y1, float cut)
        {
            // 99 means far from the frame; callers compare only against thresholds of about 1.
            if (x < x0 - 3 || x > x1 + 3 || y < y0 - 3 || y > y1 + 3) { return 99f; }
            float best = Math.Min(Math.Min(Math.Abs(x - x0), Math.Abs(x - x1)), Math.Min(Math.Abs(y - y0), Math.Abs(y - y1)));
            bool inside = x >= x0 - 0.01f && x <= x1 + 0.01f && y >= y0 - 0.01f && y <= y1 + 0.01f;
            // Points just outside count as at least 1 away, so thresholds under 1 draw only inside
            // the rectangle.
            if (!inside) { return Math.Max(best, 1f); }
            float es = Math.Min(x - x0, x1 - x), ed = Math.Min(y - y0, y1 - y);
            if (es < cut && ed < cut)
            {
                float chamfer = Math.Abs(es + ed - cut) * 0.7071f;
                // Corners are cut at 45 degrees: inside the cut the point is returned as far away,
                // and on it the distance is to the diagonal line.
                return es + ed >= cut ? chamfer : 99f;
            }
            return best;
        }

        // the cover sigil: a ring, a diamond with two legs, and four dots on the axes.
        private static float Sigil(float x, float y, float cx, float cy)
        {
            float sx = 0.86f, sy = 0.86f;
            // Both axes share one scale, so the glyph fits in the medallion; the stroke widths
            // below are 0.95 and 1.15 divided by 0.86.
            float dx = (x - cx) / sx, dy = (y - cy) / sy;
            if (Math.Abs((float)Math.Sqrt(dx * dx + dy * dy) - 14.6f) < 1.1046511f) { return 1f; }
            float t = 1.3372092f;
            // a diamond of four strokes, then two legs running down and out from it
            float px = dx, py = dy;
            if (SegDist(px, py, 0, -9.5f, 7f, -2.5f) < t) { return 1f; }
            if (SegDist(px, py, 7f, -2.5f, 0f, 4.5f) < t) { return 1f; }
            if (SegDist(px, py, 0f, 4.5f, -7f, -2.5f) < t) { return 1f; }
            if (SegDist(px, py, -7f, -2.5f, 0f, -9.5f) < t) { return 1f; }
            if (SegDist(px, py, -4f, 0.5f, -8.5f, 9f) < t) { return 1f; }
            if (SegDist(px, py, 4f, 0.5f, 8.5f, 9f) < t) { return 1f; }
            float hb = 1.744186f;
            float ax = Math.Abs(dx), ay = Math.Abs(dy);
            // Mirroring into one quadrant tests all four axis dots at 18.4 units with one pair of
            // circle checks.
            if (ax * ax + (ay - 18.4f) * (ay - 18.4f) < hb * hb || ay * ay + (ax - 18.4f) * (ax - 18.4f) < hb * hb) { return 1f; }
            return 0f;
        }

        // Triangular bronze cap on each corner, with a small stud.
        private static Px Caps(float x, float y, Px c)
        {
            for (int i = 0; i < 4; i++)
            {
                // Bit 0 of i picks the left or right edge and bit 1 the top or bottom, so i == 0
                // is top-left and i == 3 bottom-right.
                float tx = (i & 1) == 0 ? x - X0 : X1 - x;
                float ty = (i & 2) == 0 ? y - Y0 : Y1 - y;
                float q = tx + ty;                                           // distance in from the corner apex
                // Capping where tx + ty < 14 gives a right-triangle cap with 14-unit legs.
                if (q >= 14f) { continue; }
                // brighter toward the apex; lit from the top left, the bottom right darkest
                float shade = 0.7f + 0.5f * (1f - q / 14f) + (i == 0 ? 0.12f : (i == 3 ? -0.1f : 0f));
                Px cap = Mul(Bronze, shade, 1f);
                if (q > 12.7f) { cap = Mul(new float[] { 74, 46, 22 }, 1f, 1f); }
                float ex = tx - 4.2f, ey = ty - 4.2f;
                if (ex * ex + ey * ey < 2.25f) { cap = Mul(new float[] { 60, 38, 20 }, 1f, 1f); }
                else if (ex * ex + ey * ey < 5.76f && ex + ey < 0)
                { cap = Mul(new float[] { 232, 196, 120 }, 1f, 1f); }
                // A later corner overwrites an earlier one, but on the 62x80 cover two caps never
                // overlap.
                c = cap;
            }
            return c;
        }

        // The page slab behind the cover; t is how far back the point lies (0 at the
        // cover, 1 at the full slab depth). The foredge side is lighter than the bottom.
        private static Px Pages(float x, float y, float t)
        {
            // The diagonal splits the slab into the foredge (right) side and the bottom side.
            bool fore = (x - X1) / DX >= (y - Y1) / DY;
            // lines between the page edges
            float line = (float)Math.Abs(Math.Sin(t * Math.PI * 17));
            float pv = (fore ? 226f : 214f) - (line > 0.82f ? 34f : 0f) - t * 20f;
            Px c = Rgb(pv, pv * 0.935f, pv * 0.765f);
            float g = (Noise(x * 2.1f, y * 2.1f) - 0.5f) * 10f;
            c.R += g; c.G += g; c.B += g;
            // the clasp strap carries on across the page edges of the foredge
            float coverHeight = 80f;
            // 80 is the cover height, so the strap lines up with the cover's strap band.
            float ty0 = Y0 + 0.455f * coverHeight, ty1 = Y0 + 0.545f * coverHeight;
            if (fore)
            {
                // Shifting by t times the slab depth makes the strap follow the slab's diagonal
                // backward.
                float yy = y - t * DY;
                if (yy > ty0 && yy < ty1)
                {
                    float m = 0.85f + 0.3f * (1f - (yy - ty0) / (ty1 - ty0));
                    c = Rgb(70f * m, 40f * m, 25f * m);
                }
            }
            if (t < 0.12f)
            {
                // Darker where the pages meet the cover, rising from 0.78 at t = 0 to about 1 at t
                // = 0.12.
                float sh = 0.78f + t * 1.8f;
                c.R *= sh; c.G *= sh; c.B *= sh;
            }
            if (t > 0.92f) { c.R *= 0.7f; c.G *= 0.7f; c.B *= 0.7f; }
            c.A = 1f;
            return c;
        }

        // a slanted bookmark ribbon hanging below the book, with a notched tip
        private static bool Ribbon(float x, float y, out Px p)
        {
            p = new Px();
            float ty = 98.5f, th = 18f, tw = 5.6f, x0 = 72.78f;
            // The ribbon shifts right by 0.1 units per unit down, so 18 units down it has moved
            // 1.8 right.
            float t = (y - ty) * 0.1f;
            float rx = x - t;    // slanted as it hangs
            if (y < ty || y > ty + th || rx < x0 || rx > x0 + tw) { return false; }
            float center = x0 + tw * 0.5f;
            float taper = 3.2f * (1f - Math.Abs(rx - center) / (tw * 0.5f));
            // The cut is deepest at the middle, 3.2 units, and zero at the sides, which notches
            // the tip.
            if (y > ty + th - taper) { return false; }
            float across = (rx - x0) / tw;
            float k = 0.75f + 0.55f * (float)Math.Sin(Math.PI * across) - (y - ty) * 0.008f;   // darker toward the tip
            p = Rgb(62 * k, 104 * k, 70 * k);
            if (across < 0.12f || across > 0.88f) { p = Rgb(30 * k, 58 * k, 38 * k); }   // darker side edges
            return true;
        }
    }
}
