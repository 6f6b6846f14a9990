namespace iPodNet.Winamp {
	using System;
	using System.Runtime.InteropServices;
	using System.Text;

	/// <summary>
	/// Calls the exports of a Winamp input plugin by the path of its library.
	/// </summary>
	internal abstract class EntryPoint {
		/// <summary>
		/// Loads the plugin and returns the pointer to its native module structure.
		/// </summary>
		public static IntPtr CallGetInfo(string dll) {
			IntPtr proc = Win32.GetProcAddress(Win32.LoadLibrary(dll), "winampGetInModule2");
			if(proc == IntPtr.Zero)
				throw new EntryPointNotFoundException("winampGetInModule2 not found in " + dll);
			return ((GetInModulePtr)Marshal.GetDelegateForFunctionPointer(proc, typeof(GetInModulePtr)))();
		}

		/// <summary>
		/// Calls the plugin's GetFileInfo, wide when its version carries the Unicode flag.
		/// </summary>
		public static void CallGetFileInfo(string dll, string file, StringBuilder title, out int length) {
			In_Module mod = (In_Module)Marshal.PtrToStructure(CallGetInfo(dll), typeof(In_Module));
			if((mod.version & Constants.IN_UNICODE) == Constants.IN_UNICODE)
				((UnicodeDelegates.GetFileInfo)Marshal.GetDelegateForFunctionPointer(mod.GetFileInfo, typeof(UnicodeDelegates.GetFileInfo)))(file, title, out length);
			else
				((AnsiDelegates.GetFileInfo)Marshal.GetDelegateForFunctionPointer(mod.GetFileInfo, typeof(AnsiDelegates.GetFileInfo)))(file, title, out length);
		}
	} // EntryPoint
} // iPodNet.Winamp
