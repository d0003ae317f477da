using System;
using System.Collections.Generic;
using System.Linq;
using Inmost.Core;
using Inmost_Windows;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Inmost_Windows;

/// <summary>
/// A Settings page and a Dashboard page are one surface read in two columns, so the cells have to come out the same height or the pair drifts. These numbers are the only copy of the rule, which is why every settings panel is built on Kit rather than by hand.
/// </summary>
static class Kit
{
    /// <summary>
    /// How loudly a word is set. The wordmark of the bar and the label of a page sit above body and footnote, so size is carried by more than a change of colour.
    /// </summary>
    public enum Rank
    {
        Title,
        Body,
        Label,
    }

    /// <summary>
    /// Opacities for the cyan and dim washes, named by where they are used.
    /// </summary>
    public static class Wash
    {
        public const double Card = 0.04;
        public const double Edge = 0.20;
        public const double EdgeOver = 0.34;
        public const double BoxEdge = 0.30;
        public const double Plate = 0.10;
        /// <summary>
        /// A zero wash keeps a brush in place while nothing shows.
        /// </summary>
        public const double None = 0;
        public const double RowHover = 0.05;
        public const double Rule = 0.45;
        public const double Ring = 0.45;
        public const double Divider = 0.18;
        public const double DividerDown = 0.28;
        public const double DividerOff = 0.50;
        public const double PlateOver = 0.18;
        public const double SwitchOn = 0.85;
        public const double SwitchOnOver = 0.95;
        public const double SwitchOff = 0.30;
        public const double ThumbOff = 0.30;
        public const double Full = 1.00;
        public const double Idle = 0.25;
        public const double IdleGlyph = 0.70;
        public const double Press = 0.12;
        public const double PressOver = 0.22;
        public const double QuietOver = 0.08;
        public const double QuietDown = 0.16;
        public const double Active = 0.12;
        public const double ActiveOver = 0.18;
        public const double Disabled = 0.05;
        public const double DisabledEdge = 0.10;
        public const double Thumb = 0.70;
        public const double ThumbOver = 0.85;
    }

    /// <summary>
    /// Label, and any rank not named here, falls through to 12.
    /// </summary>
    public static double Pixels(Rank rank) => rank switch
    {
        Rank.Title => 20,
        Rank.Body => 15,
        _ => 12,
    };

