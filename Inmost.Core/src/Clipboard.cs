namespace Inmost.Core;

using System;

/// <summary>
/// Members combine bitwise, so Control | Shift is 0x0006.
/// </summary>
[Flags]
public enum ChordModifiers : uint
{
    None = 0x0000,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Win = 0x0008,
}

// The open/empty/set-then-close steps of writing to the clipboard, behind one
// interface.
public interface IClipboardWriter
{
    int LastError { get; }
    bool Open();
    void Close();
    bool Empty();
    bool Set(uint format, byte[] bytes);
}
