namespace Inmost.Core;

/// <summary>
/// What a tray icon's mouse-up means. <see cref="TrayAction.Open"/> is the main window and
/// <see cref="TrayAction.Menu"/> the tray menu.
/// </summary>
public static class TrayClick
{
    /// <summary>The context-menu message a tray icon sends on right click.</summary>
    public const uint WM_CONTEXTMENU = 0x007B;

    /// <summary>A left click releasing.</summary>
    public const uint WM_LBUTTONUP = 0x0202;

    /// <summary>A left double click — the second press counts as "open", never as a menu.</summary>
    public const uint WM_LBUTTONDBLCLK = 0x0203;

    /// <summary>A right click releasing.</summary>
    public const uint WM_RBUTTONUP = 0x0205;

    /// <summary>A tray icon selected with the mouse.</summary>
    public const uint NIN_SELECT = 0x0400;

    /// <summary>ENTER on a focused tray icon — the keyboard's left click.</summary>
    public const uint NIN_KEYSELECT = 0x0401;

    /// <summary>The message code a tray callback's low word carries.</summary>
    public static uint Code(long lParam) => (uint)(lParam & 0xFFFF);

    /// <summary>The action a tray-icon message code means: categorically "open" or "menu", else nothing.</summary>
    public static TrayAction Decide(uint code) => code switch
    {
        WM_LBUTTONUP or WM_LBUTTONDBLCLK or NIN_SELECT or NIN_KEYSELECT => TrayAction.Open,
        WM_CONTEXTMENU or WM_RBUTTONUP => TrayAction.Menu,
        _ => TrayAction.None,
    };

    /// <summary>The human-readable name of a message code, with the raw number when it is none of the known ones.</summary>
    public static string Describe(uint code) => code switch
    {
        WM_LBUTTONUP or NIN_SELECT => "left click",
        WM_LBUTTONDBLCLK => "double click",
        NIN_KEYSELECT => "keyboard select",
        WM_CONTEXTMENU or WM_RBUTTONUP => "right click",
        _ => $"other 0x{code:X}",
    };
}
