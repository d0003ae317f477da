using System.CodeDom.Compiler;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using ComInterop = System.Runtime.InteropServices.ComTypes;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Composition.SystemBackdrops;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Media.Imaging;
using Inmost.Core;
using WinRT;
using static Inmost_Windows.Kit;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Media.Core;
using Windows.Networking.Sockets;
using Windows.Security.Authentication.Web;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.Web.Http;
using Windows.Web.Http.Headers;
using Windows.Web;
using WinRT.Interop;
using Windows.Media.Playback;
using Process = System.Diagnostics.Process;


namespace Inmost_Windows;
public sealed partial class MainWindow : Window
{
/// <summary>
/// The scale at which the minimum size was last applied. It starts at zero, so the first call
/// always applies, and it only moves once both setters succeed.
/// </summary>
private double _minimumScale;

    public MainWindow()
    {
        InitializeComponent();
        ExtendsContentIntoTitleBar = true;
        SetTitleBar(AppTitleBar);
        Title = "Inmost";
        FrameworkElement? root = Content is FrameworkElement framework ? framework : null;
        if (root is not null)
            root.RequestedTheme = ElementTheme.Dark;
        // Runs before the try below, so the chrome is coloured even if the icon, scale or resize
        // step throws.
        Reink();
        // Any failure here leaves the platform's default size and icon, and the window still
        // opens.
        try
        {
            AppWindow.SetIcon("Assets/AppIcon.ico");
            // The native window handle comes from the AppWindow id. A null scale falls back to 1,
            // which is 100 percent.
            double dpi = Host.NativeMethods.DpiScale(new IntPtr((long)AppWindow.Id.Value)) ?? 1;
            Kit.SetScale(dpi);
            (int width, int height) = WindowFloor.Opening(dpi);
            AppWindow.Resize(new SizeInt32(width, height));
        }
        catch (Exception) { }
        // XamlRoot is null until the frame has loaded, so the minimum size cannot be set from the
        // constructor.
        RootFrame.Loaded += (_, _) =>
        {
            ApplyMinimumSize();
            // Changed also fires for size and visibility changes, not just scale. ApplyMinimumSize
            // filters those out by comparing scales.
            if (RootFrame.XamlRoot is { } scaledRoot)
                scaledRoot.Changed += delegate
                {
                    ApplyMinimumSize();
                    // Only the main page is told about the new scale. Any other page in the frame
                    // keeps its layout.
                    if (RootFrame.Content is MainPage page)
                        page.Rescale(scaledRoot.RasterizationScale);
                };
        };
        AppWindow.Closing += OnClosing;
        RootFrame.Navigate(typeof(MainPage));
    }

    private void ApplyMinimumSize()
    {
        // Only the overlapped presenter has a minimum size. Other presenters are left alone.
        if (AppWindow.Presenter is not OverlappedPresenter presenter)
            return;
        double scale = RootFrame.XamlRoot?.RasterizationScale ?? 1;
        // A change of less than 0.01 counts as the same scale. This keeps the floor from being
        // reapplied and logged on every resize.
        if (Math.Abs(scale - _minimumScale) < 0.01)
            return;
        (int width, int height) = WindowFloor.Pixels(scale);
        try
        {
            presenter.PreferredMinimumWidth = width;
            presenter.PreferredMinimumHeight = height;
        }
        catch (Exception)
        {
            // Returning before the scale is recorded means the next Changed event tries again.
            return;
        }
        _minimumScale = scale;
        Log.Write(WindowFloor.Applied(scale));
    }

