/*
 * Declares a P/Invoke call into the Windows App Runtime DLL that ensures the runtime is loaded and
 * returns an int status.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    // Wrapper over Win32 api's.
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