    /// <summary>
    /// How wide an uppercase label comes out, measured with Consolas rather than padded by guesswork. A printed line and a button column both need this before they lay out, and a guessed width is how the table ends up taller than the window again.
    /// </summary>
    public static double LabelWidth(string text, bool bold = true)
    {
        // The block is upper-cased and letter-spaced as Uppercase sets it, so the width is of the
        // printed form, not of the text passed in. The colour has no bearing on width.
        var block = Uppercase(text, Colors.White, Rank.Label, bold);
        // It is measured with unbounded space and outside any tree, so this is the natural
        // single-line width in device-independent pixels. Scale is not applied.
        block.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// How wide a number column comes out, measured with the same metrics as the digits, so a column of designed seconds takes the width of `59.000` and no more. The label above it can be narrower, which is what lets `Dur` fit a column that holds `18.000` and an em dash together.
    /// </summary>
    public static double FigureWidth(string text)
    {
        // This uses Body size with no letter spacing, which is how Figure prints it; the colour
        // does not affect the width.
        var block = Figure(text, Colors.White);
        block.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// The word on a pad, in the sizes mono runs to. Every pressed word has to be measured off this, because the cell is drawn larger than this size justifies, which is the whole reason a generic label used to run off an edge.
    /// </summary>
    public static TextBlock PressLabel(string word) => new()
    {
        Text = word,
        FontFamily = Mono,
        FontSize = Pixels(Rank.Label),
        TextWrapping = TextWrapping.NoWrap,
    };

    /// <summary>
    /// How wide a pressed word of the given text comes out. The measure is re-run rather than reused, because <see cref="CutFit"/> asks again each time the field it shrinks shrinks.
    /// </summary>
    public static double PressWidth(string text)
    {
        // This is not upper-cased, letter-spaced or bold, so the same word measures narrower here
        // than through LabelWidth.
        var block = PressLabel(text);
        block.Measure(new Windows.Foundation.Size(double.PositiveInfinity, double.PositiveInfinity));
        return block.DesiredSize.Width;
    }

    /// <summary>
    /// How wide a word comes out before it is cut, in the voice the cell is drawn in. The grid feeds this back into <see cref="CutFit.Wrap"/>, so a column and the wrap that fits it can never be calculated from two different faces.
    /// </summary>
    public static double WordWidth(string word, CellVoice voice) => voice switch
    {
        CellVoice.Press => PressWidth(word),
        CellVoice.Chip => LabelWidth(word, false),
        _ => LabelWidth(word, true),
    };

    /// <summary>
    /// A word in the voice the <i>grid</i> gives it. Prints what its cell already shows, which is what makes "Days 1-5" become an expander: the print and the control are the same sentence at different heights.
    /// </summary>
    public static TextBlock WordLabel(string word, Color color, CellVoice voice)
        => Uppercase(word, color, Rank.Label, voice == CellVoice.ChipBold);

    /// <summary>
    /// Whether the grid has promoted this row to the header band. The design height is the mark, so the dressing and the physics share one record instead of the grid keeping a second register that has to agree with it.
    /// </summary>
    public static bool IsHeadRow(Grid grid) => grid.Height == HeadRowHeight;

    public const double GlyphSize = 14;
    public const double HeadRowHeight = 24;
    public static readonly Thickness SmallButtonPadding = new(9, 3, 9, 4);

    public const double PanelCorner = 5;

    /// <summary>
    /// A new value is made on each read. Panels round by 5, while controls use Corner at 4.
    /// </summary>
    public static CornerRadius PanelRadius => new(PanelCorner);

    /// <summary>
    /// One corner for every surface, so the nested pill sits concentric against the field without a second radius beside the wash.
    /// </summary>
    public const double Corner = 4;

    public static CornerRadius Radius => new(Corner);

    public static readonly FontFamily Display = new("Bahnschrift");
    public static readonly FontFamily Mono = new("Consolas");

    /// <summary>
    /// A new brush is made on each read, so two panels never share one.
    /// </summary>
    public static SolidColorBrush CardFill => Neon.Brush(Neon.Dim, Wash.Card);
    public static SolidColorBrush Edge => Neon.Brush(Neon.Dim, Wash.Edge);

    /// <summary>The window's display scale, written by the host at the one place it reads it.</summary>
    public static double Scale { get; private set; } = 1;

    /// <summary>
    /// Zero, negative and NaN all fail the test and give 1, so Scale is always positive.
    /// </summary>
    public static void SetScale(double scale) => Scale = scale > 0 ? scale : 1;

    /// <summary>A pill, because a flat rectangular control against a curved pad was the one thing left that read as unstyled windows chrome. Nothing is drawn; these are brushes for the container the parts already are.</summary>
    public static T Press<T>(T button, bool quiet = false, bool active = false) where T : Button
    {
        ArgumentNullException.ThrowIfNull(button);
        button.CornerRadius = Radius;
        // Corners are set even under High contrast; only the colours step back. A button dressed
        // before High contrast came on keeps its colours until Unpress takes them back.
        if (HighContrast) return button;

        var at = quiet
            ? Neon.Brush(Neon.Cyan, active ? Wash.Active : Wash.None)
            : Neon.Brush(Neon.Dim, Wash.Press);
        var over = quiet
            ? Neon.Brush(Neon.Cyan, active ? Wash.ActiveOver : Wash.QuietOver)
            : Neon.Brush(Neon.Dim, Wash.PressOver);
        var down = Neon.Brush(Neon.Cyan, Wash.QuietDown);
        // A quiet button's border is cyan at zero opacity, so it keeps its shape in every state
        // but no line shows.
        var edge = quiet ? Neon.Brush(Neon.Cyan, Wash.None) : Edge;
        var quietPlate = Neon.Brush(Neon.Dim, Wash.RowHover);
        var quietEdge = Neon.Brush(Neon.Dim, Wash.DisabledEdge);

        button.Background = at;
        button.Resources["ButtonBackground"] = at;
        button.Resources["ButtonBackgroundPointerOver"] = over;
        button.Resources["ButtonBackgroundPressed"] = down;
        button.Resources["ButtonBackgroundDisabled"] = quietPlate;
        button.Resources["ButtonBorderBrush"] = edge;
        button.Resources["ButtonBorderBrushPointerOver"] = quiet ? edge : Neon.Brush(Neon.Dim, Wash.EdgeOver);
        button.Resources["ButtonBorderBrushPressed"] = quiet ? edge : Neon.Brush(Neon.Cyan, Wash.Ring);
        button.Resources["ButtonBorderBrushDisabled"] = quietEdge;
        // IsDressed checks only that the key is present, so the stored value does not matter.
        button.Resources[PressMark] = "kit";
        // Text is Title-coloured except on a quiet button that is not active, which stays cyan.
        button.Resources["ButtonForeground"] = Neon.Brush(quiet && !active ? Neon.Cyan : Neon.Title);
        button.Resources["ButtonForegroundPointerOver"] = Neon.Brush(quiet ? Neon.Cyan : Neon.Title);
        button.Resources["ButtonForegroundPressed"] = Neon.Brush(Neon.Cyan);
        button.Resources["ButtonForegroundDisabled"] = Neon.Brush(Neon.Label);
        // A borderless control never looked at the border brush, so a button given only a cyan background still ended up wearing Windows' white hairline. One that set its own line is untouched.
        if (button.BorderBrush is null) button.BorderBrush = edge;
        return button;
    }

    /// <summary>
    /// What <see cref="Press"/> marks a resource with, so the function can always tell its own work apart from a theme's and take back only the first.
    /// </summary>
    const string PressMark = "InmostPress";

    public static bool IsDressed(Button button) => button.Resources.ContainsKey(PressMark);

    /// <summary>
    /// This has to list every key Press writes, plus the mark. A key left out stays on the button
    /// after Unpress.
    /// </summary>
    static string[] PressKeys() => new[] { PressMark, "ButtonBackground", "ButtonBackgroundPointerOver", "ButtonBackgroundPressed",
        "ButtonBackgroundDisabled", "ButtonBorderBrush", "ButtonBorderBrushPointerOver", "ButtonBorderBrushPressed", "ButtonBorderBrushDisabled",
        "ButtonForeground", "ButtonForegroundPointerOver", "ButtonForegroundPressed", "ButtonForegroundDisabled" };

    /// <summary>
    /// How many buttons under <paramref name="root"/> carry the dressing.
    /// </summary>
    public static int DressedCount(DependencyObject root)
    {
        // This walks the visual tree, so only buttons already in it are found, and a button's own
        // template parts are walked too.
        var count = root is Button button && IsDressed(button) ? 1 : 0;
        var children = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < children; i++) count += DressedCount(VisualTreeHelper.GetChild(root, i));
        return count;
    }

    /// <summary>
    /// Hands every dressed button back its own resources.
    /// </summary>
    public static int Unpress(DependencyObject root)
    {
        // This is the same walk as DressedCount. The count is the number of buttons actually
        // restored, not the number visited.
        var count = root is Button button && TryUnpress(button) ? 1 : 0;
        var children = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < children; i++) count += Unpress(VisualTreeHelper.GetChild(root, i));
        return count;
    }

