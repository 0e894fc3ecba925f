using System;
using System.Numerics;
using System.Windows;
using System.Windows.Media;

namespace SydaFen.Services.Appearance
{
    /// <summary>
    /// Atrium's single true-rounded-rectangle contract, shared by the signed distance, the
    /// boundary sampling and the drawn path.
    ///
    /// A strict convex superellipse lies inside the bounds with exact axis tangencies and a
    /// constant `Reach` corner patch; a square with full radius yields the ideal circle.
    /// </summary>
    internal readonly record struct AtriumCornerProfile(float Reach, float A) : IEquatable<AtriumCornerProfile>
    {
        /// <summary>Corner patch size (`min(1.6 R, B/2)`).</summary>
        public float Reach { get; init; } = Reach;

        /// <summary>Profile magnitude of the corner equation (0 for the ideal circle).</summary>
        public float A { get; init; } = A;

        /// <summary>The profile for a bounds/radius.</summary>
        internal static AtriumCornerProfile For(float width, float height, float radius)
        {
            float b = MathF.Max(0f, MathF.Min(width, height) * 0.5f);
            float r = float.IsFinite(radius) ? Math.Clamp(radius, 0f, b) : 0f;
            // Reach never exceeds half the shorter side, so the two patches on a short side can
            // meet but never overlap.
            float c = MathF.Min(r * 1.6f, b);
            // Zero radius or zero-size bounds give an empty patch, with A at its floor.
            if (c <= 0f)
                return new AtriumCornerProfile(0f, 0.02f);
            // Only a square with full radius takes the exact circle (A = 0).
            if (MathF.Abs(width - height) < 0.0001f && MathF.Abs(r - b) < 0.0001f)
                return new AtriumCornerProfile(c, 0f);
            // The corner equation, in Reach units, is x⁴/(A+(1−A)x²) + y⁴/(A+(1−A)y²) = 1, and A =
            // 0 reduces it to the unit circle. Example: r = 10 on large bounds gives c = 16, u ≈
            // 0.817, m ≈ 0.667 and A ≈ 0.67.
            float u = 1f - 0.29289323f * r / c;
            float m = u * u;
            // The 0.02 floor keeps A positive, so the denominators A+(1−A)x² stay above zero even
            // on the axes.
            float magnitude = MathF.Max(0.02f, (2f * m * m - m) / MathF.Max(1f - m, 1e-6f));
            return new AtriumCornerProfile(c, magnitude);
        }

        /// <summary>Equation ratio at local square-quadrant coordinates (0 = inside).</summary>
        internal float Edge(float qx, float qy)
        {
            // Outside the patch, where either local coordinate is ≤ 0, the straight edge governs,
            // so the plain box distance applies.
            if (Reach <= 0f || MathF.Min(qx, qy) <= 0f)
                return MathF.Max(qx, qy) - Reach;
            float ax = qx / Reach, by = qy / Reach;
            float x2 = ax * ax, y2 = by * by;
            float q = A + (1f - A) * x2, p = A + (1f - A) * y2;
            float gx = 2f * ax * x2 * (2f * A + (1f - A) * x2) / (q * q);
            float gy = 2f * by * y2 * (2f * A + (1f - A) * y2) / (p * p);
            // Dividing the equation residual by its gradient length and scaling by Reach gives a
            // first-order distance in DIPs.
            return (x2 * x2 / q + y2 * y2 / p - 1f) * Reach / MathF.Max(MathF.Sqrt(gx * gx + gy * gy), 1e-12f);
        }

        /// <summary>Signed distance (negative inside) for a rounded rect of half-sizes `bx/by` and
        /// radius `r`: exact beyond the straight-edge/corner-patch regions; inside the patch the
        /// range along the ray is refined against the corner equation.</summary>
        internal static float Sd(float x, float y, float bx, float by, float r)
        {
            AtriumCornerProfile profile = For(bx * 2f, by * 2f, r);
            float reach = profile.Reach;
            // Shifts into corner-patch coordinates. The patch origin sits Reach in from each edge,
            // so qx and qy are both positive only inside a corner patch.
            float qx = MathF.Abs(x) - bx + reach, qy = MathF.Abs(y) - by + reach;
            if (MathF.Min(qx, qy) <= 0f) return MathF.Max(qx, qy) - reach;
            // Zero reach means a square corner, so the corner point itself is the nearest boundary
            // point.
            if (reach <= 0f) return MathF.Sqrt(qx * qx + qy * qy);
            float range = MathF.Sqrt(qx * qx + qy * qy);
            float nx = 0f, ny = 0f, gx = 0f, gy = 0f, a = profile.A;
            // Newton steps on the scale factor that puts q/range on the unit corner curve. Range
            // equals reach exactly when q lies on the boundary. Only two steps run, so inside the
            // patch the result is an estimate.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                nx = qx / range; ny = qy / range;
                float nx2 = nx * nx, ny2 = ny * ny;
                float qq = a + (1f - a) * nx2, pp = a + (1f - a) * ny2;
                gx = 2f * nx * nx2 * (2f * a + (1f - a) * nx2) / (qq * qq);
                gy = 2f * ny * ny2 * (2f * a + (1f - a) * ny2) / (pp * pp);
                float den = nx * gx + ny * gy;
                if (MathF.Abs(den) < 1e-12f) break;
                range *= 1f + (nx2 * nx2 / qq + ny2 * ny2 / pp - 1f) / den;
            }
            float gradient = MathF.Sqrt(gx * gx + gy * gy);
            // Projects the radial offset onto the curve normal, which turns it into a distance
            // measured along the normal.
            return gradient > 1e-12f ? (range - reach) * (nx * gx + ny * gy) / gradient : range - reach;
        }

