using Inmost.Core;
using Microsoft.UI.Xaml;

namespace Inmost_Windows.Host
{
    // Whether the app may use the microphone.
    internal enum MicConsent { Unknown, NotAsked, Denied, Granted }

}
