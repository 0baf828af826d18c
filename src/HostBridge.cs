using System.Runtime.InteropServices;

namespace LormeLio
{
    /// <summary>
    /// Object handed to WebBrowser.ObjectForScripting (window.external in the page). The control
    /// accepts only a public, COM-visible class.
    /// </summary>
    [ComVisible(true)]
    public sealed class HostBridge
    {
        public HostBridge(string url)
        {
            HostLog.Write("host-bridge " + url);
        }
    }
}
