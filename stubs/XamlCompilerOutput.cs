// Compile-check stand-in for the WinUI XAML compiler's output, used only off Windows (see
// Inmost-Windows.csproj): the partial classes App.xaml, MainWindow.xaml and CaptureWindow.xaml
// generate, with InitializeComponent() and their x:Name fields typed as in the XAML. On Windows
// the real XAML compiler runs and this file is not compiled.
using Microsoft.UI.Xaml.Controls;

namespace Inmost_Windows;

public partial class App
{
    private void InitializeComponent() { }
}

public sealed partial class MainWindow
{
    private TitleBar AppTitleBar = null!;
    private Frame RootFrame = null!;

    private void InitializeComponent() { }
}

public sealed partial class CaptureWindow
{
    private Microsoft.UI.Xaml.Controls.Border Plate = null!;
    private Microsoft.UI.Xaml.Controls.Border Root = null!;
    private PillMeter Meter = null!;
    private TextBlock Hint = null!;
    private FontIcon Glyph = null!;

    private void InitializeComponent() { }
}
