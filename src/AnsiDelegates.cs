/*
 * Cdecl delegate signatures for native plugin entry points that take file names as ANSI strings,
 * matching the wide-string set in UnicodeDelegates.
 */
namespace iPodNet.Winamp {
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal abstract class AnsiDelegates {
		/// <summary>
		/// Native code fills the preallocated StringBuilder with the title and sets the length.
		/// </summary>
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public delegate void GetFileInfo([MarshalAs(UnmanagedType.LPStr)] string file, StringBuilder title, out int length_in_ms);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public delegate int InfoBox([MarshalAs(UnmanagedType.LPStr)] string file, IntPtr hwndParent);
		[UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
		public delegate int IntString([MarshalAs(UnmanagedType.LPStr)] String fn);
	} // AnsiDelegates
} // iPodNet.Winamp
