namespace Inmost.Core
{
    /// <summary>
    /// The paste-and-restore ceremony: paste when the clipboard was taken,
    /// otherwise type, and put the previous clipboard back whatever the exit.
    /// </summary>
    public static class ClipboardPaste
    {
        public static InsertionExit Run(
            ClipboardSnapshot? previous,
            bool taken,
            Func<bool> paste,
            Func<bool> type,
            Action<ClipboardSnapshot> restore)
        {
            // The finally puts the clipboard back after a paste, after typing, or after an
            // exception from either. The exception still reaches the caller.
            try
            {
                // paste is not called when the clipboard was not taken, and a failed paste falls
                // through to typing.
                if (taken && paste())
                {
                    return InsertionExit.Pasted;
                }
                return type() ? InsertionExit.Typed : InsertionExit.Failed;
            }
            finally
            {
                // A null snapshot means nothing was set aside, so restore is skipped.
                if (previous != null)
                {
                    restore(previous);
                }
            }
        }
    }

    /// <summary>
    /// The restore's outcome: whether the clipboard opened, and how many
    /// formats were put back.
    /// </summary>
    public readonly record struct RestoreResult(bool Opened, int Put);

    /// <summary>
    /// The clipboard restore, one pass: open the clipboard — refused while
    /// another window holds it — empty it, and put the kept formats back one
    /// by one.
    /// </summary>
    public static class ClipboardRestore
    {
        public static RestoreResult Put(ClipboardSnapshot snapshot, IClipboardWriter clipboard)
        {
            // This check sits before the try, so Close is only reached once Open has succeeded.
            if (!clipboard.Open())
            {
                Log.Write($"clipboard: restore open refused win32={clipboard.LastError} kept={snapshot.Kept.Count} put=0");
                return new RestoreResult(Opened: false, Put: 0);
            }
            // Close runs on every exit after a successful open, including a refused empty and an
            // exception from Set.
            try
            {
                if (!clipboard.Empty())
                {
                    Log.Write($"clipboard: restore empty refused win32={clipboard.LastError} kept={snapshot.Kept.Count} put=0");
                    return new RestoreResult(Opened: true, Put: 0);
                }
                var put = 0;
                foreach (var format in snapshot.Kept)
                {
                    // A refused format is skipped without stopping the pass, so Put can be below
                    // Kept.Count.
                    if (clipboard.Set(format.Id, format.Bytes))
                    {
                        put++;
                    }
                }
                return new RestoreResult(Opened: true, Put: put);
            }
            finally
            {
                clipboard.Close();
            }
        }
    }

    /// <summary>
    /// One format kept from the clipboard: its id and its bytes.
    /// </summary>
    public readonly record struct ClipboardFormat(uint Id, byte[] Bytes);

    /// <summary>
    /// Whether a clipboard format is worth keeping: the handle-backed GDI
    /// formats, the owner-display formats and the private and GDI-object
    /// ranges are not.
    /// </summary>
    public static class ClipboardFormats
    {
        /// <summary>
        /// Every id not listed here is kept.
        /// </summary>
        public static bool IsCopied(uint format) => format switch
        {
            2 or 3 or 9 or 14 => false,                     // bitmap, metafilepict, palette, enhmetafile
            128 or 130 or 131 or 142 => false,              // ownerdisplay and the display formats
            >= 512 and <= 1023 => false,                    // private and GDI-object ranges
            _ => true,
        };
    }

    /// <summary>
    /// A clipboard set aside: the formats kept with their bytes, and the ones
    /// dropped because they held nothing.
    /// </summary>
    public sealed class ClipboardSnapshot
    {
        private readonly List<ClipboardFormat> kept = [];
        private readonly List<uint> dropped = [];

        public IReadOnlyList<ClipboardFormat> Kept => kept;

        public IReadOnlyList<uint> Dropped => dropped;

        public int Count => kept.Count + dropped.Count;

        public bool Take(uint format, byte[] bytes)
        {
            // Null or empty bytes go to Dropped only, so Count can exceed Kept.Count. A kept array
            // is stored as given, not copied.
            if (bytes == null || bytes.Length == 0)
            {
                dropped.Add(format);
                return false;
            }
            kept.Add(new ClipboardFormat(format, bytes));
            return true;
        }
    }
}