    /// <summary>
    /// Asks for 200 by 160 and logs what the platform granted.
    /// </summary>
    internal void ProbeFloor()
    {
        // The scale is read before the floor is applied and is only used in the log line.
        double scale = RootFrame.XamlRoot?.RasterizationScale ?? 1;
        ApplyMinimumSize();
        SizeInt32 requested = new SizeInt32(200, 160);
        try
        {
            // The request is smaller than the floor. The size read back shows whether the platform
            // clamped it.
            AppWindow.Resize(requested);
            SizeInt32 granted = AppWindow.Size;
            Log.Write(WindowFloor.Probe(requested.Width, requested.Height, granted.Width, granted.Height, scale));
        }
        catch (Exception failure)
        {Log.Write("window: floor probe failed " + failure.GetType().Name + ": " + failure.Message);}
    }

    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        // close is not quit: the window is hidden and the app stays in the tray
        args.Cancel = true;
        // Cancelling and hiding keeps the window object alive, so the tray can show it again.
        sender.Hide();
        Log.Write("shell: window hidden, still in the tray");
    }

    /// <summary>
    /// Clears the always-on-top flag on the presenter and the native window, and returns
    /// whether either had it set.
    /// </summary>
    internal bool EnsureNotAlwaysOnTop()
    {
        nint handle = new IntPtr((long)AppWindow.Id.Value);
        OverlappedPresenter? presenter = AppWindow.Presenter as OverlappedPresenter;
        // This is read before anything is cleared, so the result reports the state that was found,
        // not the state after clearing.
        bool claimed = presenter?.IsAlwaysOnTop == true || Host.NativeMethods.IsAlwaysOnTop(handle);
        if (presenter is not null)
            presenter.IsAlwaysOnTop = false;
        // The native flag is dropped even when the presenter is missing or reports false, because
        // the native window can carry the flag on its own.
        Host.NativeMethods.DropAlwaysOnTop(handle);
        // Logs the native flag after clearing, next to what was found before.
        Log.Write($"window: shown alwaysOnTop={Host.NativeMethods.IsAlwaysOnTop(handle)} cleared={claimed}");
        return claimed;
    }

    /// <summary>
    /// Repaints the chrome: the title bar's fill and the caption buttons, which AppWindow
    /// draws in colours of its own.
    /// </summary>
    public void Reink()
    {
        // Set outside the try, so the XAML title bar is filled even where AppWindow.TitleBar
        // throws.
        AppTitleBar.Background = Neon.Brush(Neon.Ink);
        try
        {
            AppWindowTitleBar bar = AppWindow.TitleBar;
            bar.PreferredTheme = TitleBarTheme.Dark;
            bar.ButtonBackgroundColor = Colors.Transparent;
            bar.ButtonInactiveBackgroundColor = Colors.Transparent;
            bar.ButtonForegroundColor = Neon.Dim;
            bar.ButtonInactiveForegroundColor = Neon.Brush(Neon.Dim, Kit.Wash.DividerOff).Color;
            bar.ButtonHoverBackgroundColor = Neon.Brush(Neon.Dim, Kit.Wash.Divider).Color;
            bar.ButtonHoverForegroundColor = Colors.White;
            bar.ButtonPressedBackgroundColor = Neon.Brush(Neon.Dim, Kit.Wash.DividerDown).Color;
            bar.ButtonPressedForegroundColor = Colors.White;
        }
        catch (Exception)
        {
            // no titlebar on this form of the window: nothing to repaint there
        }
    }

    /// <summary>The shell's half of the permissions diagnostic — see MainPage.PermissionsProbe.</summary>
    public string PermissionsProbe() =>(RootFrame.Content as MainPage)?.PermissionsProbe() ?? "no page";

    /// <summary>
    /// How many controls in the window still carry the resting look.
    /// </summary>
    public int DressedLookCount()
    {
        UIElement? content = Content;
        if (content is null)
            return 0;
        return Kit.DressedCount(content);
    }

    /// <summary>
    /// Clears the pressed state on every look-dressed control in the window and returns how
    /// many it cleared.
    /// </summary>
    public int UnpressLookCount()
    {
        UIElement? content = Content;
        if (content is null)
            return 0;
        return Kit.Unpress(content);
    }

    /// <summary>The shell's half of the account diagnostic — see MainPage.AccountTest.</summary>
    public string AccountTest() =>(RootFrame.Content as MainPage)?.AccountTest() ?? "no page";

    /// <summary>
    /// The shell's half of the Google sign-in diagnostic — see MainPage.GoogleSignInTest.
    /// </summary>
    public string GoogleSignInTest() =>(RootFrame.Content as MainPage)?.GoogleSignInTest() ?? "no page";

    /// <summary>
    /// The shell's half of the feedback diagnostic — see MainPage.FeedbackProbe.
    /// </summary>
    public string FeedbackProbe() =>(RootFrame.Content as MainPage)?.FeedbackProbe() ?? "no page";

    /// <summary>The shell's half of the dictation diagnostic — see MainPage.DictationTest.</summary>
    public string DictationTest() =>(RootFrame.Content as MainPage)?.DictationTest() ?? "no page";

    /// <summary>The shell's half of the bubble diagnostic — see MainPage.BubbleTest.</summary>
    public string BubbleTest() =>(RootFrame.Content as MainPage)?.BubbleTest() ?? "no page";

    /// <summary>
    /// These forwarders do nothing, or return "no page", false or a completed task, whenever the
    /// frame is not showing MainPage.
    /// </summary>
    public void Refresh() =>(RootFrame.Content as MainPage)?.Refresh();

    public void OpenFeedback() =>(RootFrame.Content as MainPage)?.OpenFeedback();

    public void OpenAccount() =>(RootFrame.Content as MainPage)?.OpenAccount();

    public Task TourAsync() =>(RootFrame.Content as MainPage)?.TourAsync(AppWindow) ?? Task.CompletedTask;

    public Task<bool> ResetProbeAsync() =>(RootFrame.Content as MainPage)?.ResetProbeAsync() ?? Task.FromResult(false);

    public Task<bool> SearchProbeAsync() =>(RootFrame.Content as MainPage)?.SearchProbeAsync() ?? Task.FromResult(false);
    
    public Task<bool> ModelsProbeAsync() =>(RootFrame.Content as MainPage)?.ModelsProbeAsync() ?? Task.FromResult(false);

    /// <summary>The shell's half of the rewrite models probe — see MainPage.RewriteModelsProbeAsync.</summary>
    public Task<bool> RewriteModelsProbeAsync() =>(RootFrame.Content as MainPage)?.RewriteModelsProbeAsync() ?? Task.FromResult(false);

    public Task<bool> SetupRepeatProbeAsync() =>(RootFrame.Content as MainPage)?.SetupRepeatProbeAsync() ?? Task.FromResult(false);

}
