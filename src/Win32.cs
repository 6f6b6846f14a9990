/*
 * Thin P/Invoke declarations for loading and releasing native libraries, looking up their exports,
 * reading and writing INI entries, and finding child windows.
 */
namespace iPodNet.Winamp {
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	internal abstract class Win32 {
		/// <summary>
		/// Each successful LoadLibrary call raises the module's reference count, so it must be
		/// matched by a FreeLibrary call for the library to unload.
		/// </summary>
		[DllImport("kernel32", CharSet=CharSet.Auto)]
		public static extern IntPtr LoadLibrary(String DllName);
		[DllImport("kernel32", CharSet=CharSet.Auto)]
		public static extern int FreeLibrary(IntPtr LibraryHandle);
		/// <summary>
		/// Export names are marshaled as ANSI because kernel32 exposes GetProcAddress only in a
		/// single-byte form.
		/// </summary>
		[DllImport("kernel32", CharSet=CharSet.Auto)]
		public static extern IntPtr GetProcAddress(IntPtr Module, 
				[MarshalAs(UnmanagedType.LPStr)] string lpProcName);
		/// <summary>
		/// This overload passes an ordinal in place of a name.
		/// </summary>
		[DllImport("kernel32", CharSet=CharSet.Auto)]
		public static extern IntPtr GetProcAddress(IntPtr Module, 
				IntPtr ProcName);

		[DllImport("kernel32", CharSet=CharSet.Ansi)]
		public static extern int GetPrivateProfileString(
			[MarshalAs(UnmanagedType.LPStr)] string section, 
			[MarshalAs(UnmanagedType.LPStr)] string key, 
			[MarshalAs(UnmanagedType.LPStr)] string lpDefault, 
			[MarshalAs(UnmanagedType.LPStr), Out()] StringBuilder lpReturnedString, 
			int nSize, 
			[MarshalAs(UnmanagedType.LPStr)] string lpFileName
		);

		[DllImport("kernel32", CharSet=CharSet.Ansi)]
		public static extern bool WritePrivateProfileString
			([MarshalAs(UnmanagedType.LPStr)]string lpAppName, 
			[MarshalAs(UnmanagedType.LPStr)]string lpKeyName, 
			[MarshalAs(UnmanagedType.LPStr)]string lpString, 
			[MarshalAs(UnmanagedType.LPStr)]string lpFileName);
		
		[DllImport("user32", CharSet=CharSet.Auto)]
		static public extern IntPtr FindWindowEx(IntPtr parentWindow, IntPtr previousChildWindow, string className, string windowTitle);
	} // Win32
} // iPodNet.Winamp
