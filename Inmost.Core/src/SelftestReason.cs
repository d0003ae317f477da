namespace Inmost.Core
{
    /// <summary>
    /// The reason the selftest prints when the dictation it ran came out
    /// wrong, which must not be one word for either of two different things.
    /// A 44 byte recording is a full WAV header and nothing else, so the device
    /// opened and the silence rule removed every frame: that is a microphone
    /// with something loud on the other end of it, and saying "too short" for
    /// it tells the reader the opposite of what happened. "too short" means
    /// there was enough sound and not one second of it, which is a speaking
    /// problem.
    /// </summary>
    public static class SelftestReason
    {
        /// <summary>The byte count of a WAV holding a zero length data chunk: the recording that came back and contained no audio at all.</summary>
        public const int EmptyWavBytes = 44;

        /// <summary>
        /// Checks run in this order: a reported error wins, then a failure with no reason, then
        /// silent versus short. error must not be null. Silent needs both conditions: 44 bytes with
        /// zero voiced batches is silent, while 44 bytes with one voiced batch reads as too short.
        /// </summary>
        public static string Capture(string error, bool ok, int bytes, int voicedBatches, float peak, double seconds)
        {
            if (error.Length > 0) return error;
            if (!ok) return "the dictation reported no reason of its own";
            if (bytes <= EmptyWavBytes && voicedBatches == 0)
            {
                return $"silent: the device delivered {bytes} bytes and no voiced audio (peak={peak:0.000}); "
                       + "run --mic-probe to see what the endpoint gives";
            }
            return $"too short: {seconds:0.00} s of voiced audio where one second is the floor, "
                   + $"voicedBatches={voicedBatches} bytes={bytes} peak={peak:0.000}; "
                   + "the device is delivering sound, the dictation was just short";
        }
    }
}
