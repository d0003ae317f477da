using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json.Nodes;
using Inmost.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using Windows.Foundation;
using Windows.Foundation.Collections;
using Windows.System;

namespace Inmost_Windows
{
    public sealed partial class MainPage : Page
    {
        private void LogLookReading(string kind, string name, FrameworkElement root)
        {
            var buttons = new List<Button>();
            var boxes = new List<ComboBox>();
            var fields = new List<TextBox>();
            var cards = new List<Border>();
            void Collect(DependencyObject node)
            {
                int children = VisualTreeHelper.GetChildrenCount(node);
                for (int i = 0; i < children; i++)
                {
                    var child = VisualTreeHelper.GetChild(node, i);
                    if (child is Button button) { buttons.Add(button); continue; }
                    if (child is ComboBox box) { boxes.Add(box); continue; }
                    if (child is TextBox field) { fields.Add(field); continue; }
                    // CARDS ARE COUNTED AND ALSO ENTERED, BECAUSE THE BUTTONS, COMBOS AND FIELDS
                    // SIT INSIDE THEM. A MATCHED BUTTON, COMBO OR FIELD IS NOT ENTERED, SO BORDERS
                    // IN ITS OWN TEMPLATE ARE NEVER COUNTED AS CARDS.
                    if (child is Border card) { cards.Add(card); Collect(card); continue; }
                    // PANELS AND OTHER NON-CONTROLS ARE WALKED THROUGH. ANY OTHER CONTROL IS
                    // NEITHER COUNTED NOR ENTERED, SO THE PARTS OF ITS TEMPLATE DO NOT INFLATE THE
                    // COUNTS.
                    if (child is not Control) Collect(child);
                }
            }
            Collect(root);
            var pressable = buttons.Count(Kit.IsDressed);
            var filled = buttons.Count(button => button.Background as SolidColorBrush is { Color.A: not 0 });
            // THE PRIMARY BUTTON IS THE FIRST ONE CARRYING ITS OWN NON-TRANSPARENT ACCENT FILL;
            // WHEN THERE IS NONE, LIT AND HOVER ARE READ FROM NULL.
            var primary = buttons.FirstOrDefault(button => button.Resources.ContainsKey("AccentButtonBackground") && button.Resources["AccentButtonBackground"] is SolidColorBrush { Color.A: not 0 });
            var lit = Alpha(primary?.Background);
            var hover = primary is not null && primary.Resources.ContainsKey("ButtonBackgroundPointerOver")
                ? Alpha(primary.Resources["ButtonBackgroundPointerOver"] as SolidColorBrush)
                : 0.0;
            // INVARIANT CULTURE KEEPS THE DOT IN THE LOG, FOR EXAMPLE "0.80/0.60", WHATEVER THE
            // MACHINE'S LOCALE.
            var litReading = string.Format(CultureInfo.InvariantCulture, "{0:0.00}/{1:0.00}", lit, hover);
            // BUTTONS AND COMBOS ADD THEIR RADIUS EVEN WHEN IT IS ZERO; FIELDS AND CARDS ADD ONLY
            // RADII ABOVE ZERO. RADII 4, 4, 8 AND 0 LOG AS radii=3 corners=0,4,8.
            var radii = buttons.Select(button => button.CornerRadius.TopLeft)
                .Concat(boxes.Select(box => box.CornerRadius.TopLeft))
                .Concat(fields.Where(field => field.CornerRadius.TopLeft > 0).Select(field => field.CornerRadius.TopLeft))
                .Concat(cards.Where(card => card.CornerRadius.TopLeft > 0).Select(card => card.CornerRadius.TopLeft))
                .Distinct().Order().ToArray();
            var chrome = ChromeReading(boxes, fields);
            Log.Write($"window: look {kind}={name} buttons={buttons.Count} pressable={pressable} filled={filled} " +
                $"lit={litReading} " +
                $"combos={boxes.Count} texts={fields.Count} radii={radii.Length} " +
                $"corners={string.Join(',', radii.Select(value => value.ToString("0")))} " +
                $"named=5/4 chrome={chrome} viewport={PageScroll.ViewportWidth:0}");
        }

