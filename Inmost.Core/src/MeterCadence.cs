using System.Collections.Generic;

namespace Inmost.Core;

/// <summary>
/// Decides when a batch of meter audio earns a new analysis.
///
/// Batches only accumulate. An analysis is published once a full interval of
/// audio has passed since the previous one. The published frames therefore
/// keep a steady period, however the capture buffers its audio.
/// </summary>
public sealed class MeterCadence
{
    /// <summary>
    /// Only the last eight gaps are kept; the oldest drops out when a ninth arrives.
    /// </summary>
    private const int GapHistory = 8;

    private readonly double _intervalSeconds;

    private readonly List<double> _gapsMs = new(GapHistory);

    /// <summary>
    /// Audio since the last publish, capped at the interval. Silent and not-ready batches add
    /// nothing to it.
    /// </summary>
    private double _sinceAnalysis;

    private double _audioSeconds;

    private int _analyses;

    private bool _started;

    /// <param name="intervalSeconds">The analysis period; the default is the cadence the clock uses.</param>
    public MeterCadence(double intervalSeconds = MeterBands.IntervalMs / 1000.0)
    {
        if (intervalSeconds <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(intervalSeconds), "the interval has to be a positive number of seconds");
        }

        _intervalSeconds = intervalSeconds;
    }

    /// <summary>The period an observation is held for, in milliseconds.</summary>
    public double IntervalMs => _intervalSeconds * 1000;

    /// <summary>How many analyses the run has published; one per cadence period.</summary>
    public int Analyses => _analyses;

    /// <summary>How much audio the feed has accepted, in milliseconds of capture.</summary>
    public double AudioMs => _audioSeconds * 1000;

    private double _lastAnalysisMs = -1;

    /// <summary>The recent gaps between published analyses, in milliseconds.</summary>
    public IReadOnlyList<double> RecentGapsMs => _gapsMs;

    private double _minGapMs = double.MaxValue;

    /// <summary>The smallest gap between consecutive published analyses.</summary>
    public double MinGapMs => _minGapMs;

    /// <summary>The audio instant of the first analysis, or -1 if none has run.</summary>
    public double FirstAnalysisMs => _firstAnalysisMs;

    private const int TimelineHistory = 8;

    private readonly List<double> _timesMs = new(TimelineHistory);

    private double _firstAnalysisMs = -1;

    /// <summary>The audio instants of the first analyses, oldest first.</summary>
    public IReadOnlyList<double> AnalysisTimesMs => _timesMs;

    /// <param name="durationSeconds">The batch's own running time.</param>
    /// <param name="silent">Whether the batch was below the meter's silence floor.</param>
    /// <param name="windowReady">Whether the window spans a full FFT; before that, an analysis would be of a partial at best.</param>
    /// <returns>True when an analysis is published.</returns>
    public bool Step(double durationSeconds, bool silent, bool windowReady = true)
    {
        // Zero or negative durations are ignored entirely and are not even counted as audio time.
        if (durationSeconds <= 0)
        {
            return false;
        }

        // Added before the other checks, so AudioMs and the recorded instants follow the capture
        // clock through silence and warm-up.
        _audioSeconds += durationSeconds;

        if (!windowReady)
        {
            return false;
        }

        if (silent)
        {
            return false;
        }

        // The first live, ready batch publishes at once instead of waiting out an interval.
        if (!_started)
        {
            _started = true;
            _sinceAnalysis = 0;
            Record();
            return true;
        }

        // Overshoot past the interval is dropped rather than carried. With 30 ms batches and a 50
        // ms interval, the first batch waits and the second caps 60 to 50 and publishes, so the
        // gaps come out at 60 ms.
        var accumulated = Math.Min(_sinceAnalysis + durationSeconds, _intervalSeconds);

        if (accumulated < _intervalSeconds)
        {
            _sinceAnalysis = accumulated;
            return false;
        }

        _sinceAnalysis = 0;
        Record();
        return true;
    }

    private void Record()
    {
        // The instant marks the end of this batch, since its duration has already been added.
        var nowMs = _audioSeconds * 1000;

        // Only the first few are kept; the counts carry the rest of the run.
        if (_timesMs.Count < TimelineHistory)
        {
            _timesMs.Add(nowMs);
        }

        // The first analysis has no gap, so _minGapMs stays at double.MaxValue until the second
        // one.
        if (_firstAnalysisMs < 0)
        {
            _firstAnalysisMs = nowMs;
        }
        else
        {
            var gap = nowMs - _lastAnalysisMs;

            _gapsMs.Add(gap);
            _minGapMs = Math.Min(_minGapMs, gap);

            if (_gapsMs.Count > GapHistory)
            {
                _gapsMs.RemoveAt(0);
            }
        }

        _lastAnalysisMs = nowMs;
        _analyses++;
    }
}