        /// <summary>Boundary point between (0, -1) and (1, 0) for theta in 0…π/2.</summary>
        internal Vector2 Point(double theta)
        {
            if (theta <= 0d) return new Vector2(0f, -1f);
            if (theta >= Math.PI / 2d) return new Vector2(1f, 0f);
            // Starts on the unit circle in the direction of theta and pulls the point onto the
            // corner curve in eight double-precision steps. y is negative because the path's top
            // edge lies at smaller y.
            double u = Math.Sin(theta), v = -Math.Cos(theta), range = 1d;
            for (int iteration = 0; iteration < 8; iteration++)
            {
                double nx = u / range, ny = v / range, nx2 = nx * nx, ny2 = ny * ny;
                double qq = A + (1d - A) * nx2, pp = A + (1d - A) * ny2;
                double gx = 2d * nx * nx2 * (2d * A + (1d - A) * nx2) / (qq * qq);
                double gy = 2d * ny * ny2 * (2d * A + (1d - A) * ny2) / (pp * pp);
                double den = nx * gx + ny * gy;
                if (Math.Abs(den) < 1e-12) break;
                range *= 1d + (nx2 * nx2 / qq + ny2 * ny2 / pp - 1d) / den;
            }
            return new Vector2((float)(u / range), (float)(v / range));
        }

