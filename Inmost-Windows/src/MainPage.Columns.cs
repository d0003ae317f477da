/*
 * Works out the width each column of the two model grids opens at, by measuring heading and cell
 * text with Kit's metrics at Kit.Scale and handing the results to ColumnWidth. The sort arrow " ↓"
 * is added to each heading so there is room for it. The file also declares the records for one
 * drawn row of each grid and for a bundled model's panel. Every width is a property that is
 * computed again each time it is read, from the current catalog and readings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Inmost.Core;
using Color = Microsoft.UI.Colors;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    // --- Columns ---------------------------------------------------------------

    /// <summary>The width each grid column opens at, from its heading and its widest figure.</summary>
    private static class Column
    {
        /// <summary>
        /// Headings are measured as bold labels, while the figures use Kit.FigureWidth, unlike the
        /// rewrite grid's plain-label measure.
        /// </summary>
        private static double Headed(string heading, IEnumerable<string> figures) =>
            ColumnWidth.Headed(
                Kit.LabelWidth(heading + " ↓", true),
                figures,
                Kit.FigureWidth,
                Kit.Scale);

        /// <summary>
        /// Only the text for an accuracy of zero is measured; this is the one sample this column's
        /// width rests on.
        /// </summary>
        public static double Accuracy => Headed(
            "ACCURACY",
            [ModelTable.AccuracyCell(0)]);

        /// <summary>
        /// Two sample speeds are formatted and measured instead of every model's speed.
        /// </summary>
        public static double Speed => Headed(
            "SPEED",
            [
                ModelTable.SpeedCell(1.0 / 77),
                ModelTable.SpeedCell(0.35)
            ]);

        /// <summary>
        /// Measures each catalog model's disk text.
        /// </summary>
        public static double Size => Headed("SIZE", EngineCatalog.All.Select(model => model.Disk));

        public static double Languages =>
            Headed("LANGS", EngineCatalog.All.Select(model => model.Languages.ToString()));

        /// <summary>Sized to the widest of the download button's readings, plus the button padding.</summary>
        public static double Status
        {
            get
            {
                // Each download reading is paired with its own voice before it is measured.
                IEnumerable<(string Word, CellVoice Voice)> readings =
                    ModelDownload.CellReadings().Select(word => (word, ModelDownload.VoiceOf(word)));

                // The button's left and right padding are added to the widest reading's width.
                return ColumnWidth.Readings(
                    readings,
                    Kit.WordWidth,
                    Kit.SmallButtonPadding.Left + Kit.SmallButtonPadding.Right,
                    Kit.Scale);
            }
        }
    }

    // --- Rewrite models --------------------------------------------------------

    private static class RewriteColumn
    {
        /// <summary>
        /// Figures here are measured with the same label metric as the heading, not bold, rather
        /// than with Kit.FigureWidth.
        /// </summary>
        private static double Headed(string heading, IEnumerable<string> figures) =>
            ColumnWidth.Headed(
                Kit.LabelWidth(heading + " ↓", true),
                figures,
                figure => Kit.LabelWidth(figure, false),
                Kit.Scale);

        public static double Score => Headed(
            "TAKES TIDIED",
            Figures(RewriteCatalog.ScoreText));

        public static double Latency => Headed(
            "LATENCY",
            Figures(RewriteCatalog.LatencyText));

        public static double Size => Headed(
            "SIZE",
            Figures(row => row.Disk));

        /// <summary>
        /// The readings already come in the shape ColumnWidth.Readings takes, so nothing is mapped.
        /// </summary>
        public static double Status => ColumnWidth.Readings(
            RewriteModels.CellReadings(),
            Kit.WordWidth,
            Kit.SmallButtonPadding.Left + Kit.SmallButtonPadding.Right,
            Kit.Scale);

        /// <summary>
        /// Appends "—" to every column's figures, so the dash cell is measured along with the
        /// catalog rows.
        /// </summary>
        private static IEnumerable<string> Figures(Func<RewriteModel, string> figure) =>
            RewriteCatalog.All.Select(figure).Append("—");
    }

    // --- Drawn rows ------------------------------------------------------------

    private sealed record DrawnModel(
        string Name,
        string Accuracy,
        string Speed,
        string Size,
        string Langs,
        string Status,
        int Lines,
        string Note,
        double[] Rights);

    /// <summary>One rewrite model as its grid row.</summary>
    private sealed record DrawnRewrite(
        string Name,
        string Score,
        string Latency,
        string Size,
        string Status);

    /// <summary>One bundled model's panel, drawn.</summary>
    private sealed record DrawnPanel(
        string Title,
        string Summary,
        string Note,
        IReadOnlyList<(string Label, string Value, bool IsButton)> Rows);
}
