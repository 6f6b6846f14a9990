/*
 * Cdecl delegate signatures mirroring AnsiDelegates, except that file names are marshaled as
 * UTF-16 wide strings for plugins built with Unicode support.
 */
namespace iPodNet.Winamp {
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal abstract class UnicodeDelegates {
		/// <summary>
		/// The StringBuilder's capacity sets the size of the title buffer that native code may
		/// write into.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public delegate void GetFileInfo([MarshalAs(UnmanagedType.LPWStr)] string file, StringBuilder title, out int length_in_ms);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public delegate int InfoBox([MarshalAs(UnmanagedType.LPWStr)] string file, IntPtr hwndParent);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
		public delegate int IntString([MarshalAs(UnmanagedType.LPWStr)] string fn);
	} // UnicodeDelegates
} // iPodNet.Winamp
