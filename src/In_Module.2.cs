using System;
using System.Runtime.InteropServices;

namespace iPodNet.Winamp
{
    /// <summary>
    /// Export that returns a pointer to the plugin's native module struct.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    delegate IntPtr GetInModulePtr();
}
