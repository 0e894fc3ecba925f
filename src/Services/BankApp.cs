/*
 * Computes layout numbers for a horizontal strip of preview cards: card sizes from the work-area
 * height, a center-outward ordering around the focused item, card center positions, distance-based
 * scale, opacity and depth, snapping to the nearest card, and rubber-band overscroll. Centers from
 * ComputeCardCenters feed FindNearestCardIndex and ApplyScrollWithRubberBand, which treats the
 * first and last centers as the scroll bounds. It also tracks a one-level route state where every
 * non-home route goes back to "home", and merges a saved route order with the default routes while
 * leaving out "settings".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SydaFen.Views;

namespace SydaFen.Services
{
    public static class WindowSwitcherLayoutPolicy
    {
        public const double MinAspectRatio = 0.55;
        public const double MaxAspectRatio = 2.35;
        public const double DefaultCardAspect = 1.6;
        public const double DefaultCardGap = 24.0;
        public const double HeaderHeight = 0.0;
        public const double CardPadding = 3.5;

        public static double ClampAspect(double aspect)
        {
            // Non-finite, zero or negative ratios fall back to 1.6; the rest clamp into 0.55–2.35,
            // so 3.0 becomes 2.35.
            if (!double.IsFinite(aspect) || aspect <= 0) return DefaultCardAspect;
            return Math.Clamp(aspect, MinAspectRatio, MaxAspectRatio);
        }

        public static double ComputeBasePreviewHeight(double workAreaHeight)
        {
            if (!double.IsFinite(workAreaHeight) || workAreaHeight <= 0) return 260.0;
            // Takes 34% of the height, rounded, then clamps it: 900 gives 306, while 500 gives
            // 170, which is raised to 210.
            return Math.Clamp(Math.Round(workAreaHeight * 0.34), 210.0, 360.0);
        }

        public static (double CardWidth, double CardHeight, double PreviewHeight) ComputeCardDimensions(
            double basePreviewHeight,
            double rawWidth,
            double rawHeight)
        {
            // A non-finite base falls back to 260 before clamping to 160–420; rawWidth and
            // rawHeight play no part in the result.
            double previewHeight = Math.Clamp(double.IsFinite(basePreviewHeight) ? basePreviewHeight : 260.0, 160.0, 420.0);
            // For a preview height of 306, width is round(489.6) + 7 = 497 and height is 306 + 0 +
            // 7 = 313.
            double cardWidth = Math.Round(previewHeight * DefaultCardAspect) + CardPadding * 2;
            double cardHeight = previewHeight + HeaderHeight + CardPadding * 2;
            return (cardWidth, cardHeight, previewHeight);
        }

        /// <summary>
        /// Reorders domain items so the focused item sits at the exact center index.
        /// Returns reordered items and the index of the focused item.
        /// </summary>
        public static (List<T> Ordered, int FocusedIndex) ArrangeCenterOutward<T>(IReadOnlyList<T> mruItems)
        {
            int n = mruItems.Count;
            if (n == 0) return (new List<T>(), -1);
            if (n == 1) return (new List<T> { mruItems[0] }, 0);

            var left = new List<T>(n / 2);
            var right = new List<T>((n + 1) / 2);
            // Item 0 is the focus; odd indices go right and even indices go left, and reversing
            // left puts index 2 next to the center. For [A,B,C,D,E] the result is E,C,A,B,D with
            // focus at 2, which is (n-1)/2.
            for (int i = 1; i < n; i++)
            {
                if ((i & 1) == 1) right.Add(mruItems[i]);
                else left.Add(mruItems[i]);
            }
            left.Reverse();

            var ordered = new List<T>(n);
            ordered.AddRange(left);
            int focused = ordered.Count;
            ordered.Add(mruItems[0]);
            ordered.AddRange(right);
            return (ordered, focused);
        }

        public static double[] ComputeCardCenters(IReadOnlyList<double> cardWidths, double gap = DefaultCardGap)
        {
            if (cardWidths.Count == 0) return Array.Empty<double>();
            // A negative or non-finite gap falls back to 24.
            double resolvedGap = double.IsFinite(gap) && gap >= 0 ? gap : DefaultCardGap;
            var centers = new double[cardWidths.Count];
            // The cursor tracks each card's left edge, and widths below 1 count as 1. For widths
            // 100 and 200 with gap 24, the centers are 50 and 224.
            double cursor = 0.0;
            for (int i = 0; i < cardWidths.Count; i++)
            {
                double width = Math.Max(1.0, cardWidths[i]);
                centers[i] = cursor + width * 0.5;
                cursor += width + resolvedGap;
            }
            return centers;
        }

        /// <summary>
        /// Evaluate scale, opacity, and depth factor for a card at specific center X relative to scroll offset.
        /// Returns (scale, opacity, depthFactor).
        /// </summary>
        public static (double Scale, double Opacity, double DepthFactor) EvaluateCardVisual(
            double cardCenterX,
            double scrollOffset,
            double falloffDistance)
        {
            // The falloff is at least 80, and a non-finite value uses 480.
            double safeFalloff = Math.Max(80.0, double.IsFinite(falloffDistance) ? falloffDistance : 480.0);
            double distance = Math.Abs(cardCenterX - scrollOffset);

            double centerT = Math.Clamp(distance / safeFalloff, 0.0, 1.0);
            // A smoothstep ease scales a card from 1.05 at the center down to 0.86 at or beyond
            // the falloff distance.
            double centerEase = centerT * centerT * (3.0 - 2.0 * centerT);
            double scale = 1.05 - centerEase * (1.05 - 0.86);

            // Opacity stays 1 inside 32% of the falloff, then eases down to 0.38. With a falloff
            // of 480, the dead zone is 153.6, and a distance of 480 gives 0.38.
            double opacityDeadZone = safeFalloff * 0.32;
            double opacityT = distance <= opacityDeadZone
                ? 0.0
                : Math.Clamp((distance - opacityDeadZone) / Math.Max(40.0, safeFalloff - opacityDeadZone), 0.0, 1.0);
            double opacityFalloff = opacityT * opacityT * (3.0 - 2.0 * opacityT);
            double opacity = 1.0 - opacityFalloff * 0.62;

            // The depth factor is 1 at the center and reaches 0 at 45% of the falloff, which is
            // 216 for 480.
            double depthT = Math.Clamp(distance / (safeFalloff * 0.45), 0.0, 1.0);
            double depthFactor = 1.0 - depthT * depthT * (3.0 - 2.0 * depthT);

            return (scale, opacity, depthFactor);
        }

        /// <summary>
        /// Find nearest valid card index using fast linear scan (no allocations).
        /// </summary>
        public static int FindNearestCardIndex(IReadOnlyList<double> cardCenters, double scrollOffset)
        {
            if (cardCenters.Count == 0) return -1;
            // The strict less-than keeps the lower index on ties; an empty list returns -1.
            int nearest = 0;
            double minDist = Math.Abs(cardCenters[0] - scrollOffset);
            for (int i = 1; i < cardCenters.Count; i++)
            {
                double dist = Math.Abs(cardCenters[i] - scrollOffset);
                if (dist < minDist)
                {
                    minDist = dist;
                    nearest = i;
                }
            }
            return nearest;
        }

        /// <summary>
        /// Apply rubber-band resistance when scroll targets are clamped beyond valid content bounds.
        /// </summary>
        public static double ApplyScrollWithRubberBand(double targetOffset, IReadOnlyList<double> cardCenters, double rubberBandDimension)
        {
            if (cardCenters.Count == 0) return 0.0;
            // The bounds assume ascending centers, as ComputeCardCenters produces. An overshoot
            // past either bound goes through SpringMath.RubberBandOffset and is added back beyond
            // that bound; an empty list returns 0.
            double minOffset = cardCenters[0];
            double maxOffset = cardCenters[cardCenters.Count - 1];

            if (targetOffset < minOffset)
                return minOffset - SpringMath.RubberBandOffset(minOffset - targetOffset, rubberBandDimension, MinAspectRatio);
            if (targetOffset > maxOffset)
                return maxOffset + SpringMath.RubberBandOffset(targetOffset - maxOffset, rubberBandDimension, MinAspectRatio);

            return targetOffset;
        }
    }

    internal sealed class WorkbenchNavigationState
    {
        internal string Current { get; private set; } = "home";
        internal bool CanGoBack => ParentOf(this.Current) != null;

        internal static string? ParentOf(string route)
        {
            // The comparison is case-sensitive, and any route other than "home" has "home" as its
            // parent.
            return route == "home" ? null : "home";
        }

        internal void Navigate(string route)
        {
            // A null or blank route resets the state to "home".
            Current = string.IsNullOrWhiteSpace(route) ? "home" : route;
        }

        internal string? Back()
        {
            string? parent = ParentOf(this.Current);
            // At "home" the parent is null, so Current stays as it is and null is returned.
            if (parent != null) this.Current = parent;
            return parent;
        }
    }

    internal static class WorkbenchNavOrderHelper
    {
        internal static List<string> ApplyOrder(IReadOnlyList<string> defaultRoutes, IReadOnlyList<string>? savedOrder)
        {
            // "settings" is excluded case-insensitively, so it never appears in the result.
            var validRoutes = new HashSet<string>(
                defaultRoutes.Where(r => !string.Equals(r, "settings", StringComparison.OrdinalIgnoreCase)),
                StringComparer.OrdinalIgnoreCase);
            var result = new List<string>(defaultRoutes.Count);
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (savedOrder != null)
            {
                foreach (string route in savedOrder)
                {
                    // Saved entries come first, in saved order, skipping blanks, unknown routes
                    // and case-insensitive duplicates; defaults not yet seen are then appended.
                    // Defaults [home, files, settings, logs] with saved [logs, LOGS, x] give
                    // [logs, home, files].
                    if (string.IsNullOrWhiteSpace(route) || !validRoutes.Contains(route)) continue;
                    if (seen.Add(route)) result.Add(route);
                }
            }

            foreach (string route in defaultRoutes)
            {
                if (!string.Equals(route, "settings", StringComparison.OrdinalIgnoreCase) && seen.Add(route))
                    result.Add(route);
            }

            return result;
        }

        internal static void MoveRoute(IList<string> routes, string route, int targetIndex)
        {
            int currentIndex = routes.IndexOf(route);
            // An absent route, or a list with fewer than two items, leaves the list unchanged.
            if (currentIndex < 0 || routes.Count <= 1) return;
            // The target index refers to the position after removal: moving a to 5 in [a,b,c]
            // clamps to 2 and gives [b,c,a].
            int clampedTargetIndex = Math.Clamp(targetIndex, 0, routes.Count - 1);
            if (currentIndex == clampedTargetIndex) return;

            routes.RemoveAt(currentIndex);
            routes.Insert(clampedTargetIndex, route);
        }
    }
}
