using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// The engine's line for each take and wake window, as EngineClient writes it:
    /// "engine: model X rtf=Y". The factor is printed in the writer's culture, so a
    /// decimal comma is read too.
    /// </summary>
    static readonly Regex EngineLine = new(@"engine: model (.+?) rtf=([0-9.,]+)");

    /// <summary>
    /// The first page: the model that hears you, when a long dictation stops itself, and
    /// the word that starts one. The model is chosen on the models page, one CHANGE away,
    /// so the table with its figures is drawn in one place only.
    /// </summary>
    private void DictationPage()
    {
        Settings settings = App.Settings!;
        Add(Kit.Panel("What hears you", string.Empty,
            Kit.Row("Model", EngineCatalog.NameOf(settings.Model), SmallButton("CHANGE", () => OpenPage("models")))));

        // Every take also ends at the cap, so "Off" is never an endless take.
        int[] stops = Settings.AutoStopChoices;
        int stop = settings.ParsedAutoStop();
        Add(Kit.Panel("Long dictations", stop == 0 ? "Off" : $"{stop} min",
            Kit.Choice("Auto stop recording after",
                stops.Select(minutes => minutes == 0 ? "Off" : $"{minutes} minutes").ToArray(),
                Array.IndexOf(stops, stop),
                chosen => Update(draft => draft.AutoStopMinutes = stops[chosen], $"autoStopMinutes={stops[chosen]}"),
                $"Whatever is chosen, a dictation ends at {TakeLimit.Seconds(stops) / 60} minutes.")));

        string word = WakeWords.Chosen(settings.WakeWordWord);
        Add(Kit.Panel(WakeWords.Title, settings.WakeWord ? "On" : "Off",
            Kit.Toggle(WakeWords.Title, settings.WakeWord,
                on => Update(draft => draft.WakeWord = on, $"wakeWord={on}"),
                $"Say “{word}” and a dictation starts, with no chord."),
            Kit.Choice("The word", WakeWords.All, WakeWords.IndexOf(word),
                chosen => Update(draft => draft.WakeWordWord = WakeWords.All[chosen], $"wakeWordWord={WakeWords.All[chosen]}"))));
    }

    /// <summary>
    /// The dictation page as drawn, read back row by row: the model row naming the saved
    /// model beside its CHANGE press, the auto stop, and the wake word's switch and word.
    /// Only a page that matches reads "dictation page".
    /// </summary>
    public string DictationTest()
    {
        _section = "dictation";
        _page = string.Empty;
        BuildPage();
        string[] expected = ["Model", "Auto stop recording after", WakeWords.Title, "The word"];
        RowReading[] rows = RowReadings().ToArray();
        foreach (RowReading row in rows)
            Log.Write("dictation-test: " + row.Line);
        string drawn = string.Join(",", rows.Select(row => row.Label));
        string model = EngineCatalog.NameOf(App.Settings!.Model);
        bool named = Texts(PageHost).Any(text => text.Text == model);
        bool change = FindButton(PageHost, "CHANGE") is not null;
        return rows.Select(row => row.Label).SequenceEqual(expected) && named && change
            ? $"dictation page: model \"{model}\" with CHANGE, rows {drawn}"
            : $"rows {drawn} named={named} change={change}, not {string.Join(",", expected)}";
    }

    /// <summary>
    /// Loads the picked model so its row answers now rather than at the next dictation.
    /// A dictation that started first keeps its model: the load waits for it to end.
    /// </summary>
    private async Task ActivateAsync(string modelId)
    {
        while (App.Dictation!.State != DictationState.Idle)
            await Task.Delay(250);
        // EnsureAsync waits for the engine synchronously, so it runs off the window's thread.
        bool ready = await Task.Run(() => App.Engine!.EnsureAsync(modelId));
        Log.Write(ready ? $"engine: switched to {App.Engine!.Model}" : $"engine: {modelId} did not load ({App.Engine!.LastError})");
        Rebuild();
    }

    /// <summary>
    /// Each model's last measured decoding factor, read from the engine's lines in the log
    /// and keyed by catalog id; a later line wins. A factor of zero is an engine that
    /// measured nothing, so it is left out and the row stays unmeasured.
    /// </summary>
    private static Dictionary<string, double> LastRealtimeFactors()
    {
        Dictionary<string, double> factors = new(StringComparer.OrdinalIgnoreCase);
        foreach (Match line in EngineLine.Matches(Log.Tail(int.MaxValue)))
            if (double.TryParse(line.Groups[2].Value.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out double rtf) && rtf > 0)
                factors[EngineCatalog.IdOf(line.Groups[1].Value)] = rtf;
        return factors;
    }
}
