namespace iPodNet.Winamp {
	internal abstract class Constants {
		
		//In_Mod/in2.h
		public const int IN_VER_UNI = 0x0F000100;
		/// <summary>
		/// Versions at or above this value also get Unicode variants in Plugin.AnsiVersions.
		/// </summary>
		public const int IN_VER = 0x100;
		/// <summary>
		/// Used to query whether the UNICODE flag is set or not
		/// </summary>
		public const int IN_UNICODE = 0x0F000000;
		/// <summary>
		/// Size of the buffer given to a plugin for a title; Plugin.GetFileInfo checks results
		/// against it.
		/// </summary>
		public const int GETFILEINFO_TITLE_LENGTH = 2048;
	}
}
