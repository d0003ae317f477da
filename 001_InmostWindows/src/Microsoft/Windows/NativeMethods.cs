using System.Runtime.InteropServices;

namespace Microsoft.Windows
{
    namespace Foundation
    {
        namespace UndockedRegFreeWinRTCS
        {
            internal static class NativeMethods
            {
                /// <summary>
                /// ExactSpelling looks the entry point up exactly as written, with no A or W
                /// suffix.
                /// </summary>
                [DllImport("Microsoft.WindowsAppRuntime.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
                internal static extern int WindowsAppRuntime_EnsureIsLoaded();
            }
        }
    }
}
