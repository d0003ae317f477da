using System;
namespace Inmost.Core
{
    /// <summary>
    /// The one desktop window floor, shared by every app built on the shell so
    /// they never drift apart (BUILD-STANDARD.md, THEMES.md).  Values are
    /// device-independent pixels — WPF units and the height MainWindow
    /// themselves declare — so the mapping to physical pixels, and the test
    /// that compares the two, are pure functions.  The platform MINIMUM and
    /// the OPENING SIZE are deliberately different promises.
    /// </summary>
    public static class WindowFloor
    {
        /// <summary>
        /// The smallest size the window may shrink to; the opening size below is a separate, larger
        /// promise.
        /// </summary>
        public const int MinWidthDips = 720;
        public const int MinHeightDips = 520;
        public const int OpeningWidthDips = 940;
        public const int OpeningHeightDips = 780;

        /// <summary>The floor in physical pixels at a DPI scale factor.</summary>
        public static (int Width, int Height) Pixels(double scale) =>
            ToPixels(MinWidthDips, MinHeightDips, scale);

        /// <summary>The opening size in physical pixels (resolver only).</summary>
        public static (int Width, int Height) Opening(double scale) =>
            ToPixels(OpeningWidthDips, OpeningHeightDips, scale);

        /// <summary>
        /// Rounding up keeps a fractional pixel from leaving the window under its DIP size: at
        /// scale 1.25 the floor is 900x650 px, at 1.5 it is 1080x780 px.
        /// </summary>
        static (int Width, int Height) ToPixels(int widthDips, int heightDips,
            double scale) => (
            (int)Math.Ceiling(widthDips * scale),
            (int)Math.Ceiling(heightDips * scale));

        /// <summary>Device-independent pixels behind a physical size.</summary>
        public static (int Width, int Height) Dips(int widthPixels,
            int heightPixels, double scale) => (
            (int)Math.Floor(widthPixels / scale),
            (int)Math.Floor(heightPixels / scale));

        /// <summary>Floor honoured for a configured size at a DPI scale factor.</summary>
        public static bool Honoured(int widthPixels, int heightPixels,
            double scale)
        {
            // Rounding down means a size passes only when its whole DIPs meet the floor: 1079 px
            // wide at scale 1.5 gives 719 and fails. Scale must be positive.
            var (widthDips, heightDips) = Dips(widthPixels, heightPixels, scale);
            return widthDips >= MinWidthDips && heightDips >= MinHeightDips;
        }

        /// <summary>The applied floor as a support-visible trace line.</summary>
        public static string Applied(double scale)
        {
            var (width, height) = Pixels(scale);
            // Invariant formatting keeps a dot as the decimal separator under any culture, so the
            // trace reads the same on every machine.
            return FormattableString.Invariant(
                $"window: floor {width}x{height} px at scale={scale:0.##}");
        }

        /// <summary>One supplementary probe line, clearly not authoritative.</summary>
        public static string Probe(int askedWidth, int askedHeight,
            int clampedWidth, int clampedHeight, double scale)
        {
            var (widthDips, heightDips) =
                Dips(clampedWidth, clampedHeight, scale);
            // Judged on the clamped size; the asked size is only echoed.
            var ok = Honoured(clampedWidth, clampedHeight, scale);
            return FormattableString.Invariant(
                       $"window: floor probe asked={askedWidth}x{askedHeight} clamped={clampedWidth}x{clampedHeight} ") +
                   FormattableString.Invariant(
                       $"dips={widthDips}x{heightDips} floor={MinWidthDips}x{MinHeightDips} scale={scale:0.####} ok={ok}");
        }
    }
}