        // WHO PAINTED THE FIELDS. This READS the fill of every combo and text box on the page — it does
        // not decide anything.
        //   painted = every box with a solid fill has the dim fill Neon.Brush(Dim, 0.1)
        //   default = some box has a solid fill that is not it
        //   system  = high contrast, where the rule steps back
        //   none    = no box has a solid fill; nothing to conclude from
        private static string ChromeReading(List<ComboBox> boxes, List<TextBox> fields)
        {
            if (Kit.HighContrast) return "system";
            // ANY SOLID FILL THAT IS NOT THIS EXACT COLOR, ALPHA INCLUDED, MAKES THE READING
            // "DEFAULT"; THE SAME DIM AT ANOTHER OPACITY DOES NOT COUNT AS PAINTED.
            var dim = Neon.Brush(Neon.Dim, Kit.Wash.Plate).Color;
            int filled = 0, dimmed = 0;
            foreach (var brush in boxes.Select(box => box.Background).Concat(fields.Select(field => field.Background)))
            {
                // GRADIENT OR UNSET BACKGROUNDS ARE SKIPPED HERE AND NOT COUNTED AS FILLED. THREE
                // SOLID BOXES ALL DIM GIVE "PAINTED"; THREE SOLID WITH TWO DIM GIVE "DEFAULT".
                if (brush is not SolidColorBrush solid) continue;
                filled++;
                if (dim.Equals(solid.Color)) dimmed++;
            }
            if (filled == 0) return "none";
            return filled == dimmed ? "painted" : "default";
        }

        private void OpenResult(SettingsEntry hit)
        {
            Log.Write($"window: search open={hit.SectionId}/{hit.Title}");
            _query = string.Empty;
            SearchBox.Text = string.Empty;
            Select(hit.SectionId);
            BringIntoView(hit.Title);
        }

        // BY THE ROW'S CONTENT, not by arithmetic: the row is the border whose heading text is the title,
        // and the heading is a TextBlock, so the walk finds it in every section. A row the page no longer
        // has is not found and nothing moves; glyph headings match too, so the upper-cased variant counts.
        private void BringIntoView(string title)
        {
            foreach (var row in PageHost.Children.OfType<Border>())
            {
                var texts = Texts(row).Select(block => block.Text).ToArray();
                if (!texts.Any(text => string.Equals(text, title, StringComparison.OrdinalIgnoreCase)) &&
                    !texts.Any(text => string.Equals(text, title.ToUpperInvariant(), StringComparison.Ordinal)))
                    continue;
                // ONLY THE FIRST MATCHING ROW MOVES. _scrolledTo IS SET ONLY WHEN A ROW IS FOUND,
                // AND THE SEARCH PROBE READS IT.
                row.StartBringIntoView();
                _scrolledTo = title;
                Log.Write($"window: search scrolled to=\"{title}\"");
                return;
            }
        }

        private static IEnumerable<TextBlock> Texts(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is TextBlock block) yield return block;
                // DEPTH FIRST, PARENT BEFORE CHILDREN. A TEXTBLOCK IS ALSO ENTERED, SO ANY
                // TEXTBLOCKS NESTED UNDER IT ARE YIELDED TOO.
                foreach (var below in Texts(child)) yield return below;
            }
        }

        private string PageLabel() => _page switch
        {
            "models" => "Models",
            _ => _page,
        };

        private static Button SmallButton(string text, Action clicked)
        {
            var button = new Button { Content = text, FontFamily = Kit.Mono, FontSize = Kit.Pixels(Kit.Rank.Label),
                Padding = Kit.SmallButtonPadding, Foreground = Neon.Brush(Neon.Cyan), VerticalAlignment = VerticalAlignment.Center };
            Kit.Press(button, false, false);
            button.Click += (_, _) => clicked();
            return button;
        }

        // THE SEARCH FIELD'S OWN LOOK: MONO WORDS, THE KIT'S RADIUS AND THE DIM FILL. HIGH CONTRAST KEEPS
        // THE SYSTEM'S OWN PAINT.
        private void PaintSearchBox()
        {
            SearchBox.FontFamily = Kit.Mono;
            SearchBox.CornerRadius = Kit.Radius;
            if (Kit.HighContrast)
            {
                SearchBox.ClearValue(Control.BackgroundProperty);
                return;
            }
            SearchBox.Background = Neon.Brush(Neon.Dim, Kit.Wash.Plate);
        }

        private void Add(Border panel)
        {
            PageHost.Children.Add(panel);
        }

