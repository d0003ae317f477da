namespace Inmost.Core
{
    /// <summary>
    /// Column widths wide enough for their longest reading, rounded up to
    /// whole device pixels.
    /// </summary>
    public static class ColumnWidth
    {
        /// <summary>
        /// A measured width rounded up to whole device pixels at the given
        /// scale; a scale of zero or less rounds to the whole pixel.
        /// </summary>
        public static double OnDevicePixels(double width, double scale = 1.0) =>
            scale <= 0 ? Math.Ceiling(width) : Math.Ceiling(width * scale) / scale;

        /// <summary>
        /// The heading joins the figures, so no figures still gives the heading's width. For
        /// example, 10.3 at scale 1.5 is 15.45 device pixels, which rounds up to 16 and comes back
        /// as about 10.67.
        /// </summary>
        public static double Headed(
            double heading,
            IEnumerable<string> figures,
            Func<string, double> width,
            double scale = 1.0) =>
            OnDevicePixels(figures.Select(width).Append(heading).Max(), scale);

        /// <summary>
        /// Only Press cells get pressPadding added. No words gives a width of 0.
        /// </summary>
        public static double Readings(
            IEnumerable<(string Text, CellVoice Voice)> words,
            Func<string, CellVoice, double> width,
            double pressPadding,
            double scale = 1.0) =>
            OnDevicePixels(words.Select(word =>
                width(word.Text, word.Voice) + (word.Voice == CellVoice.Press ? pressPadding : 0)).DefaultIfEmpty().Max(), scale);
    }
}
