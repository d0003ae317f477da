/*
 * Names the troubleshooting fixes, groups and three kinds of result.
 */
namespace Inmost.Core;

public enum TroubleshootingFix { MicrophoneSettings, ModelsPage, ShortcutsPage, AdvancedPage }

public enum TroubleshootingGroup { Grants, Keys, Engines, Takes }

public enum TroubleshootingKind { Pass, Fail, Unreadable }