    static bool TryUnpress(Button button)
    {
        if (!IsDressed(button)) return false;
        // These keys are removed whoever set them, so a value a caller wrote into one of them
        // after dressing goes as well.
        foreach (var key in PressKeys()) button.Resources.Remove(key);
        // The dressing set a local background too, which is the one thing left holding the cell once its resources are gone.
        button.ClearValue(Control.BackgroundProperty);
        return true;
    }

    public static TextBlock Uppercase(string text, Color color, Rank rank = Rank.Label, bool bold = false)
    {
        // The text must not be null. CharacterSpacing is in thousandths of an em: at Label size,
        // 12 × 0.060 adds 0.72 pixels after each character.
        var block = new TextBlock
        {
            Text = text.ToUpperInvariant(),
            FontFamily = Mono,
            FontSize = Pixels(rank),
            Foreground = Neon.Brush(color),
            CharacterSpacing = 60,
            TextWrapping = TextWrapping.NoWrap,
            IsTextSelectionEnabled = false,
        };
        if (bold) block.FontWeight = FontWeights.Bold;
        return block;
    }

    public static TextBlock Heading(string text) => new()
    {
        Text = text,
        FontFamily = Display,
        FontSize = Pixels(Rank.Title),
        FontWeight = FontWeights.Bold,
        Foreground = Neon.Brush(Neon.Title),
        TextWrapping = TextWrapping.NoWrap,
        IsTextSelectionEnabled = false,
    };

    /// <summary>
    /// This shows the word upper-cased and bold, in cyan at Title size.
    /// </summary>
    public static TextBlock Wordmark() => Uppercase("Inmost", Neon.Cyan, Rank.Title, bold: true);

    /// <summary>
    /// Sets text Segoe's way: Bahnschrift at a size it is meant for, with lines given their own spacing rather than left single-spaced against letters that want air.
    /// </summary>
    public static TextBlock Body(string text, Color? color = null, Rank rank = Rank.Body) => new()
    {
        Text = text,
        FontFamily = Display,
        FontSize = Pixels(rank),
        Foreground = Neon.Brush(color ?? Neon.Value),
        TextWrapping = TextWrapping.Wrap,
        IsTextSelectionEnabled = true,
        LineHeight = Pixels(rank) * 1.45,
    };

    /// <summary>
    /// A number inside running prose. Figures take Consolas for the same reason a timer and a caret do: digits belong on the grid, so `24751.99` lines up with the `24751.99` it was rounded from instead of being four characters of weather.
    /// </summary>
    public static TextBlock Figure(string text, Color? color = null) => new()
    {
        Text = text,
        FontFamily = Mono,
        FontSize = Pixels(Rank.Body),
        Foreground = Neon.Brush(color ?? Neon.Value),
        CharacterSpacing = 0,
        TextWrapping = TextWrapping.NoWrap,
        IsTextSelectionEnabled = false,
    };

