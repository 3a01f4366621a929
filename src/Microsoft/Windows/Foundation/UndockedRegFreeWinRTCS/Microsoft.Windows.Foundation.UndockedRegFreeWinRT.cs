namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    /// <summary>P/Invoke definitions for Win32 native method.</summary>
    internal static class NativeMethods
    {
        /// <summary>Declarations for the native entrypoint for the Windows App SDK runtime dependency package (framework package).</summary>
        [global::System.Runtime.InteropServices.DllImportAttribute("Microsoft.WindowsAppRuntime.dll", CharSet = global::System.Runtime.InteropServices.CharSet.Unicode, ExactSpelling = true)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
