/*
 * Wraps one input plugin DLL: it reads the plugin's In_Module header through
 * EntryPoint.CallGetInfo, derives the interface versions the plugin may support, and fetches
 * titles and lengths for files. Each header read loads the library, marshals the returned pointer
 * into an In_Module, then frees the library. The result is cached in inputModule, which both Info
 * and AnsiVersions write. GetFileInfo goes through EntryPoint by DLL name instead of using the
 * cached header.
 */
namespace iPodNet.Winamp.Metadata  {
	using System;
	using System.IO;
	using System.Runtime.InteropServices;
	using System.Text;
	using global::iPodNet.Winamp;  

	internal class Plugin {
		#region Properties
		public IntPtr Handle {
			get { return Win32.LoadLibrary(FullPath); }
		}

		/// <summary>
		/// Loads the header once; a header passed to the first constructor, or one read earlier by
		/// AnsiVersions, is returned without touching the DLL.
		/// </summary>
		public In_Module Info {
			get {
				if(FullPath == null)
					throw new Exception("CaonnectIpod the path for this object first.");
				if(inputModule != null)
					return inputModule;
				else {
					IntPtr ptr = Win32.LoadLibrary(FullPath);
					IntPtr module = EntryPoint.CallGetInfo(this.DllName);
					inputModule = (In_Module)Marshal.PtrToStructure(module, typeof(In_Module));
					Win32.FreeLibrary(ptr);
					return inputModule;
				}
			}
		}
		/// <summary>
		/// Concatenates the ANSI candidates and the single Unicode candidate; for a header version
		/// of 0x100 this yields 0x100 followed by 0x0F000100 three times.
		/// </summary>
		public int[] Versions {
			get {
				Version[] tempVersions = new Version[AnsiVersions.Length + UnicodeVersions.Length];
				AnsiVersions.CopyTo(tempVersions, 0);
				UnicodeVersions.CopyTo(tempVersions, AnsiVersions.Length);
				int[] ret = new int[tempVersions.Length];
				for(int i=0; i<tempVersions.Length; i++) {
					ret[i] = tempVersions[i].Value;
				}
				return ret;
			}
		}
		private Version[] AnsiVersions {
			get {
				if(versions==null) { 
					Version temp;
					IntPtr hDll = Win32.LoadLibrary(this.DllName);
					IntPtr ptr = EntryPoint.CallGetInfo(this.DllName);
					inputModule = (In_Module)Marshal.PtrToStructure(ptr, typeof(In_Module));
					Win32.FreeLibrary(hDll);
					int i = inputModule.version;
					switch(i) {
						case Constants.IN_VER:
							temp =  new Version(i);
							temp.VersionString =  "1.0";
							break;
						case 0x0000010a:
							temp =  new Version(i);
							temp.VersionString =  "1.1";
							break;
						case 0x101:
						case 0x0000010D:
							temp =  new Version(i);
							temp.VersionString = "2.0";
							break;
						case 0x0000010E:
							temp =  new Version(i);
							temp.VersionString =  "2.1";
							break;
						case 0x0000011:
							temp =  new Version(i);
							temp.VersionString =  "2.2";
							break;
						default:
							temp =  new Version(i);
							temp.VersionString =  "?";
							break;
					}
					// Headers at or above IN_VER also get two candidates with the IN_UNICODE bits
					// set, so 0x10a becomes 0x0F00010a; lower values such as 0x11 give a single
					// entry.
					if(i >= Constants.IN_VER)
						versions =  new Version[3]{temp, new Version(i|Constants.IN_UNICODE, "2.0?"), new Version(i | Constants.IN_UNICODE)};
					else
						versions =  new Version[1]{temp};
				}

				return versions;
			}
			set { versions=value; }
		}
		private Version[] UnicodeVersions {
			get {
				if(uniVersions == null)
					uniVersions = new Version[1]{new Version(Constants.IN_VER_UNI)};
				return uniVersions;
			}
			set { uniVersions = value; }
		}
		#endregion

		#region private
		Version[] versions;
		Version[] uniVersions;
		In_Module inputModule;
		string DllName;
		string Error;
		public string FullPath;
		#endregion

		#region Constructors
		public Plugin(In_Module mod, string dll) {
			inputModule = mod;
			this.DllName = dll;
		}

		public Plugin(string dll) {
			this.DllName = dll;
		}
		#endregion

		#region GetFileInfo
		/// <summary>
		/// Returns false with a null title when the plugin leaves the 2048-character buffer empty;
		/// throws if the file does not exist.
		/// </summary>
		public bool GetFileInfo(string path, out string title, out int length) {
			if(!File.Exists(path))	throw new Exception("File not found:\n"+path);
			StringBuilder s = new StringBuilder(Constants.GETFILEINFO_TITLE_LENGTH);
			EntryPoint.CallGetFileInfo(this.DllName, path, s, out length);
			title = s.ToString();
			// If too many chars were copied this will not happen
			if(title.Length > Constants.GETFILEINFO_TITLE_LENGTH) throw new InvalidOperationException("Memory corruption from plugin.");
			else if(title == "") {
				title = null;
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same lookup with the length in milliseconds discarded.
		/// </summary>
		public bool GetFileInfo(string path, out string title) {
			int length;
			return GetFileInfo(path, out title, out length);
		}
		#endregion
	} // Plugin
} // iPodNet.Winamp.Metadata
