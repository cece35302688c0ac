using System.Runtime.CompilerServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal class AutoInitialize
    {
        /// <summary>
        /// Runs once when this module loads, before App. The environment variable is set ahead of
        /// EnsureIsLoaded so loading sees it.
        /// </summary>
        [global::System.Runtime.CompilerServices.ModuleInitializer]
        internal static void AccessWindowsAppSDK()
        {
            // This is for MrtCore.dll to be probed for undocked package graph.
            // The BaseDirectory has the previously copied dll.
            global::System.Environment.SetEnvironmentVariable("MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY", global::System.AppContext.BaseDirectory);

            global::Microsoft.Windows.ApplicationModel.WindowsAppRuntime.NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
        }
    }
}
