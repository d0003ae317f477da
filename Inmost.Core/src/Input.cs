/*
 * Names the gate checked before pasting and how an insertion ends.
 */
namespace Inmost.Core;

public enum PasteGate { Wait, Paste, ReleaseFirst }

public enum InsertionExit { Pasted, Typed, Failed }