        /// <summary>Closed true-rounded-rectangle path: four tangent straight edges plus four
        /// constant-`Reach` corner-patch chains. A zero/degenerate radius yields a plain rectangle.</summary>
        internal static Geometry BuildGeometry(Rect bounds, double radius)
        {
            if (!double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
                || bounds.Width <= 0d || bounds.Height <= 0d)
                return Geometry.Empty;
            // Radii up to half a DIP draw as a plain rectangle, as does a patch reach up to half a
            // DIP further down.
            if (!double.IsFinite(radius) || radius <= 0.5)
            {
                var rect = new RectangleGeometry(bounds);
                rect.Freeze();
                return rect;
            }
            AtriumCornerProfile profile = For((float)bounds.Width, (float)bounds.Height, (float)radius);
            double reach = profile.Reach;
            if (reach <= 0.5)
            {
                var r = new RectangleGeometry(bounds);
                r.Freeze();
                return r;
            }
            double l = bounds.Left, t = bounds.Top, rr = bounds.Right, bb = bounds.Bottom;
            var path = new StreamGeometry();
            using (StreamGeometryContext ctx = path.Open())
            {
                ctx.BeginFigure(new Point(l + reach, t), true, true);
                ctx.LineTo(new Point(rr - reach, t), true, true);
                // Each corner is drawn as ten chords. Loops start at i = 1, or count down from 9,
                // because the sample at the other end coincides with the point the preceding
                // LineTo already reached.
                for (int i = 1; i <= 10; i++)
                {
                    Vector2 p = profile.Point(Math.PI / 2d * i / 10d);
                    ctx.LineTo(new Point(rr - reach + p.X * reach, t + reach + p.Y * reach), true, true);
                }
                ctx.LineTo(new Point(rr, bb - reach), true, true);
                // The reversed order keeps the traversal clockwise, and the Y sign flip mirrors
                // the top-right sample into the bottom-right quadrant.
                for (int i = 9; i >= 0; i--)
                {
                    Vector2 p = profile.Point(Math.PI / 2d * i / 10d);
                    ctx.LineTo(new Point(rr - reach + p.X * reach, bb - reach - p.Y * reach), true, true);
                }
                ctx.LineTo(new Point(l + reach, bb), true, true);
                for (int i = 1; i <= 10; i++)
                {
                    Vector2 p = profile.Point(Math.PI / 2d * i / 10d);
                    ctx.LineTo(new Point(l + reach - p.X * reach, bb - reach - p.Y * reach), true, true);
                }
                ctx.LineTo(new Point(l, t + reach), true, true);
                for (int i = 9; i >= 0; i--)
                {
                    Vector2 p = profile.Point(Math.PI / 2d * i / 10d);
                    ctx.LineTo(new Point(l + reach - p.X * reach, t + reach + p.Y * reach), true, true);
                }
            }
            // Frozen geometry is immutable and can be shared across threads and renders.
            path.Freeze();
            return path;
        }
    }

    /// <summary>A platter's resolved glass controls: boundary band, refraction, dispersion magnitude,
    /// highlight, frosted profile flag, pure-frosted material and shadow.</summary>
    internal readonly record struct AtriumGlassSpec(float Edge, float Refract, float Dispersion, float Highlight,
                                                    bool IsHyalite, bool PureFrosted, float Shadow = 0.3f)
        : IEquatable<AtriumGlassSpec>
    {
        /// <summary>Boundary-lens band (DIPs).</summary>
        public float Edge { get; init; } = Edge;

        /// <summary>Content displacement at the deepest flanks (DIPs).</summary>
        public float Refract { get; init; } = Refract;

        /// <summary>Additive RGB channel split on top of refraction (0 off).</summary>
        public float Dispersion { get; init; } = Dispersion;

        /// <summary>Directional boundary highlight (0 off).</summary>
        public float Highlight { get; init; } = Highlight;

        /// <summary>True only for the dedicated Frosted Dock profile.</summary>
        public bool IsHyalite { get; init; } = IsHyalite;

        /// <summary>Pure Frosted material.</summary>
        public bool PureFrosted { get; init; } = PureFrosted;

        /// <summary>Shadow strength, 0...1.</summary>
        public float Shadow { get; init; } = Shadow;

        /// <summary>Resolves the glass controls from the user's parameters and the platter size.</summary>
        internal static AtriumGlassSpec FromParameters(GlassParameters p, Size size,
                                                       bool isLiquid, bool isHyalite, bool pureFrosted)
        {
            static float ClampEdge(double raw, float floor, float ratio, float side)
            {
                float cap = MathF.Max(1f, side * ratio);
                // The lower bound is min(floor, cap) because Math.Clamp throws when min exceeds
                // max, so on tiny platters the cap wins. Non-finite input falls back to the floor.
                return Math.Clamp(double.IsFinite(raw) ? (float)raw : floor, MathF.Min(floor, cap), cap);
            }
            // Uses the shorter side, at least 2 DIPs, and treats non-finite sizes as 2.
            float side = (float)Math.Max(2d, Math.Min(double.IsFinite(size.Width) ? size.Width : 2d,
                                                      double.IsFinite(size.Height) ? size.Height : 2d));
            float shadow = (float)Math.Clamp(double.IsFinite(p.Shadow) ? p.Shadow : 0.3, 0d, 1d);
            // Explicit pixel refraction takes precedence over every preset branch. NaN fails this
            // test and falls through to the presets.
            if (p.RefractionPx >= 0d)
            {
                float edge = ClampEdge(p.EdgeWidthPx, 4f, 0.45f, side);
                float refract = Math.Clamp((float)p.RefractionPx, 0f, Math.Min(60f, side * 0.48f));
                float dispersion = refract > 0.01f
                    ? Math.Clamp((float)(p.Dispersion >= 0d ? p.Dispersion * 0.55 : 0.16), 0f, 0.6f) : 0f;
                float highlight = Math.Clamp((float)p.Shine, 0f, 2f) * 0.78f;
                return new AtriumGlassSpec(edge, refract, dispersion, highlight, isHyalite, pureFrosted, shadow);
            }
            // Content displacement needs both Refraction and Depth to be positive. Otherwise the
            // band is still set but refract is 0.
            bool contentLens = p.Refraction > 0d && p.Depth > 0d;
            // Pure Frosted takes priority over the liquid look and always clears IsHyalite.
            if (pureFrosted)
            {
                float edge = contentLens ? ClampEdge(8d + p.Depth * 1.4 + p.Refraction * 2.5, 6f, 0.24f, side) : ClampEdge(10d, 6f, 0.24f, side);
                float refract = contentLens ? (float)Math.Clamp(p.Refraction * 5.5 + p.Depth * 0.7, 0d, 11d) : 0f;
                float dispersion = 0f;
                float highlight = (float)Math.Clamp(p.Shine * 0.58, 0d, 0.95d);
                return new AtriumGlassSpec(edge, refract, dispersion, highlight, false, true, shadow);
            }
            if (isLiquid)
            {
                // Example: Refraction 1 and Depth 2 on a 64-DIP platter give an edge of 19.4,
                // capped at 0.3 × 64 = 19.2. Refract is then 16.6, or 24.07 for the Frosted Dock
                // profile.
                float edge = contentLens ? ClampEdge(10d + p.Depth * 2.2 + p.Refraction * 5d, 8f, isHyalite ? 0.36f : 0.3f, side) : ClampEdge(10d + p.Depth * 1.2, 8f, 0.22f, side);
                float refract = contentLens ? (float)Math.Clamp((p.Refraction * 13d + p.Depth * 1.8) * (isHyalite ? 1.45d : 1d), 0d, isHyalite ? 38d : 28d) : 0f;
                float dispersion = contentLens ? (float)Math.Clamp(0.14d + p.Refraction * 0.14d + (isHyalite ? 0.12d : 0d), 0.08d, isHyalite ? 0.42d : 0.32d) : 0f;
                float highlight = (float)Math.Clamp(p.Shine * (isHyalite ? 0.78d : 0.68d), 0d, 1.35d);
                return new AtriumGlassSpec(edge, refract, dispersion, highlight, isHyalite, false, shadow);
            }
            // Fallback look: a fixed band with no refraction, dispersion or highlight.
            return new AtriumGlassSpec(ClampEdge(10d, 6f, 0.3f, side), 0f, 0f, 0f, false, false, shadow);
        }
    }

    /// <summary>Full platter-glass resolution: boundary band, refraction, dispersion, blur of the
    /// captured content, tint coverage and colour, highlight and shadow.</summary>
    internal readonly record struct AtriumFullGlassSpec(float Edge, float Refract, float Dispersion, float Blur01, float TintMix,
                                                        Vector3 TintRgb, float Highlight, float Shadow, bool IsHyalite = false)
        : IEquatable<AtriumFullGlassSpec>
    {
        /// <summary>Boundary-lens band DIPs (24 when unset).</summary>
        public float Edge { get; init; } = Edge;

        /// <summary>Content displacement DIPs at the deepest flanks (30 when unset).</summary>
        public float Refract { get; init; } = Refract;

        /// <summary>Additive RGB channel split on top of refraction (0 off).</summary>
        public float Dispersion { get; init; } = Dispersion;

        /// <summary>Captured platter-crop blur 0…1 (0.45 when unset).</summary>
        public float Blur01 { get; init; } = Blur01;

        /// <summary>Tint coverage on the refracted sample (0 off, 0.18 when unset).</summary>
        public float TintMix { get; init; } = TintMix;

        /// <summary>Resolved tint color.</summary>
        public Vector3 TintRgb { get; init; } = TintRgb;

        /// <summary>Directional boundary highlight 0…1.35.</summary>
        public float Highlight { get; init; } = Highlight;

        /// <summary>Shadow strength, 0...1.</summary>
        public float Shadow { get; init; } = Shadow;

        /// <summary>Frosted Dock profile.</summary>
        public bool IsHyalite { get; init; } = IsHyalite;

        /// <summary>Full parameter resolution.</summary>
        internal static AtriumFullGlassSpec FromParameters(GlassParameters p, Size dipSize, bool dark,
                                                           bool isHyalite = false)
        {
            float side = (float)Math.Max(2.0, Math.Min(double.IsFinite(dipSize.Width) ? dipSize.Width : 2.0,
                                                      double.IsFinite(dipSize.Height) ? dipSize.Height : 2.0));
            // The cap is at least 4, so the clamp range stays valid on tiny platters.
            float edge = Math.Clamp((float)(double.IsFinite(p.EdgeWidthPx) ? p.EdgeWidthPx : 24.0),
                                    4f, Math.Max(4f, side * 0.45f));
            // Negative or NaN RefractionPx selects 30 DIPs.
            float refract = Math.Clamp((float)(p.RefractionPx >= 0 ? p.RefractionPx : 30.0), 0f, Math.Min(60f, side * 0.48f));
            float dispersion = Math.Clamp((float)(p.Dispersion >= 0 ? p.Dispersion : 0.0), 0f, 1f);
            // Blur is in pixels normalised by 80: 36 maps to 0.45, and 80 or more saturates at 1.
            float blur01 = Math.Clamp((float)(double.IsFinite(p.Blur) ? p.Blur / 80.0 : 0.45), 0f, 1f);
            float tintMix = Math.Clamp((float)(double.IsFinite(p.Opacity) ? p.Opacity : 0.18), 0f, 0.95f);
            // Shine is divided by 1.5, so the default 1.2 gives 0.8, and values above about 2.03
            // saturate at 1.35.
            float highlight = Math.Clamp((float)(double.IsFinite(p.Shine) ? p.Shine : 1.2) / 1.5f, 0f, 1.35f);
            float shadow = Math.Clamp((float)(double.IsFinite(p.Shadow) ? p.Shadow : 0.3), 0f, 1f);
            // Dark-aware default tint; an explicit TintHex overrides it, otherwise the
            // Frosted Dock profile gets its own cool tint.
            Vector3 tint = dark ? new Vector3(0.114f, 0.118f, 0.137f) : new Vector3(1f, 1f, 1f);
            if (!string.IsNullOrWhiteSpace(p.TintHex))
            {
                // A TintHex that fails to parse keeps the dark/light default and does not fall
                // back to the Frosted Dock tint. Only FormatException is caught here.
                try
                {
                    if (ColorConverter.ConvertFromString(p.TintHex.Trim()) is System.Windows.Media.Color color)
                        tint = new Vector3(color.R / 255f, color.G / 255f, color.B / 255f);
                }
                catch (FormatException)
                {
                }
            }
            else if (isHyalite)
            {
                tint = new Vector3(0.886f, 0.941f, 1f);
            }
            return new AtriumFullGlassSpec(edge, refract, dispersion, blur01, tintMix, tint, highlight, shadow, isHyalite);
        }
    }
}
