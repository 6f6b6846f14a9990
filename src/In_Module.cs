namespace iPodNet.Winamp {
	using System;
	using System.Runtime.InteropServices;

	/// <summary>
	/// The fixed size of 152 bytes must match the native module structure; adding or reordering
	/// fields breaks the marshalling.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Size = 152)]
	internal class In_Module {
		public delegate void VoidIntPtrdelegate(IntPtr hwndParent);
		public delegate void VoidVoiddelegate();
		public delegate int IntVoiddelegate();
		public delegate void VoidIntdelegate(int value);
		public delegate int IntIntdelegate(int value);
		public delegate void EQSetdelegate(int on, [MarshalAs(UnmanagedType.LPArray, SizeConst=10)] byte[] data, int preamp);
		/// <summary>
		/// Plugin.AnsiVersions reads this value to decide which version strings and Unicode
		/// variants apply.
		/// </summary>
		public int version;
		[MarshalAs(UnmanagedType.LPStr)]
		public string description;
		public IntPtr hMainWindow;						// global to main window (fill in at init)
		public IntPtr hDllInstance;						// global - fill in at init (software\winamp\in_PLUGIN)
		[MarshalAs(UnmanagedType.LPStr)]
		public string FileExtensions;					// "EXT\0Description\0EXT\0Description\0" etc. (advanced formats can put a header here)
		public int is_seekable;							// is this stream seekable?
		public int UsesOutputPlug;						// uses output plugin system (see system/out.h)
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidIntPtrdelegate Config;				// configuration dialog
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidIntPtrdelegate About;				// about dialog
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidVoiddelegate Init;					// called at program init
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidVoiddelegate Quit;					// called at program quit
		/// <summary>
		/// Kept as a raw pointer because the delegate type depends on whether the plugin is ANSI or
		/// Unicode.
		/// </summary>
		public IntPtr GetFileInfo;						// called to get title and length
		public IntPtr InfoBox;							// called to show synched infobox or none if NULL
		public IntPtr IsOurFile;						// called before extension checks, to allow detection of mms://, etc
												// standard pause implementation
		public IntPtr Play;								// called to play a stream
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidVoiddelegate Pause;					// called to pause stream
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidVoiddelegate UnPause;				// called to unpause stream
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public IntVoiddelegate IsPaused;				// returns 1 if stream is paused
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidVoiddelegate Stop;					// called to stop stream
												// time stuff
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public IntVoiddelegate GetLength;				// returns length of playing track
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public IntVoiddelegate GetOutputTime;			// returns current output time (in milliseconds) (usually returns outMod->GetOutputTime()
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public IntIntdelegate SetOutputTime;			// seeks to point in stream (in milliseconds)
												// volume stuff
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidIntdelegate SetVolume;				// from 0 to 255.. usually just call outMod->SetVolume
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public VoidIntdelegate SetPan;					// from -127 to 127.. usually just call outMod->SetPan
												// in-window builtin vis stuff (SAVSA == 'Spectrum Analyzer Vertical Single bar Analyzer' :)
		public IntPtr SAVSAInit;						// call once in Play (maxlatency is latency from GetOutputTime() that you need to call SAAdd()/VSAAdd())
		public IntPtr SAVSADeInit;						// call in Stop

		public IntPtr SAAddPCMData;						// call this in your audio thread to feed 
		public IntPtr SAGetMode;						// gets analyzer type (last desired mode), and specs.. pass either/both to fill in if you want
														// change const char * to char * if you're using VC <= 5
		public IntPtr SAAdd;							// you use this one if you are using SAAddPCMData(unsigned char *data, int channels, int bitsps, int timestamp);

		public IntPtr VSAAddPCMData;					// or you can call VSAAddPCMData() yourself
		public IntPtr VSAGetMode;						// as many specs as you like NULL to ignore
														// change const char * to char * if you're using VC <= 5
		public IntPtr VSAAdd;							// or you can use
		public IntPtr VSASetInfo;						// call to update specinfo (for instance, if the user change the analyzer settings,
														// or the audio type has changed)
														// e.g when dsp_isactive() returns 0, or when you're opening a new file.
		public IntPtr dsp_isactive;						// returns 1 if active
		public IntPtr dsp_dosamples;					// returns number of samples to output. This can only be used when the
														// plug-in is the final stage (i.e. no more plug-ins following it).
														// The value returned corresponds to the number of samples that
														// are at the address specified (sample_buffer)
		[MarshalAs(UnmanagedType.FunctionPtr)]
		public EQSetdelegate EQSet;
		/// <summary>
		/// The last two fields must stay in place to keep the layout aligned with the native
		/// structure.
		/// </summary>
		public IntPtr SetInfo;							// module info/credits
		public IntPtr outMod;							// output plugin associated with this plugin
	} // In_Module

	/// <summary>
	/// Export that returns a pointer to the plugin's native module struct.
	/// </summary>
	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	delegate IntPtr GetInModulePtr();
} // iPodNet.Winamp
