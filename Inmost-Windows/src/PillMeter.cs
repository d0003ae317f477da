/*
 * Draws a row of level bars on a canvas from meter readings. A caller passes each frame's target
 * to Show, which times the gap since the previous Show or Clear, lets MeterDynamics move the shown
 * values toward the target over that gap, and then sizes and centres the bars. Clear returns every
 * bar to a thin resting stroke. Setting Palette rebuilds the per-bar gradient brushes. The public
 * counters and Levels expose frame timing and heights so they can be checked without looking at
 * the display.
 */
using System.CodeDom.Compiler;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using Windows.Media;
using Windows.Media.Audio;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.Media.Render;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Windows.Security.Authentication.Web;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;
using ComInterop = System.Runtime.InteropServices.ComTypes;
using System.Net;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Inmost.Core;
using WinRT;
using static Inmost_Windows.Kit;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Networking.Sockets;
using Windows.Storage.Streams;
using Windows.Web.Http;
using Windows.Web.Http.Headers;
using Windows.Web;
using WinRT.Interop;

namespace Inmost_Windows;

/// <summary>
/// The bubble's live face: twenty-eight vertical bars that rise and fall with what the
/// microphone heard and stay low in silence.
/// </summary>
public sealed class PillMeter : Canvas
{
    /// <summary>
    /// Bars are indexed by display slot, left to right. The brushes in _ramp share that indexing.
    /// </summary>
    private readonly Rectangle[] _bars = new Rectangle[MeterBands.Count];
    private readonly LinearGradientBrush[] _ramp = new LinearGradientBrush[MeterBands.Count];
    private readonly MeterDynamics _dynamics = new MeterDynamics();
    private readonly Stopwatch _clock = new Stopwatch();
    private readonly SolidColorBrush _resting = new SolidColorBrush(Colors.Transparent);
    private Palette _palette;
    private bool _drawing;
    /// <summary>
    /// Indexed by the band a bar mirrors, not by the bar's own slot; SlotLevel reads it back
    /// through the same MirrorIndex mapping.
    /// </summary>
    private readonly double[] _levels = new double[MeterBands.Count];
    private readonly HashSet<double> _steps = new HashSet<double>();
    public int Frames { get; private set; }
    public double LastStep { get; private set; }
    public double MaxStep { get; private set; }
    /// <summary>
    /// Starts at MaxValue so the first frame's step always replaces it; until Show runs it still
    /// reads MaxValue.
    /// </summary>
    public double MinStep { get; private set; } = double.MaxValue;

    /// <summary>
    /// How many distinct frame cadences the meter has shown, to a tenth of a millisecond,
    /// capped at 256 entries.
    /// </summary>
    public int DistinctSteps => _steps.Count;

    /// <summary>The bars' last heights, left to right, so the breathing can be watched without the display.</summary>
    public IReadOnlyList<double> Levels => _levels;

    /// <summary>The first gradient stop of one bar's brush, as text.</summary>
    public string BarColor(int slot) =>_ramp[slot].GradientStops[0].Color.ToString();

    /// <summary>
    /// Compares only the first stop's text, so two brushes that differ only in their second stop
    /// count as one colour.
    /// </summary>
    public int DistinctBarColors
    {
        get
        {
            List<string> seen = new List<string>(_ramp.Length);
            foreach (LinearGradientBrush brush in _ramp)
            {
                string colour = brush.GradientStops[0].Color.ToString();
                if (!seen.Contains(colour))
                    seen.Add(colour);
            }
            return seen.Count;
        }
    }

    public double SlotLevel(int slot) =>_levels[MeterBands.MirrorIndex(slot, _levels.Length)];

    public PillMeter()
    {
        for (int slot = 0; slot < _bars.Length; slot++)
        {
            // 1.5 is the same floor height that Show and Clear use, so a silent bar and a fresh
            // bar look alike.
            Rectangle bar = new Rectangle {Fill = _resting, RadiusX = 1, RadiusY = 1, Width = 2, Height = 1.5};
            _bars[slot] = bar;
            Children.Add(bar);
        }
        SizeChanged += delegate
        {
            Layout();
        };
        Reink();
    }

    public Palette Palette
    {
        get =>_palette;
        set
        {
            if (value == _palette)
                return;
            _palette = value;
            Reink();
        }
    }