    /// <summary>
    /// Names the thing a row contains before its value is read, so the value can stay small and right-aligned in its own column instead of pushing the name off the edge of the panel.
    /// </summary>
    public static TextBlock Strong(string text) => new()
    {
        Text = text,
        FontFamily = Display,
        FontSize = Pixels(Rank.Body),
        Foreground = Neon.Brush(Neon.Value),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// The line a panel opens with, saying what lives here in a well spelled out rather than in a few guessed seconds.
    /// </summary>
    public static TextBlock Caption(string text) => new()
    {
        Text = text,
        FontFamily = Display,
        FontSize = Pixels(Rank.Body),
        Foreground = Neon.Brush(Neon.Label),
        TextWrapping = TextWrapping.Wrap,
    };

    /// <summary>
    /// A read value in prose, clamped to two lines so a long one cannot widen its column and shove the words off the panel. The full text is the tooltip, which is how a trimmed value stays recoverable.
    /// </summary>
    public static TextBlock Value(string text)
    {
        var block = Strong(text);
        // Two lines at most; the ellipsis marks a cut and the tooltip carries the full text.
        block.MaxLines = 2;
        block.TextTrimming = TextTrimming.CharacterEllipsis;
        // The value sits flush right in its column, so the end of a two-line statement is a line with empty space after it.
        block.TextAlignment = TextAlignment.Right;
        ToolTipService.SetToolTip(block, text);
        return block;
    }

    /// <summary>
    /// One panel, one thing it looks at; a setting does not reach for a brightness the app gave it but earns it locally, so rows set their own. Nothing is drawn: it is a divider line in a brush.
    /// </summary>
    public static Border Panel(string title, string summary, params UIElement[] rows) => PanelWith(title, summary, null, rows);

    public static Border PanelAction(string title, string summary, FrameworkElement action, params UIElement[] rows)
    {
        // Only this public entry requires an action; Panel passes null on purpose.
        ArgumentNullException.ThrowIfNull(action);
        return PanelWith(title, summary, action, rows);
    }

    static Border PanelWith(string title, string summary, FrameworkElement? action, UIElement[] rows)
    {
        // This runs every time a panel is built, before any of its parts.
        SettingsIndex.Record(title, summary);
        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var heading = Uppercase(title, Neon.Cyan, Rank.Label, bold: true);
        Grid.SetColumn(heading, 0);
        header.Children.Add(heading);
        var meta = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        // The summary must not be null. An empty string leaves out the count.
        if (summary.Length > 0)
        {
            var count = Uppercase(summary, Neon.Label);
            count.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(count);
        }
        if (action is not null)
        {
            action.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(action);
        }
        // With neither a summary nor an action, the meta panel is left out and the heading has the
        // whole width.
        if (meta.Children.Count > 0)
        {
            Grid.SetColumn(meta, 1);
            header.Children.Add(meta);
        }
        var body = new StackPanel { Spacing = 10 };
        body.Children.Add(header);
        foreach (var row in rows) body.Children.Add(row);
        return new Border
        {
            Background = CardFill,
            BorderBrush = Edge,
            BorderThickness = new Thickness(1),
            CornerRadius = PanelRadius,
            Padding = new Thickness(14, 12, 14, 14),
            Child = body,
        };
    }

    /// <summary>
    /// A row that hands its whole right side to one control. Keeping this shape in one place stops the tables drifting apart in their column widths or their vertical padding.
    /// </summary>
    public static Grid Row(string label, FrameworkElement control, string hint = "")
    {
        var row = new Grid { ColumnSpacing = 12, RowSpacing = 3 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var caption = Caption(label);
        // The label never wraps, so its Auto column grows to the full label and the control gets
        // what is left.
        caption.TextWrapping = TextWrapping.NoWrap;
        caption.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(caption, 0);
        row.Children.Add(caption);
        // Screen readers hear the label as the control's name.
        AutomationProperties.SetName(control, label);
        control.HorizontalAlignment = HorizontalAlignment.Right;
        control.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(control, 1);
        row.Children.Add(control);
        // A hint under the row said which override the row changes, but in explanatory text rather than the table's voice, so it shared a face with the sentence the Note line states.
        if (hint.Length > 0)
        {
            // Row 1 spans both columns, so the hint sits under the label and the control together.
            // With an empty hint nothing goes in the second row, and it takes no height.
            var note = Body(hint, rank: Rank.Body);
            Grid.SetRow(note, 1);
            Grid.SetColumnSpan(note, 2);
            row.Children.Add(note);
        }
        return row;
    }

    /// <summary>
    /// A row whose label is in the table's own voice and whose value is read rather than edited, so the rows around it can take a checkbox or a box without the whole page reading as a form.
    /// </summary>
    public static Grid Row(string label, string detail, FrameworkElement? control = null, string hint = "")
    {
        var row = new Grid { ColumnSpacing = 12 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var detailBlock = Strong(detail);
        detailBlock.MaxLines = 2;
        detailBlock.TextTrimming = TextTrimming.CharacterEllipsis;
        detailBlock.TextAlignment = TextAlignment.Left;
        detailBlock.VerticalAlignment = VerticalAlignment.Center;
        detailBlock.HorizontalAlignment = HorizontalAlignment.Left;
        ToolTipService.SetToolTip(detailBlock, detail);
        Grid.SetColumn(detailBlock, 0);
        row.Children.Add(detailBlock);
        if (control is not null)
        {
            control.HorizontalAlignment = HorizontalAlignment.Right;
            control.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(control, 1);
            row.Children.Add(control);
        }
        // The inner grid becomes the control of the outer row, so the outer call gives it the
        // label as its name too.
        var full = Row(label, row, hint);
        // This has to follow the call to Row, which sets the inner grid right-aligned as it does
        // any control. Stretching it afterwards lets the detail text take the star column while
        // the control stays at the far right.
        row.HorizontalAlignment = HorizontalAlignment.Stretch;
        // The control inside is named separately, so it carries the label whether reached on its
        // own or through the grid.
        if (control is not null) AutomationProperties.SetName(control, label);
        return full;
    }

    /// <summary>
    /// A setting switched on or off by its own inner toggle, kept in our colours, because a switch left on the dark Windows one looked like a control the app had nothing to do with.
    /// </summary>
    public static Grid Toggle(string label, bool value, Action<bool> changed, string hint = "")
    {
        // Empty On and Off content removes the words beside the track, and a zero MinWidth lets
        // the switch measure to what remains.
        var toggle = new ToggleSwitch { IsOn = value, OnContent = string.Empty, OffContent = string.Empty, MinWidth = 0 };
        // This fires on every later change to IsOn, from code as well as from a click. The
        // starting value set above is never reported.
        toggle.Toggled += (_, _) => changed(toggle.IsOn);
        return Row(label, toggle, hint);
    }

    /// <summary>
    /// One of a fixed set of words, shown the way WinUI draws a dropdown — because a list left unstyled looked like something from another application bolted onto the window. Sets live in code rather than markup, so this reaches rather than re-themes.
    /// </summary>
    public static Grid Choice(string label, IReadOnlyList<string> options, int selected, Action<int> changed, string hint = "", string placeholder = "")
        => Choice(label, options, Array.Empty<string>(), selected, changed, hint, placeholder);

    /// <summary>
    /// A set whose words are known names for a value someone edits as text. Each option carries one, shown under it in a quieter tone, because a label like <c>Shift+Insert</c> or <c>Backquote</c> names nothing until the exact token is in front of the reader.
    /// </summary>
    public static Grid Choice(string label, IReadOnlyList<string> options, IReadOnlyList<string> examples, int selected, Action<int> changed, string hint = "", string placeholder = "")
    {
        // The box is never narrower than 220, however short the options are.
        var box = new ComboBox { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Right, CornerRadius = Radius };
        if (examples.Count > 0)
        {
            // Stretching a pill to the panel's edge reads as an unfinished control, and once an option carries its own description the box has no stretch left to give, so it keeps a natural width and the text beside it takes what remains.
            box.MaxWidth = 340;
            box.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        }
        for (var i = 0; i < options.Count; i++)
        {
            // Options past the end of examples, and options whose example is null or empty, go in
            // as plain strings.
            var key = i < examples.Count ? examples[i] : null;
            box.Items.Add(string.IsNullOrEmpty(key) ? options[i] : ExampleItem(options[i], key));
        }
        // An out-of-range index, -1 included, leaves nothing selected, and the placeholder shows
        // only then.
        if (selected >= 0 && selected < options.Count) box.SelectedIndex = selected;
        else if (placeholder.Length > 0) box.PlaceholderText = placeholder;
        var ready = false;
        box.SelectionChanged += (_, _) =>
        {
            // Only a non-negative index is passed on, so clearing the selection never reaches the
            // callback. The starting SelectedIndex is set before this handler is attached, so
            // building the box never reports it either.
            if (ready && box.SelectedIndex >= 0) changed(box.SelectedIndex);
        };
        ready = true;
        return Row(label, box, hint);
    }

    /// <summary>
    /// The closed box reads the chosen word as a plain string, so the example it was chosen for rides in the item itself rather than as a sibling the box could not find. The name is spoken together with it, because the pair is the value.
    /// </summary>
    static Grid ExampleItem(string label, string example)
    {
        // Tag keeps the bare option word on the item.
        var item = new Grid { ColumnSpacing = 12, Tag = label };
        item.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        item.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var name = Body(label);
        name.VerticalAlignment = VerticalAlignment.Center;
        name.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(name, 0);
        item.Children.Add(name);
        var detail = Body(example, Neon.Dim);
        detail.MaxLines = 2;
        detail.TextTrimming = TextTrimming.CharacterEllipsis;
        detail.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(detail, 1);
        item.Children.Add(detail);
        // The spoken name is the word, a comma, then the example.
        AutomationProperties.SetName(item, label + ", " + example);
        return item;
    }

    /// <summary>
    /// An action that is also something worth knowing, because a file or a log whose path is taken on trust is one someone has to RDP in to open.
    /// </summary>
    public static Grid Action(string label, string button, Action clicked, string hint = "")
    {
        var control = new Button { Content = button, FontFamily = Display, FontSize = Pixels(Rank.Body), Padding = new Thickness(12, 5, 12, 6), Foreground = Neon.Brush(Neon.Value) };
        // The dressing rather than the chrome's <see cref="Chevron"/>, because an action that wears a line and a corner only on hover reads as a word on the page until the cursor arrives.
        Press(control);
        control.Click += (_, _) => clicked();
        return Row(label, control, hint);
    }

    /// <summary>
    /// What an <c>Expander</c>'s own arrow reaches for when the grid owns the toggle instead. The width and the height are what the template gave, every frame property restated from it, so pressed by the grid measures exactly what pressed by the expander draws.
    /// </summary>
    public static Button Chevron(string text, Action clicked)
    {
        var word = new TextBlock { Text = text, FontFamily = Display, FontSize = Pixels(Rank.Body), Foreground = Neon.Brush(Neon.Cyan), VerticalAlignment = VerticalAlignment.Center };
        var glyph = new TextBlock { Text = "\uE76C", FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = Pixels(Rank.Label), Foreground = Neon.Brush(Neon.Cyan), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 0, 0) };
        var content = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 0 };
        content.Children.Add(word);
        content.Children.Add(glyph);
        // Press replaces this Background with its own wash unless High contrast is on; in that
        // case this zero-opacity fill is what stays. The zero border thickness holds either way,
        // because Press only sets brushes.
        var header = new Button { Content = content, Background = Neon.Brush(Neon.Ink, Wash.None), BorderThickness = new Thickness(0), Padding = new Thickness(8, 2, 2, 3) };
        Press(header, quiet: true);
        header.Click += (_, _) => clicked();
        return header;
    }

    /// <summary>
    /// A label in the table's own voice for the rule a settings page could not finish writing, so the page still says what is not yet true instead of silently presenting the versions that exist.
    /// </summary>
    public static TextBlock Note(string text) => Body(text, rank: Rank.Body);

    /// <summary>
    /// On while the OS has its high contrast mode on. The app's own colours fight every one of Windows' high-contrast themes — it rings every button in cyan and paints its panels its own depth into one flat surface — so while this holds, painting steps back and the OS draws its own controls.
    /// </summary>
    public static bool HighContrast { get; private set; }

    /// <summary>
    /// The settings object whose change event reports High contrast turning on or off while the app is running.
    /// </summary>
    static Windows.UI.ViewManagement.AccessibilitySettings? s_accessibility;

    /// <summary>
    /// One watch for the life of the process, no matter how many windows call this: repainting a surface that is not open yet does nothing, and keeping a subscription per window would repaint the same surface more than once an event.
    /// </summary>
    static bool s_highContrastWatched;

    public static void WatchHighContrast(Action repaint)
    {
        // Once a watch is in place, later calls return here and their repaint action is dropped,
        // so only the first caller's action ever runs. If setting up the watch threw, the flag
        // stays false and the next call tries again.
        if (s_highContrastWatched) return;
        try
        {
            // This is held in a static field, so the object that raises HighContrastChanged stays
            // referenced for the life of the process.
            s_accessibility = new Windows.UI.ViewManagement.AccessibilitySettings();
            s_accessibility.HighContrastChanged += (_, _) =>
            {
                Log.Write("kit: high contrast changed, repainting the platform chrome");
                repaint();
            };
            s_highContrastWatched = true;
        }
        catch (Exception error)
        {
            Log.Write("kit: high contrast cannot be watched " + error.GetType().Name + ": " + error.Message);
        }
    }

    /// <summary>
    /// Paints the platform's combo boxes, toggle switches, text boxes and scroll bars in the app's colours, or hands them back to the OS while High contrast is on.
    /// </summary>
    public static void PaintControls()
    {
        var resources = Application.Current.Resources;
        // This runs on every paint but subscribes only the first time.
        WatchHighContrast(() => (Application.Current as App)?.RepaintChrome());
        // The mode is read again on every paint, so a repaint after the OS switches picks up the
        // new state.
        HighContrast = IsHighContrast();
        if (HighContrast)
        {
            // Under High contrast the OS brushes take over once the ones this app supplied are removed.
            foreach (var key in PaintedKeys()) resources.Remove(key);
            Log.Write("kit: high contrast is on, so the platform keeps its own chrome");
            return;
        }
        var fill = Neon.Brush(Neon.Dim, Wash.Plate);
        var over = Neon.Brush(Neon.Dim, Wash.PlateOver);
        var down = Neon.Brush(Neon.Cyan, Wash.QuietDown);
        var outline = Neon.Brush(Neon.Dim, Wash.BoxEdge);
        var text = Neon.Brush(Neon.Value);
        var faint = Neon.Brush(Neon.Label);
        var stroke = Neon.Brush(Neon.Dim, Wash.Edge);
        // Several keys share one brush instance, so changing a brush's colour in place would
        // change every control that uses it.
        foreach (var (key, brush) in new (string, SolidColorBrush)[]
        {
            ("ComboBoxBackground", fill),
            ("ComboBoxBackgroundPointerOver", over),
            ("ComboBoxBackgroundPressed", down),
            ("ComboBoxBackgroundFocused", fill),
            ("ComboBoxBackgroundUnfocused", fill),
            ("ComboBoxBackgroundDisabled", Neon.Brush(Neon.Dim, Wash.Disabled)),
            ("ComboBoxBorderBrush", stroke),
            ("ComboBoxBorderBrushPointerOver", outline),
            ("ComboBoxBorderBrushPressed", outline),
            ("ComboBoxBackgroundBorderBrushFocused", Neon.Brush(Neon.Cyan, Wash.Rule)),
            ("ComboBoxBackgroundBorderBrushUnfocused", stroke),
            ("ComboBoxBorderBrushDisabled", Neon.Brush(Neon.Dim, Wash.DisabledEdge)),
            ("ComboBoxForeground", text),
            ("ComboBoxForegroundPointerOver", text),
            ("ComboBoxForegroundPressed", text),
            ("ComboBoxForegroundDisabled", faint),
            ("ComboBoxDropDownBackground", Neon.Brush(Neon.Ink)),
            ("ComboBoxDropDownBorderBrush", outline),
            ("ComboBoxDropDownForeground", text),
            ("ComboBoxItemForeground", text),
            ("ComboBoxItemForegroundPointerOver", text),
            ("ComboBoxItemBackgroundPointerOver", over),
            ("ComboBoxItemBackgroundPressed", down),
            ("ComboBoxItemBackgroundSelected", fill),
            ("ComboBoxItemBackgroundSelectedPointerOver", over),
            ("ToggleSwitchFillOn", Neon.Brush(Neon.Cyan, Wash.SwitchOn)),
            ("ToggleSwitchFillOnPointerOver", Neon.Brush(Neon.Cyan, Wash.SwitchOnOver)),
            ("ToggleSwitchFillOnPressed", Neon.Brush(Neon.Cyan, Wash.SwitchOn)),
            ("ToggleSwitchFillOff", fill),
            ("ToggleSwitchFillOffPointerOver", over),
            ("ToggleSwitchFillOffPressed", down),
            ("ToggleSwitchFillOnDisabled", Neon.Brush(Neon.Cyan, Wash.SwitchOff)),
            ("ToggleSwitchFillOffDisabled", Neon.Brush(Neon.Dim, Wash.Disabled)),
            ("ToggleSwitchStrokeOn", Neon.Brush(Neon.Cyan)),
            ("ToggleSwitchStrokeOff", outline),
            ("ToggleSwitchStrokeOnPointerOver", Neon.Brush(Neon.Cyan)),
            ("ToggleSwitchStrokeOnPressed", Neon.Brush(Neon.Cyan)),
            ("ToggleSwitchStrokeOffPointerOver", Neon.Brush(Neon.Dim, Wash.SwitchOff)),
            ("ToggleSwitchStrokeOffPressed", Neon.Brush(Neon.Cyan, Wash.Rule)),
            ("ToggleSwitchKnobStrokeOn", Neon.Brush(Neon.Cyan)),
            ("ToggleSwitchStrokeOnDisabled", Neon.Brush(Neon.Dim, Wash.DisabledEdge)),
            ("ToggleSwitchStrokeOffDisabled", Neon.Brush(Neon.Dim, Wash.DisabledEdge)),
            ("ToggleSwitchKnobFillOn", Neon.Brush(Neon.Ink)),
            ("ToggleSwitchKnobFillOnPointerOver", Neon.Brush(Neon.Ink)),
            ("ToggleSwitchKnobFillOnPressed", Neon.Brush(Neon.Ink)),
            ("ToggleSwitchKnobFillOff", faint),
            ("ToggleSwitchKnobFillOffPointerOver", Neon.Brush(Neon.Title)),
            ("ToggleSwitchKnobFillOffPressed", Neon.Brush(Neon.Title)),
            ("ToggleSwitchKnobFillOnDisabled", Neon.Brush(Neon.Ink)),
            ("ToggleSwitchKnobFillOffDisabled", Neon.Brush(Neon.Dim, Wash.DisabledEdge)),
            ("TextControlBackground", fill),
            ("TextControlBackgroundPointerOver", over),
            ("TextControlBackgroundFocused", fill),
            ("TextControlBackgroundDisabled", Neon.Brush(Neon.Dim, Wash.Disabled)),
            ("TextControlBorderBrush", stroke),
            ("TextControlBorderBrushPointerOver", Neon.Brush(Neon.Dim, Wash.EdgeOver)),
            ("TextControlBorderBrushFocused", Neon.Brush(Neon.Cyan, Wash.Rule)),
            ("TextControlBorderBrushDisabled", Neon.Brush(Neon.Dim, Wash.DisabledEdge)),
            ("TextControlForeground", Neon.Brush(Neon.Value)),
            ("TextControlForegroundPointerOver", Neon.Brush(Neon.Value)),
            ("TextControlForegroundFocused", Neon.Brush(Neon.Title)),
            ("TextControlForegroundDisabled", faint),
            ("TextControlPlaceholderForeground", faint),
            ("TextControlPlaceholderForegroundPointerOver", Neon.Brush(Neon.Label)),
            ("TextControlPlaceholderForegroundFocused", Neon.Brush(Neon.Label)),
            ("TextControlButtonBackground", Neon.Brush(Neon.Cyan, Wash.None)),
            ("TextControlButtonBackgroundPointerOver", Neon.Brush(Neon.Cyan, Wash.QuietOver)),
            ("ScrollBarTrackFill", Neon.Brush(Neon.Ink)),
            ("ScrollBarTrackFillPointerOver", Neon.Brush(Neon.Ink)),
            ("ScrollBarTrackFillDisabled", Neon.Brush(Neon.Ink)),
            ("ScrollBarTrackStroke", Neon.Brush(Neon.Dim, Wash.None)),
            ("ScrollBarTrackStrokePointerOver", Neon.Brush(Neon.Dim, Wash.None)),
            ("ScrollBarTrackStrokeDisabled", Neon.Brush(Neon.Dim, Wash.None)),
            ("ScrollBarThumbFill", Neon.Brush(Neon.Dim, Wash.Thumb)),
            ("ScrollBarThumbFillPointerOver", Neon.Brush(Neon.Dim, Wash.ThumbOver)),
            ("ScrollBarThumbFillPressed", Neon.Brush(Neon.Cyan, Wash.ThumbOver)),
            ("ScrollBarThumbFillDisabled", Neon.Brush(Neon.Dim, Wash.ThumbOff)),
            ("ScrollBarPanningThumbBackground", Neon.Brush(Neon.Dim, Wash.ThumbOff)),
        })
        {
            // Each key overwrites whatever is there, so painting again after High contrast turns
            // off restores every key.
            resources[key] = brush;
        }
    }

    /// <summary>The resource names <see cref="PaintControls"/> writes, picked out by the prefix of each group.</summary>
    static string[] PaintedKeys() => new[] { "ComboBox", "ComboBoxItem", "ToggleSwitch", "TextControl", "ScrollBar" }
        .SelectMany(prefix => PaintedNames.Where(key => key.StartsWith(prefix, StringComparison.Ordinal)))
        .ToArray();

    /// <summary>Every resource name <see cref="PaintControls"/> writes.</summary>
    static readonly string[] PaintedNames =
    {
        "ComboBoxBackground", "ComboBoxBackgroundPointerOver", "ComboBoxBackgroundPressed", "ComboBoxBackgroundFocused", "ComboBoxBackgroundUnfocused", "ComboBoxBackgroundDisabled",
        "ComboBoxBorderBrush", "ComboBoxBorderBrushPointerOver", "ComboBoxBorderBrushPressed", "ComboBoxBackgroundBorderBrushFocused", "ComboBoxBackgroundBorderBrushUnfocused", "ComboBoxBorderBrushDisabled",
        "ComboBoxForeground", "ComboBoxForegroundPointerOver", "ComboBoxForegroundPressed", "ComboBoxForegroundDisabled", "ComboBoxDropDownBackground", "ComboBoxDropDownBorderBrush", "ComboBoxDropDownForeground",
        "ComboBoxItemForeground", "ComboBoxItemForegroundPointerOver", "ComboBoxItemBackgroundPointerOver", "ComboBoxItemBackgroundPressed", "ComboBoxItemBackgroundSelected", "ComboBoxItemBackgroundSelectedPointerOver",
        "ToggleSwitchFillOn", "ToggleSwitchFillOnPointerOver", "ToggleSwitchFillOnPressed", "ToggleSwitchFillOff", "ToggleSwitchFillOffPointerOver", "ToggleSwitchFillOffPressed", "ToggleSwitchFillOnDisabled", "ToggleSwitchFillOffDisabled",
        "ToggleSwitchStrokeOn", "ToggleSwitchStrokeOff", "ToggleSwitchStrokeOnPointerOver", "ToggleSwitchStrokeOnPressed", "ToggleSwitchStrokeOffPointerOver", "ToggleSwitchStrokeOffPressed", "ToggleSwitchStrokeOnDisabled", "ToggleSwitchStrokeOffDisabled",
        "ToggleSwitchKnobStrokeOn", "ToggleSwitchKnobFillOn", "ToggleSwitchKnobFillOnPointerOver", "ToggleSwitchKnobFillOnPressed", "ToggleSwitchKnobFillOff", "ToggleSwitchKnobFillOffPointerOver", "ToggleSwitchKnobFillOffPressed", "ToggleSwitchKnobFillOnDisabled", "ToggleSwitchKnobFillOffDisabled",
        "TextControlBackground", "TextControlBackgroundPointerOver", "TextControlBackgroundFocused", "TextControlBackgroundDisabled",
        "TextControlBorderBrush", "TextControlBorderBrushPointerOver", "TextControlBorderBrushFocused", "TextControlBorderBrushDisabled",
        "TextControlForeground", "TextControlForegroundPointerOver", "TextControlForegroundFocused", "TextControlForegroundDisabled",
        "TextControlPlaceholderForeground", "TextControlPlaceholderForegroundPointerOver", "TextControlPlaceholderForegroundFocused", "TextControlButtonBackground", "TextControlButtonBackgroundPointerOver",
        "ScrollBarTrackFill", "ScrollBarTrackFillPointerOver", "ScrollBarTrackFillDisabled", "ScrollBarTrackStroke", "ScrollBarTrackStrokePointerOver", "ScrollBarTrackStrokeDisabled",
        "ScrollBarThumbFill", "ScrollBarThumbFillPointerOver", "ScrollBarThumbFillPressed", "ScrollBarThumbFillDisabled", "ScrollBarPanningThumbBackground",
    };

    /// <summary>Sticky once set: Settings opens more than once a run, and a process that has been in High contrast does not stop being one by being closed and reopened.</summary>
    public static bool OverrideHighContrast { get; set; }

    static bool IsHighContrast()
    {
        // When forced on, the OS setting is not read at all.
        if (OverrideHighContrast) return true;
        try { return new Windows.UI.ViewManagement.AccessibilitySettings().HighContrast; }
        catch (Exception error)
        {
            Log.Write("kit: high contrast could not be read " + error.GetType().Name + ": " + error.Message);
            // A failed read counts as off, so the app's colours are painted.
            return false;
        }
    }
}