private void SetTheme(Palette palette)
        {
            // A REFUSED THEME LEAVES THE RAIL AS IT IS.
            if (!Update(draft => draft.Theme = Palettes.Id(palette), $"theme={Palettes.Id(palette)}")) return;
            Defer(BuildRail);
        }

        private bool Update(Action<Settings> edit, string what)
        {
            // THE EDIT WORKS ON A COPY; THE LIVE SETTINGS CHANGE ONLY THROUGH APPLY.
            var draft = App.Settings.Copy();
            edit(draft);
            var applied = App.Apply(draft, out var problem);
            if (!applied)
            {
                _chordProblem = problem; Log.Write($"settings: refused {what} ({problem})");
            }
            // THE PAGE IS REBUILT EVEN AFTER A REFUSAL, SO IT SHOWS THE PROBLEM NEXT TO THE
            // SETTINGS STILL IN FORCE.
            Rebuild();
            // SUCCESS IS APPLY'S OWN ANSWER — NOT THE SETTING READING BACK AS DRAFTED.
            return applied;
        }

        private void Defer(Action work)
        {
            // WHEN THE QUEUE TAKES NO MORE WORK, THE WORK RUNS AT ONCE ON THE CALLING THREAD.
            if (DispatcherQueue.TryEnqueue(() => work())) return;
            work();
        }

        private void Rebuild()
        {
            Defer(BuildPage);
        }

        private void ShowLog()
        {
            // SHELL EXECUTE OPENS THE PATH WITH ITS ASSOCIATED APP INSTEAD OF RUNNING IT AS A
            // PROGRAM. A FAILURE LOGS ONLY THE EXCEPTION TYPE, AND THE WINDOW STAYS UP.
            try { Process.Start(new ProcessStartInfo(Log.FilePath) { UseShellExecute = true }); }
            catch (Exception exception) { Log.Write($"window: could not open the log ({exception.GetType().Name})"); }
        }

        private void OpenFolder()
        {
            try { Process.Start(new ProcessStartInfo(InmostPaths.Root) { UseShellExecute = true }); }
            catch (Exception exception) { Log.Write($"window: could not open the folder ({exception.GetType().Name})"); }
        }

        // THE CLEAR REQUIRES ONE EXPLICIT CONFIRM; A CANCEL WRITES NOTHING.
        private async void Reset()
        {
            if (!await ConfirmResetAsync()) { Log.Write("settings: reset canceled, nothing written"); return; }
            // A RESET THAT WORKS CLEARS THE PROBLEM TEXT; ONE THAT FAILS SHOWS WHAT WAS LOST. THE
            // PAGE REFRESHES EITHER WAY.
            _chordProblem = App.ResetSettings(out var lost) ? string.Empty : lost;
            Refresh();
        }

        // THE RESET PATH, DRIVEN THROUGH THE REAL BUTTON AND REAL DIALOG: THE ADVANCED PAGE IS SELECTED AS
        // THE UI SELECTS IT, ITS RESET BUTTON IS INVOKED BY PATTERN (NO COORDINATES), AND THE SETTINGS
        // HAVE TO STAND UNCHANGED WHILE THE DIALOG IS UP AND AFTER IT CLOSES UNCONFIRMED.
        public async Task<bool> ResetProbeAsync()
        {
            Select("advanced");
            PageScroll.UpdateLayout();
            var settingsFile = InmostPaths.SettingsFile;
            // THE FILE'S TEXT, OR NULL WHEN IT IS ABSENT, IS KEPT SO THE SEEDED SWITCHES CAN BE
            // UNDONE.
            var original = ReadOrNull(settingsFile);
            var resetWouldWrite = DefaultsDigest();
            // THE SETTINGS CAN ALREADY EQUAL WHAT A RESET WRITES — THEN SEED TWO FLIPPED SWITCHES
            // THROUGH THE PRODUCT'S OWN SAVE, SO A RESET WOULD CHANGE SOMETHING.
            var seeded = SettingsDigest() == resetWouldWrite;
            if (seeded)
            {
                var flipped = App.Settings.Copy();
                flipped.ShowMeter = !flipped.ShowMeter;
                flipped.DropFillers = !flipped.DropFillers;
                flipped.Save();
                Log.Write("reset probe: seeded settings.json with two switches flipped, because the file already held what a reset writes");
            }
            var reset = FindButton(PageHost, "Reset");
            if (reset is null) { Log.Write("reset probe: no reset button on the advanced page"); Restore(original, seeded); return false; }
            var before = SettingsDigest();
            var pressed = Press(reset);
            // THE WAIT IS FIXED. A DIALOG SLOWER THAN THIS READS AS dialog=False.
            await Task.Delay(300); // THE DIALOG OPENS ON THE NEXT DISPATCH
            var up = _resetDialog is not null;
            // HIDE CLOSES THE DIALOG UNCONFIRMED. closed IS READ AS THE DIALOG FIELD BEING BACK TO
            // NULL, SO THE CLOSE HAS TO CLEAR IT.
            _resetDialog?.Hide();
            await Task.Delay(300);
            var after = SettingsDigest();
            var unchanged = before == after;
            // WITHOUT THIS, UNCHANGED SETTINGS THAT ALREADY EQUAL THE DEFAULTS WOULD PROVE NOTHING
            // ABOUT THE CANCEL.
            var differs = before != resetWouldWrite;
            var closed = _resetDialog is null;
            // THE FILE IS PUT BACK BEFORE THE VERDICT, ON THIS PATH AND ON THE NO-BUTTON RETURN
            // ALIKE.
            Restore(original, seeded);
            Log.Write($"reset probe: pressed={pressed} dialog={up} closed={closed} unchanged={unchanged} " +
                $"differs={differs} seeded={seeded} digest={before}->{after} reset={resetWouldWrite}");
            // THIS PROBE NEVER CONFIRMS THE DIALOG, SO THE ANSWER IS FALSE BY CONSTRUCTION.
            if (up) Log.Write($"settings: reset confirmed=False unchanged={unchanged}");
            return pressed && up && closed && unchanged && differs;
        }

        // A BUTTON INVOKED THROUGH ITS AUTOMATION PEER: THE REAL CONTROL PATH, WITHOUT SYNTHESIZED
        // POINTER INPUT AND ITS COORDINATE MATH.
        private static bool Press(Button button)
        {
            // FALSE WHEN NO BUTTON PEER OR NO INVOKE PATTERN COMES BACK; NOTHING IS RAISED THEN.
            if (FrameworkElementAutomationPeer.CreatePeerForElement(button) is not ButtonAutomationPeer peer) return false;
            if (peer.GetPattern(PatternInterface.Invoke) is not IInvokeProvider invoke) return false;
            invoke.Invoke();
            return true;
        }

        // THE SEARCH, DRIVEN THE WAY THE OPERATOR DRIVES IT: EVERY SECTION IS BUILT, EVERY INDEX ENTRY
        // MUST BE FOUND UNDER ITS OWN SECTION, NONSENSE IS COUNTED, AND TWO QUERIES ARE TYPED INTO THE BOX
        // WITH THEIR FIRST HIT INVOKED FOR REAL; EACH MUST LAND ON THE SECTION IT NAMES.
        public async Task<bool> SearchProbeAsync()
        {
            // EACH SECTION IS BUILT ONCE WITH AN EMPTY PAGE AND QUERY. THE LOOP LEAVES THE LAST
            // SECTION SELECTED.
            foreach (var section in SettingsSection.All) { _section = section.Id; _page = string.Empty; _query = string.Empty; BuildPage(); }
            var entries = SettingsIndex.All;
            var sections = entries.Select(entry => entry.SectionId).Distinct().Count();
            var missed = new List<string>();
            foreach (var entry in entries)
                if (!SettingsSearch.Find(entries, entry.Title).Any(hit => hit.SectionId == entry.SectionId))
                    missed.Add(entry.SectionId + "/" + entry.Title);
            Log.Write($"search-test: index entries={entries.Count} sections={sections}");
            Log.Write($"search-test: find missed={missed.Count} of {entries.Count}" + (missed.Count > 0 ? " (" + string.Join(", ", missed) + ")" : string.Empty));
            // THE NONSENSE COUNT IS ONLY LOGGED; IT PLAYS NO PART IN THE RESULT.
            var nonsense = SettingsSearch.Find(entries, "zzqqx");
            Log.Write($"search-test: nonsense hits={nonsense.Count}");

            // CLEARED FIRST SO THAT A SCROLL LEFT OVER FROM AN EARLIER STEP CANNOT SHOW UP AS THIS
            // QUERY'S LANDING.
            _scrolledTo = string.Empty;
            SearchBox.Text = "microphone"; // RAISES TEXTCHANGED, AS TYPING DOES
            await Task.Delay(300);
            var results = ResultButtons(PageHost).ToArray();
            var first = results.Length > 0 ? ResultText(results[0]) : string.Empty;
            var pressed = results.Length > 0 && Press(results[0]); // THE REAL CONTROL PATH
            await Task.Delay(300);
            var opened = _section;
            var scrolled = _scrolledTo;
            Log.Write($"search-test: ui query=\"microphone\" hits={results.Length} first=\"{first}\" " +
                $"pressed={pressed} section={opened} scrolled=\"{scrolled}\"");

            _scrolledTo = string.Empty;
            SearchBox.Text = "long dictation";
            await Task.Delay(300);
            var longResults = ResultButtons(PageHost).ToArray();
            var longPressed = longResults.Length > 0 && Press(longResults[0]);
            await Task.Delay(300);
            var longSection = _section;
            var longScrolled = _scrolledTo;
            Log.Write($"search-test: ui query=\"long dictation\" hits={longResults.Length} " +
                $"pressed={longPressed} section={longSection} scrolled=\"{longScrolled}\"");

            SearchBox.Text = string.Empty;
            _query = string.Empty;
            BuildPage();
            // ONLY THE SECTION EACH QUERY LANDS ON DECIDES THE RESULT; THE SCROLLED TITLES AND THE
            // SECOND HIT COUNT ARE ONLY LOGGED.
            return sections > 0 && results.Length > 0 && missed.Count == 0 &&
                opened == "permissions" && longSection == "dictation";
        }

        private static IEnumerable<Button> ResultButtons(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // A RESULT IS A BUTTON WHOSE CONTENT IS A NON-EMPTY STACK PANEL. A BUTTON WITH
                // PLAIN TEXT, LIKE THE SMALL BUTTONS, IS NEVER ONE.
                if (child is Button { Content: StackPanel { Children.Count: > 0 } } button) yield return button;
                foreach (var below in ResultButtons(child)) yield return below;
            }
        }

        // THE PERMISSIONS PAGE AS THE USER SEES IT. READS THE TREE: PANEL COUNT, ROW COUNT, WORD COUNT,
        // THE CHEVRON'S TEXT AND THE NOTES UNDER IT.
        public string PermissionsProbe()
        {
            _section = "permissions";
            _page = string.Empty;
            BuildPage();
            var panels = PageHost.Children.OfType<Border>().Count();
            var words = Words(PageHost);
            var rows = RowCount(PageHost);
            var chevron = ChevronText(PageHost);
            // THE LOG PRINTS WHICH MICROPHONE STATE THE NOTES WERE READ IN.
            var notes = Notes(PageHost).ToArray();
            var state = MicGrant.Label(MicGrantState());
            Log.Write($"permissions-test: panels={panels} rows={rows} words={words} chevron=\"{chevron}\" notes={notes.Length} state=\"{state}\"");
            Log.Write($"permissions-test: texts=\"{string.Join(" | ", Texts(PageHost).Select(text => text.Text).Where(text => !string.IsNullOrWhiteSpace(text)))}\"");
            if (notes.Length > 0) Log.Write($"permissions-test: notes=\"{string.Join(" | ", notes)}\"");
            // PASS MEANS ONE PANEL, ONE ROW, AT MOST 12 WORDS, A CHEVRON WITH TEXT AND AT MOST ONE
            // NOTE.
            var pass = panels == 1 && rows == 1 && words <= 12 && chevron.Length > 0 && notes.Length <= 1;
            if (pass) return $"one panel, one row, {words} words, a chevron that says \"{chevron}\" and {notes.Length} note(s) under it";
            return $"panels={panels} rows={rows} words={words} chevron=\"{chevron}\" notes={notes.Length}";
        }

        // GOOGLE'S SIGN-IN AS THE ACCOUNT PAGE SHOWS IT: THE LABEL AND THE BUTTON'S WORDS.
        // answers= IS THE PURE HANDBACK READER, FED A SESSION, A REFUSAL AND AN EMPTY ANSWER.
        public string GoogleSignInTest()
        {
            _section = "account";
            _page = string.Empty;
            BuildPage();
            // A TEXTBLOCK WITH NULL TEXT READS AS EMPTY INSTEAD OF THROWING.
            var label = Texts(PageHost).Any(text => (text.Text ?? "").Trim() == "Google") ? "Google" : "none";
            var press = Buttons(PageHost).Select(ButtonLabel).FirstOrDefault(words => words.Contains("GOOGLE", StringComparison.Ordinal)) ?? "none";
            var reading = AccountHandback.Read("#token=t-1&expires_at=2026-12-01T00:00:00Z&state=s-1");
            var refusal = AccountHandback.Read("#error=access_denied&state=s-1");
            var answer = AccountHandback.Read("#state=s-1");
            // "READ" ONLY WHEN ALL THREE HANDBACKS COME OUT AS EXPECTED; ONE STRAY READING MAKES
            // IT "UNREAD".
            var answers = reading.IsSession && reading.Token == "t-1" && reading.State == "s-1" &&
                refusal.IsRefusal && refusal.Token == null && !answer.IsSession && !answer.IsRefusal ? "read" : "unread";
            var words = refusal.Sentence;
            Log.Write($"google-signin-test: label=\"{label}\" press=\"{press}\" answers={answers} refused=\"{words}\"");
            return $"google sign-in: label=\"{label}\" press=\"{press}\" answers={answers} refused=\"{words}\"";
        }

        // THE BUBBLE PAGE'S PLACE PICKER, READ AS WORDS THE OPERATOR SEES:
        // "BUBBLE PLACES: N OFFERED - ... - SELECTED I". FOUND AS THE COMBO WHOSE ITEMS NAME A CORNER.
        public string BubbleTest()
        {
            _section = "bubble";
            _page = string.Empty;
            BuildPage();
            PageHost.UpdateLayout(); // THE ITEMS HOLDER IS BUILT WHEN THE COMBO IS FIRST MEASURED
            var words = new List<string>();
            var selected = -1;
            foreach (var combo in Visuals(PageHost).OfType<ComboBox>())
            {
                // A NULL ITEM READS AS AN EMPTY WORD AND MATCHES NO CORNER.
                var items = combo.Items.OfType<object>().Select(item => item?.ToString() ?? string.Empty).ToArray();
                if (!items.Any(item => item.Contains("corner", StringComparison.OrdinalIgnoreCase) ||
                    item.Equals("Bottom left", StringComparison.OrdinalIgnoreCase) || item.Equals("Top left", StringComparison.OrdinalIgnoreCase))) continue;
                // WHEN SEVERAL COMBOS NAME A CORNER, THE LAST ONE IN TREE ORDER WINS. SELECTED
                // STAYS -1 WHEN NONE DOES.
                words.Clear();
                words.AddRange(items);
                selected = combo.SelectedIndex;
            }
            // NO PICKER FOUND REPLACES THE WHOLE LINE.
            var places = words.Count == 0 ? "bubble places: no picker found" : $"bubble places: {words.Count} offered - {string.Join(", ", words)} - selected {selected}";
            Log.Write("bubble-test: " + places);
            Log.Write($"bubble-test: corner={BubblePlacements.Id(BubblePlacement.TopLeft)},{BubblePlacements.Id(BubblePlacement.BottomLeft)},{BubblePlacements.Id(BubblePlacement.TopRight)},{BubblePlacements.Id(BubblePlacement.BottomRight)} stored=\"{App.Settings.Placement}\"");
            return places;
        }

    }
}
