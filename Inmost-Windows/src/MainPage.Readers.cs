using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Inmost.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

/// <summary>
/// The readers the probes use to see the page as drawn: walkers over the
/// visual tree, and the settings file as the reset probe finds it.
/// </summary>
public sealed partial class MainPage : Page
{
    private static IEnumerable<Button> Buttons(DependencyObject root) => Descendants(root).OfType<Button>();

    private static IEnumerable<FrameworkElement> Visuals(DependencyObject root) => Descendants(root).OfType<FrameworkElement>();

    private static IEnumerable<Grid> GridRows(DependencyObject root) => Descendants(root).OfType<Grid>();

    /// <summary>
    /// Where an element sits relative to another, measured from its top-left corner.
    /// </summary>
    private static (double X, double Y) Place(FrameworkElement element, UIElement relativeTo)
    {
        var point = element.TransformToVisual(relativeTo).TransformPoint(new Windows.Foundation.Point(0, 0));
        return (point.X, point.Y);
    }

    /// <summary>
    /// The first button under root whose words are exactly the label, or null.
    /// </summary>
    private static Button? FindButton(DependencyObject root, string label) =>
        Buttons(root).FirstOrDefault(button => ButtonLabel(button) == label);

    /// <summary>
    /// A search result's first line: the section and the title it lands on.
    /// </summary>
    private static string ResultText(Button result) =>
        (result.Content as StackPanel)?.Children.OfType<TextBlock>().Select(TextOf).FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// The words a reader meets under root, counted the way Core counts them. Icon glyphs are not
    /// words, and notes are left out because the probes count them on their own.
    /// </summary>
    private static int Words(DependencyObject root) =>
        Texts(root).Where(text => !IsIconGlyph(text)).Sum(text => RewritePolicy.Words(TextOf(text)))
        - Notes(root).Sum(RewritePolicy.Words);

    /// <summary>
    /// The rows of every panel under root, as Panels reads them.
    /// </summary>
    private static int RowCount(DependencyObject root) => Panels(root).Sum(panel => panel.Rows.Count);

    /// <summary>
    /// The words of the first chevron under root, its arrow glyph left out; empty when there is none.
    /// A chevron is a button whose content holds an icon glyph beside its word.
    /// </summary>
    private static string ChevronText(DependencyObject root) =>
        Buttons(root).Select(button => (button.Content as StackPanel)?.Children.OfType<TextBlock>().ToArray() ?? [])
            .Where(blocks => blocks.Any(IsIconGlyph))
            .Select(blocks => string.Concat(blocks.Where(block => !IsIconGlyph(block)).Select(TextOf)))
            .FirstOrDefault() ?? string.Empty;

    /// <summary>
    /// Every panel's own text lines under its rows, in order. As in Panels, a panel is a Border
    /// around a StackPanel that opens with its head Grid.
    /// </summary>
    private static IEnumerable<string> Notes(DependencyObject root) =>
        Descendants(root).OfType<Border>().Select(border => border.Child).OfType<StackPanel>()
            .Where(stack => stack.Children.FirstOrDefault() is Grid)
            .SelectMany(stack => stack.Children.OfType<TextBlock>().Select(TextOf));

    /// <summary>
    /// A file's text, or null when it is absent, so an absent file can be put back as absent.
    /// </summary>
    private static string? ReadOrNull(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

    /// <summary>
    /// The digest of what a reset writes: the defaults, saved by Settings itself to a scratch file
    /// so the form is exactly the one the settings file would hold.
    /// </summary>
    private static string DefaultsDigest()
    {
        var scratch = Path.Combine(Path.GetTempPath(), $"inmost-defaults-{Environment.ProcessId}.json");
        try
        {
            new Settings().Save(scratch);
            return ArtifactManifest.Hash(scratch);
        }
        finally
        {
            File.Delete(scratch);
        }
    }

    /// <summary>
    /// The digest of the settings file as it stands; "absent" when there is none.
    /// </summary>
    private static string SettingsDigest() =>
        File.Exists(InmostPaths.SettingsFile) ? ArtifactManifest.Hash(InmostPaths.SettingsFile) : "absent";

    /// <summary>
    /// Puts the settings file back as the probe found it, or deletes it when there was none. An
    /// unseeded file the probe never wrote is left alone unless it changed.
    /// </summary>
    private static void Restore(string? original, bool seeded)
    {
        var file = InmostPaths.SettingsFile;
        if (!seeded && ReadOrNull(file) == original) return;
        if (original is null) File.Delete(file);
        else File.WriteAllText(file, original);
        Log.Write($"reset probe: settings file put back seeded={seeded} existed={original is not null}");
    }
}
