using System.Runtime.InteropServices;

namespace Cyrofen.Utilities
{
    public static class NativeMethods
    {
        /// <summary>
        /// WinINet: true when the machine has a connection; flags receive its kind.
        /// </summary>
        [DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetConnectedState(ref uint flags, int reserved);
    }
}
