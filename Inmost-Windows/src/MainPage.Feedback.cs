using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Inmost.Core;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

public sealed partial class MainPage : Page
{
    /// <summary>
    /// Where a report goes. The process's pipe, except while FeedbackProbe counts the presses, so
    /// the probe never files a report in a queue a person reads.
    /// </summary>
    Func<FeedbackPayload, Task<FeedbackSendResult>> _submitFeedback = App.SubmitFeedback;

    /// <summary>The chord, the tray and the rail all land here.</summary>
    public void OpenFeedback() => Select(FeedbackSection);

    /// <summary>
    /// The report form: what it is about, the message, what goes with it, the report as it will be
    /// sent, and the send button with the server's answer under it.
    /// </summary>
    private void FeedbackPage()
    {
        if (_feedback.IsSent)
        {
            // A report that went out is done: the page opens on a new one with the same choices.
            FeedbackDraft next = _feedback.Draft.Copy();
            next.Message = string.Empty;
            _feedback = new FeedbackSendFlow(next);
            _feedbackId = string.Empty;
        }
        // The id and stamp are fixed once per report, so the preview is what is sent and a retry
        // sends the same report, which the outbox keeps as one file.
        if (_feedbackId.Length == 0)
        {
            _feedbackId = Guid.NewGuid().ToString();
            _feedbackWhen = DateTimeOffset.UtcNow;
        }
        FeedbackDraft draft = _feedback.Draft;

        var kinds = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
        foreach (FeedbackKind kind in FeedbackKinds.All)
        {
            var button = new Button { Content = kind.ShortLabel(), FontFamily = Kit.Mono,
                FontSize = Kit.Pixels(Kit.Rank.Label), Padding = Kit.SmallButtonPadding };
            Kit.Press(button, quiet: true, active: kind == draft.Kind);
            button.Click += (_, _) => { draft.Kind = kind; BuildPage(); };
            kinds.Children.Add(button);
        }
        TextBox message = new()
        {
            Text = draft.Message,
            PlaceholderText = "What happened, or what you would change.",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 140,
            MaxLength = FeedbackLimits.MaxMessage,
            FontSize = Kit.Pixels(Kit.Rank.Body),
        };
        AutomationProperties.SetName(message, "Message");
        TextBox email = new()
        {
            Text = draft.Email,
            PlaceholderText = "you@example.com",
            MinWidth = 240,
            MaxLength = FeedbackLimits.MaxEmail,
            FontFamily = Kit.Mono,
            FontSize = Kit.Pixels(Kit.Rank.Body),
        };
        TextBlock count = _feedbackCount = Kit.Uppercase(string.Empty, Neon.Label);
        TextBlock preview = Kit.Body(string.Empty, Neon.Label, Kit.Rank.Label);
        preview.FontFamily = Kit.Mono;
        TextBlock said = Kit.Body(_feedback.Failure, Neon.Signal);
        Button send = _feedbackSendButton = SmallButton(SendWord(_feedback), () => SendFeedback(said));

        // Each edit updates the count, the button and the preview in place, so typing never
        // rebuilds the page under the cursor. TextChanging is raised as the text is set.
        void Changed()
        {
            count.Text = $"{draft.Message.Length} OF {FeedbackLimits.MaxMessage}";
            send.IsEnabled = _feedback.CanSend;
            if (_feedbackPreview) preview.Text = ComposeFeedback().ToJson();
        }
        message.TextChanging += (box, _) => { draft.Message = box.Text; Changed(); };
        email.TextChanging += (box, _) => { draft.Email = box.Text; Changed(); };
        Changed();

        Add(Kit.Panel("Your report", string.Empty,
            Kit.Row("What it is about", kinds),
            message,
            Kit.Row("Written", count)));
        Add(Kit.Panel("What goes with it", string.Empty,
            Kit.Toggle("The end of the log", draft.IncludeLogs,
                on => { draft.IncludeLogs = on; Changed(); }),
            Kit.Toggle("This PC's version and build", draft.IncludeSystemInfo,
                on => { draft.IncludeSystemInfo = on; Changed(); }),
            Kit.Toggle("What I last dictated", draft.IncludeTranscript,
                on => { draft.IncludeTranscript = on; Changed(); },
                "Off unless you turn it on: it may be work said out loud."),
            Kit.Toggle("Write back to me", draft.ReplyToMe,
                on => { draft.ReplyToMe = on; Changed(); }),
            Kit.Row("Email", email)));
        Add(Kit.PanelAction("What is sent", string.Empty,
            SmallButton(_feedbackPreview ? "HIDE" : "SHOW", () =>
            {
                _feedbackPreview = !_feedbackPreview;
                BuildPage();
            }),
            _feedbackPreview
                ? (UIElement)new ScrollViewer { Content = preview, MaxHeight = 240 }
                : Kit.Note("Only the message and what is ticked above.")));
        Add(Kit.PanelAction("Send", string.Empty, send,
            said,
            Kit.Note("A report the server does not take is kept on this PC and sent again at the next launch.")));
    }

