/*
 * Declares a P/Invoke binding to the Windows App Runtime DLL export that ensures that runtime is
 * loaded.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        internal extern static int WindowsAppRuntime_EnsureIsLoaded();
    }
}
