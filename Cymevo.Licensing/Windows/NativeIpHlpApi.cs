using System;
using System.Runtime.InteropServices;

namespace Cymevo.Licensing.Windows
{
    /// <summary>
    /// iphlpapi imports, loaded only from System32. GetAdaptersAddresses returns its error code.
    /// </summary>
    internal static class NativeIpHlpApi
    {
        internal const uint Success = 0;
        internal const uint ErrorBufferOverflow = 111;
        internal const uint ErrorNoData = 232;

        [DllImport("iphlpapi.dll", ExactSpelling = true, SetLastError = false)]
        [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
        internal static extern uint GetAdaptersAddresses(uint family, uint flags, IntPtr reserved, IntPtr adapterAddresses, ref uint sizePointer);
    }
}
