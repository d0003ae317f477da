using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Inmost_Windows.Host;

/// <summary>
/// Identifies the window that currently has the foreground: the one a key press and a
/// paste would land in.
/// </summary>
/// <param name="Window">The raw HWND.</param>
/// <param name="ProcessId">Owning process id.</param>
/// <param name="Title">The window title.</param>
/// <param name="Process">The process name.</param>
/// <param name="ClassName">The Win32 window class.</param>
/// <param name="IntegrityRid">The owning process' integrity level as a well-known RID, or -1.</param>
internal readonly record struct ForegroundInfo(
    IntPtr Window,
    uint ProcessId,
    string Title,
    string Process,
    string ClassName,
    int IntegrityRid)
{
    /// <summary>
    /// Whether the window runs at high integrity or above, where a process at a lower
    /// level cannot reach it through keystrokes, clipboard or WM_PASTE. A SYSTEM window
    /// counts too.
    /// </summary>
    public bool IsElevatedWindow => IntegrityRid >= NativeMethods.SECURITY_MANDATORY_HIGH_RID;

    /// <summary>Integrity level as a name, for the log.</summary>
    public string IntegrityName => IntegrityRid switch
    {
        >= NativeMethods.SECURITY_MANDATORY_SYSTEM_RID => "system",
        >= NativeMethods.SECURITY_MANDATORY_HIGH_RID => "administrator",
        >= NativeMethods.SECURITY_MANDATORY_MEDIUM_RID => "normal",
        >= NativeMethods.SECURITY_MANDATORY_LOW_RID => "low",
        _ => "untrusted",
    };

    public string Describe() => $"pid={ProcessId} process={Process} integrity={IntegrityName} title=\"{Title}\"";
}

/// <summary>Reads the foreground window. Non-fatal: returns a blank record when there is no foreground window.</summary>
internal static class Foreground
{
    /// <summary>
    /// 25 is TokenIntegrityLevel in TOKEN_INFORMATION_CLASS, and 0x20019 is KEY_READ.
    /// </summary>
    private const int TokenIntegrityLevel = 25;
    private const int KeyRead = 0x20019;
    /// <summary>
    /// HKEY_CURRENT_USER. The unchecked int cast sign-extends on 64-bit, which is the form this
    /// predefined handle takes.
    /// </summary>
    private static readonly IntPtr CurrentUser = new IntPtr(unchecked((int)0x80000001));

    public static ForegroundInfo Current()
    {
        IntPtr window = NativeMethods.GetForegroundWindow();
        // When there is no foreground window, a blank record is returned instead of an error.
        if (window == IntPtr.Zero) return new ForegroundInfo(IntPtr.Zero, 0, string.Empty, string.Empty, string.Empty, 0);

        NativeMethods.GetWindowThreadProcessId(window, out uint pid);
        return new ForegroundInfo(window, pid, Text(window), ProcessName(pid), ClassName(window), Integrity(pid));
    }

    /// <summary>Our own process's integrity RID.</summary>
    public static int OurIntegrity => Integrity((uint)Environment.ProcessId);

    /// <summary>
    /// A process' integrity RID, or -1 when it cannot be read. A query-limited open is
    /// used so a protected process still answers.
    /// </summary>
    public static int Integrity(uint processId)
    {
        // A failed open, for example for a process that has exited, yields -1.
        IntPtr process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero) return -1;

        // The nested finally blocks free the buffer, then the token, then the process, on every
        // return path.
        try
        {
            if (!NativeMethods.OpenProcessToken(process, NativeMethods.TOKEN_QUERY, out IntPtr token)) return -1;
            try
            {
                // This first call passes no buffer and is expected to fail. It only reports the
                // size needed.
                NativeMethods.GetTokenInformation(token, TokenIntegrityLevel, IntPtr.Zero, 0, out int length);
                if (length <= 0) return -1;
                IntPtr buffer = Marshal.AllocHGlobal(length);
                try
                {
                    if (!NativeMethods.GetTokenInformation(
                            token, TokenIntegrityLevel, buffer, length, out length)) return -1;
                    var mandatory = Marshal.PtrToStructure<NativeMethods.TOKEN_MANDATORY_LABEL>(buffer);
                    // The level is the last subauthority of the label SID, and the
                    // well-known RIDs are that subauthority itself.
                    byte count = Marshal.ReadByte(NativeMethods.GetSidSubAuthorityCount(mandatory.Label.Sid));
                    // A SID with no subauthorities has no level, and count - 1u would wrap to
                    // uint.MaxValue.
                    if (count == 0) return -1;
                    return Marshal.ReadInt32(NativeMethods.GetSidSubAuthority(mandatory.Label.Sid, count - 1u));
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
            finally { NativeMethods.CloseHandle(token); }
        }
        finally { NativeMethods.CloseHandle(process); }
    }

    private static string Text(IntPtr window)
    {
        var sb = new StringBuilder(512);
        // Copies at most 511 characters plus the terminator, so longer titles are cut.
        int length = NativeMethods.GetWindowTextW(window, sb, sb.Capacity);
        // Math.Min keeps the slice inside what was actually written.
        return length <= 0 ? string.Empty : sb.ToString(0, Math.Min(length, sb.Length));
    }

    private static string ClassName(IntPtr window)
    {
        var sb = new StringBuilder(256);
        // 256 covers the longest class name Win32 allows.
        return NativeMethods.GetClassNameW(window, sb, sb.Capacity) <= 0 ? string.Empty : sb.ToString();
    }

    private static string ProcessName(uint processId)
    {
        // A process that has exited since its id was read throws here and is reported as
        // "unknown".
        try { return System.Diagnostics.Process.GetProcessById((int)processId).ProcessName; }
        catch { return "unknown"; }
    }

    /// <summary>
    /// Whether clipboard history is on. It retains what is copied, so the transcript is
    /// no longer transient there even though the plain clipboard looks untouched.
    /// </summary>
    public static bool ClipboardHistoryEnabled()
    {
        try
        {
            // A missing key, a missing value or any error reads as off.
            if (NativeMethods.RegOpenKeyExW(
                    CurrentUser,
                    @"Software\Microsoft\Clipboard",
                    0,
                    KeyRead,
                    out IntPtr key) != 0) return false;
            try
            {
                // Only a 4-byte value fits. A larger one fails the query and reads as off.
                int size = sizeof(int);
                byte[] data = new byte[size];
                if (NativeMethods.RegQueryValueExW(
                        key, "EnableClipboardHistory", IntPtr.Zero, out int type, data, ref size) != 0
                    || type != NativeMethods.REG_DWORD) return false;
                return BitConverter.ToInt32(data, 0) != 0;
            }
            finally { NativeMethods.RegCloseKey(key); }
        }
        catch { return false; }
    }
}