    /// <summary>
    /// Each bar takes half of its pitch, with a floor of 1.5: a width of 280 over 28 bars gives a
    /// pitch of 10 and a bar width of 5.
    /// </summary>
    private double BarWidth =>Math.Max(1.5, ActualWidth * 0.5 / _bars.Length);

    /// <summary>Spread twenty-eight crisp bars across the full width.</summary>
    public void Layout()
    {
        double width = ActualWidth;
        double height = ActualHeight;
        // Before the first layout pass the actual size is 0, so nothing is placed until
        // SizeChanged fires with a real size.
        if (width <= 0 || height <= 0)
            return;
        double pitch = width / _bars.Length;
        double barWidth = BarWidth;
        for (int index = 0; index < _bars.Length; index++)
        {
            _bars[index].Width = barWidth;
            // Centres the bar inside its pitch horizontally, and vertically at whatever height it
            // currently has.
            SetLeft(_bars[index], (index + 0.5) * pitch - barWidth / 2);
            SetTop(_bars[index], (height - _bars[index].Height) / 2);
        }
    }

    /// <summary>
    /// Grows each bar to its band value, up or down, over the whole gap since the last
    /// frame: the dynamics carry the current value toward it, so a drop of the whole meter
    /// glides.
    /// </summary>
    public void Show(MeterReading target)
    {
        // The gap since the previous Show or Clear drives both the timing statistics and the
        // dynamics step.
        TimeSpan elapsed = _clock.Elapsed;
        _clock.Restart();
        // Marks that the ramp brushes are on display, so Reink knows to swap its new brushes into
        // the bars.
        _drawing = true;
        LastStep = elapsed.TotalSeconds;
        Frames++;
        if (LastStep < MinStep)
            MinStep = LastStep;
        if (LastStep > MaxStep)
            MaxStep = LastStep;
        // Steps are kept to a tenth of a millisecond, so 16.6667 ms is stored as 16.7.
        if (_steps.Count < 256)
            _steps.Add(Math.Round(LastStep * 1000, 1));
        MeterReading current = _dynamics.Advance(target, elapsed.TotalSeconds);
        double height = ActualHeight;
        // The dynamics have already advanced at this point, so smoothing keeps tracking even while
        // the canvas has no height.
        if (height <= 0)
            return;
        for (int bar = 0; bar < _bars.Length; bar++)
        {
            int source = MeterBands.MirrorIndex(bar, _bars.Length);
            // A bar whose mirrored band is beyond the reading gets 0, and every level is clamped
            // to 0..1.
            float level = Math.Clamp(source < current.Bands.Length ? current.Bands[source] : 0f, 0f, 1f);
            _levels[source] = level;
            // A level of 0.4 on a height of 30 gives a bar 12 tall. The 1.5 floor keeps a silent
            // bar visible.
            double barHeight = Math.Max(1.5, level * height);
            _bars[bar].Fill = _ramp[bar];
            _bars[bar].Height = barHeight;
            SetTop(_bars[bar], (height - barHeight) / 2);
        }
    }

    public void Clear()
    {
        _dynamics.Reset();
        _clock.Restart();
        _drawing = false;
        _steps.Clear();
        foreach (Rectangle bar in _bars)
        {
            bar.Fill = _resting;
            bar.Height = 1.5;
            // Recentres each bar at the resting height, using the current canvas height.
            SetTop(bar, (ActualHeight - 1.5) / 2);
        }
    }

    private void Reink()
    {
        // Each slot samples the palette at a quarter and at three quarters of its own share. With
        // 28 slots, slot 0 runs from 0.25/28 to 0.75/28, so the gradient spans the row.
        _resting.Color = Neon.ColorOf(Palettes.Dim(_palette));
        for (int slot = 0; slot < _ramp.Length; slot++)
        {
            Rgb sample = Palettes.Sample(_palette, (slot + 0.25f) / _ramp.Length);
            Rgb second = Palettes.Sample(_palette, (slot + 0.75f) / _ramp.Length);
            LinearGradientBrush brush = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0.5), EndPoint = new Point(1, 0.5)
            };
            brush.GradientStops.Add(new GradientStop {Color = Neon.ColorOf(sample), Offset = 0});
            brush.GradientStops.Add(new GradientStop {Color = Neon.ColorOf(second), Offset = 1});
            _ramp[slot] = brush;
            // While the meter is cleared, the bars keep the resting fill; Show applies the new
            // brushes on its next frame.
            if (_drawing)
                _bars[slot].Fill = brush;
        }
    }
}