    /// <summary>The current report as it would go out now.</summary>
    private FeedbackPayload ComposeFeedback() =>
        FeedbackPayload.Compose(_feedback.Draft, App.FeedbackSource(), _feedbackId, _feedbackWhen);

    /// <summary>The button names what a press does in the flow's state.</summary>
    private static string SendWord(FeedbackSendFlow flow) => flow.Current switch
    {
        FeedbackSendFlow.State.Sending => "SENDING",
        FeedbackSendFlow.State.Sent => "SENT",
        FeedbackSendFlow.State.Failed => "TRY AGAIN",
        _ => "SEND",
    };

    /// <summary>
    /// One press, one report: the flow refuses an empty message and a press while one is sending
    /// or sent. `said` and the button belong to the page that was pressed, as with sign-in.
    /// </summary>
    private async void SendFeedback(TextBlock said)
    {
        FeedbackSendFlow flow = _feedback;
        if (!flow.Begin())
            return;
        void Show()
        {
            // The page may have been drawn again while the report was out: its button is the
            // field's.
            if (_feedback != flow || _feedbackSendButton is null) return;
            _feedbackSendButton.Content = SendWord(flow);
            _feedbackSendButton.IsEnabled = flow.CanSend;
        }
        Show();
        said.Text = "Sending...";
        FeedbackSendResult result = await _submitFeedback(ComposeFeedback());
        if (result.Sent)
            flow.Succeeded();
        else
            flow.Failed(result.Tell());
        said.Foreground = Neon.Brush(result.Sent ? Neon.Value : Neon.Signal);
        said.Text = result.Tell();
        Show();
    }

    /// <summary>
    /// The page driven through its own controls, with the sender swapped for one that counts. An
    /// empty message must leave send off; one press with a message must send exactly one report
    /// that carries it, a second press must send nothing, and the answer must be shown. Only then
    /// does it read "one send press".
    /// </summary>
    public string FeedbackProbe()
    {
        FeedbackSendFlow flow = _feedback;
        string id = _feedbackId;
        DateTimeOffset when = _feedbackWhen;
        var sent = new List<FeedbackPayload>();
        FeedbackSendResult answer = FeedbackSendResult.Of(200);
        _submitFeedback = payload => { sent.Add(payload); return Task.FromResult(answer); };
        try
        {
            _feedback = new FeedbackSendFlow(new FeedbackDraft());
            _feedbackId = string.Empty;
            OpenFeedback();
            BuildPage();
            PageHost.UpdateLayout();
            TextBox? message = Fields(PageHost).FirstOrDefault(field => field.AcceptsReturn);
            Button? send = _feedbackSendButton;
            if (message is null || send is null)
                return "no message box or send button on the feedback page";
            bool emptyHeld = !send.IsEnabled;
            const string typed = "Feedback probe: one press, one report.";
            message.Text = typed;
            bool ready = send.IsEnabled;
            bool pressed = ready && Press(send);
            bool again = send.IsEnabled && Press(send);
            // The second press sends nothing, whether the button refuses it or the flow does.
            bool carried = sent.Count == 1 && sent[0].Message == typed && sent[0].Id == _feedbackId;
            bool shown = Texts(PageHost).Any(text => text.Text == answer.Tell());
            string reading = $"empty held={emptyHeld} ready={ready} pressed={pressed} again={again} " +
                $"reports={sent.Count} carried={carried} state={_feedback.Current} shown={shown}";
            return emptyHeld && pressed && carried && _feedback.IsSent && shown
                ? "one send press sent one report: " + reading
                : "send presses: " + reading;
        }
        finally
        {
            // The user's own report, and the real pipe, come back whatever the probe did.
            _submitFeedback = App.SubmitFeedback;
            _feedback = flow;
            _feedbackId = id;
            _feedbackWhen = when;
            BuildPage();
        }
    }
}
