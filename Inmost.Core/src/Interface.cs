/*
 * Enumerations for the interface: where the bubble sits, cell voices, palettes, model sort keys,
 * and tray and tray menu actions.
 */
namespace Inmost.Core;

public enum BubblePlacement
{
    AboveTaskbar,
    Middle,
    Top,
    BottomLeft,
    BottomRight,
    TopLeft,
    TopRight,
    /// <summary>
    /// Custom comes last, after the seven named placements.
    /// </summary>
    Custom,
}

public enum CellVoice { Press, Chip, ChipBold }

public enum Palette { Cyberpunk, Business, Midnight }

public enum ModelSortKey { BestMix, Accuracy, Speed, Size, Languages }

public enum TrayAction { None, Open, Menu }

public enum TrayMenuAction { Toggle, PasteLast, Settings, Feedback, InstallUpdate, Quit }
