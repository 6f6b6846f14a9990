/*
 * Loads Winamp-style input plugin DLLs from a folder and uses their exported functions to read and
 * write tags and technical details of audio files. InitPlugins probes each "in_*.dll": it loads
 * the DLL, reads its In_Module structure, records its extension list and whether it has wide
 * exports, then unloads it. InitFileInfo then picks the first plugin whose list holds a file's
 * extension, reloads it and keeps it with that file as the current pair. It keeps that pair loaded
 * until a file with another extension arrives. The Get, Set, Write and batch methods all need that
 * pair and throw InvalidOperationException without it. ClosePlugins, which Dispose and the
 * finalizer call, quits and unloads the current plugin and drops the list.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.InteropServices;

namespace iPodNet.Winamp.Metadata
{
    /// <summary>
    /// Member order matters: SetFileInfo rejects Length and every member after it, so only the tag
    /// members can be written. Each name, lowercased, becomes the key passed to the plugin, except
    /// SampleRate, which is sent as "srate".
    /// </summary>
    public enum MetaDataType
    {
        None,
        Artist,
        Album,
        Track,
        Title,
        Year,
        Comment,
        Genre,
        /// <summary>
        /// First read-only member; SetFileInfo rejects any value greater than or equal to this one.
        /// </summary>
        Length,
        Bitrate,
        SampleRate,
        Stereo,
        VBR
    }
    public class WinampMetadata:IDisposable
    {
        /// <summary>
        /// Per-plugin record kept in the plugin list. After probing, hDll is zero and InModule
        /// null; both are filled again only while InitFileInfo holds the plugin as current.
        /// </summary>
        class PluginInfo
        {
            /// <summary>
            /// Bare file name; InitFileInfo joins it with dirPlugins to load the DLL again.
            /// </summary>
            public string FileName;
            /// <summary>
            /// Semicolon-separated list taken from the plugin's FileExtensions and lowercased, e.g.
            /// "mp3;mp2".
            /// </summary>
            public string Extensions;
            /// <summary>
            /// True when the In_Module version equals IN_VER_UNI; chooses the wide or ANSI
            /// delegates for GetFileTitle and InfoBox.
            /// </summary>
            public bool IsUnicode;
            /// <summary>
            /// True when the DLL exports winampGetExtendedFileInfoW; chooses the "W" exports for
            /// all tag reads and writes.
            /// </summary>
            public bool IsTagUnicode;
            public IntPtr hDll;
            public In_Module InModule;
            /// <summary>
            /// True only when this class loaded the DLL through LoadLibrary, so FreeLibrary is
            /// called only on modules it loaded itself.
            /// </summary>
            public bool FreeLib;
        }
        /// <summary>
        /// Set only after InitPlugins succeeds; InitFileInfo rebuilds plugin paths from it.
        /// </summary>
        DirectoryInfo dirPlugins;
        List<PluginInfo> plugins;
        IntPtr hWnd;
        /// <summary>
        /// All plugins' lists joined with ';', e.g. "mp3;mp2" and "ogg" give "mp3;mp2;ogg".
        /// </summary>
        string _Extensions;

        /// <summary>
        /// Plugin loaded and initialised by InitFileInfo; while it is non-null its DLL handle and
        /// In_Module copy are live.
        /// </summary>
        PluginInfo curPlugin;
        FileInfo curFile;
        /// <summary>
        /// Lowercased extension of the current file, with its dot, e.g. ".mp3"; InitFileInfo
        /// compares the next file's extension with it to reuse the loaded plugin.
        /// </summary>
        string curExtension;

        #region Dllimports
        /// <summary>
        /// GetModuleHandle returns the handle of a module already in the process without adding a
        /// reference, so this class has nothing to free for it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr GetModuleHandle(string lpModuleName);
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr LoadLibrary(string lpModuleName);
        [DllImport("kernel32.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi)]
        static extern bool FreeLibrary(IntPtr hModule);
        /// <summary>
        /// Export names are narrow strings, so the exactly-spelled ANSI entry point is imported.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, ExactSpelling = true, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Winapi)]
        static extern IntPtr GetProcAddress(IntPtr hModule, string procName);
        #endregion

        public WinampMetadata()
        { }

        /// <summary>
        /// Zero before InitPlugins and after ClosePlugins, since both leave the list null.
        /// </summary>
        public Int32 PluginCount
        {
            get
            {
                if (plugins == null)
                    return 0;
                return plugins.Count;
            }
        }
        /// <summary>
        /// Null whenever no plugin is loaded, even if _Extensions was built earlier.
        /// </summary>
        public String Extensions
        {
            get
            {
                if (PluginCount == 0)
                    return null;
                return _Extensions;
            }
        }

        #region InitPlugins, ClosePlugins
        /// <summary>
        /// Can be called repeatedly; it leaves dirPlugins and hWnd as they were.
        /// </summary>
        public void ClosePlugins()
        {
            unloadCurrentPlugin();

            curFile = null;

            plugins = null;
            _Extensions = null;
        }

        /// <summary>
        /// A null or empty path throws before a DirectoryInfo is built.
        /// </summary>
        public Boolean InitPlugins(String path, IntPtr hWndOwner)
        {
            if (String.IsNullOrEmpty(path))
                throw new DirectoryNotFoundException();
            return InitPlugins(new DirectoryInfo(path), hWndOwner);
        }
        /// <summary>
        /// Clears any earlier state first, so calling it again starts from an empty list. It
        /// returns true or throws, never false.
        /// </summary>
        public Boolean InitPlugins(DirectoryInfo dir, IntPtr hWndOwner)
        {
            ClosePlugins();

            hWnd = hWndOwner;
            if ((dir == null) || (!dir.Exists))
                throw new DirectoryNotFoundException();

            FileInfo[] files = dir.GetFiles("in_*.dll");
            plugins = new List<PluginInfo>(files.Length);
            PluginInfo plugin;
            foreach (FileInfo f in files)
            {
                plugin = getPluginInfo(f);
                if (plugin != null)
                {
                    plugins.Add(plugin);
                    if (!String.IsNullOrEmpty(plugin.Extensions))
                    {
                        // Adds ';' only when text is already present; appending null to a string
                        // adds nothing, so the first list goes in without a separator.
                        _Extensions += _Extensions != null ? ";" : null;
                        _Extensions += plugin.Extensions;
                    }
                }
            }
            // An empty result is an error: state is cleared again so PluginCount stays zero.
            if (plugins.Count == 0)
            {
                ClosePlugins();
                throw new InvalidOperationException(String.Format("No valid input plugins ('in_*.dll') found in folder:\r\n{0}", dir.FullName));
            }
            // Assigned only after at least one plugin was accepted.
            dirPlugins = dir;

            return true;
        }

        /// <summary>
        /// Probes one DLL and returns null when it cannot be loaded, exports neither form of
        /// winampGetExtendedFileInfo, or lacks winampGetInModule2. The In_Module is copied out of
        /// native memory before Init and copied again afterward, because PtrToStructure takes a
        /// snapshot and fields Init writes would not show in the first copy.
        /// </summary>
        PluginInfo getPluginInfo(FileInfo file)
        {
            PluginInfo plugin = new PluginInfo();

            // Reuses a module already in the process; only when none is found is it loaded and
            // marked for freeing.
            plugin.hDll = GetModuleHandle(file.FullName);
            if (plugin.hDll == IntPtr.Zero)
            {
                plugin.FreeLib = true;
                plugin.hDll = LoadLibrary(file.FullName);
            }
            if (plugin.hDll != IntPtr.Zero)
            {
                // The wide export wins; the ANSI one is checked only when the wide one is missing.
                if (IntPtr.Zero != GetProcAddress(plugin.hDll, "winampGetExtendedFileInfoW"))
                    plugin.IsTagUnicode = true;
                else if (IntPtr.Zero == GetProcAddress(plugin.hDll, "winampGetExtendedFileInfo"))
                {
                    if (plugin.FreeLib)
                        FreeLibrary(plugin.hDll);
                    return null;
                }
                IntPtr proc = GetProcAddress(plugin.hDll, "winampGetInModule2");
                if (proc == IntPtr.Zero)
                {
                    if (plugin.FreeLib)
                        FreeLibrary(plugin.hDll);
                    return null;
                }
                // Turns the exported function pointer into a callable delegate that returns a
                // pointer to the plugin's In_Module.
                GetInModulePtr PGetInModule = (GetInModulePtr)Marshal.GetDelegateForFunctionPointer(proc, typeof(GetInModulePtr));
                IntPtr pInModule = PGetInModule();
                plugin.InModule = (In_Module)Marshal.PtrToStructure(pInModule, typeof(In_Module));
                plugin.IsUnicode = plugin.InModule.version == Constants.IN_VER_UNI;

                // Plugins whose description starts with "Nullsoft FLAC" get no Init or Quit calls
                // here or anywhere else in the class.
                if (!plugin.InModule.description.StartsWith("Nullsoft FLAC"))
                    plugin.InModule.Init();

                // Second snapshot, taken after Init, so FileExtensions reflects what the plugin
                // holds now.
                plugin.InModule = (In_Module)Marshal.PtrToStructure(pInModule, typeof(In_Module));
                // Lowercased so the match in InitFileInfo, which lowercases the file's extension,
                // ignores case.
                plugin.Extensions = plugin.InModule.FileExtensions.ToLower();

                plugin.FileName = file.Name;

                //close library
                if (!plugin.InModule.description.StartsWith("Nullsoft FLAC"))
                    plugin.InModule.Quit();
                // The probe ends by unloading the DLL; the record keeps only names and flags until
                // InitFileInfo loads it again.
                if (plugin.FreeLib)
                    FreeLibrary(plugin.hDll);
                plugin.InModule = null;
                plugin.hDll = IntPtr.Zero;

                return plugin;
            }
            return null;
        }
        #endregion

        //use current input plugin to retrive title
        void unloadCurrentPlugin()
        {
            // Quits the plugin that InitFileInfo initialised, frees only libraries this class
            // loaded, and clears the cached extension so the next file triggers a new plugin lookup.
            if (curPlugin != null)
            {
                // InModule is checked before use, since a record holding only names and flags has
                // none.
                if ((curPlugin.InModule != null) && !curPlugin.InModule.description.StartsWith("Nullsoft FLAC"))
                    curPlugin.InModule.Quit();
                if ((curPlugin.FreeLib) && (curPlugin.hDll != IntPtr.Zero))
                    FreeLibrary(curPlugin.hDll);
                curPlugin = null;
            }
            // Cleared even when no plugin was current, so the next InitFileInfo cannot take the
            // reuse path.
            curExtension = null;
        }
        /// <summary>
        /// Needs loaded plugins and an existing file; otherwise it throws. curFile is cleared
        /// first, so a false result leaves no current file, and no current plugin either once the
        /// extension changed. It returns false when no plugin lists the extension or its DLL cannot
        /// be loaded.
        /// </summary>
        public Boolean InitFileInfo(FileInfo file)
        {
            curFile = null;
            if (PluginCount == 0)
                throw new InvalidOperationException();
            if (file == null)
                throw new ArgumentNullException();
            if (!file.Exists)
                throw new FileNotFoundException();

            if (curPlugin != null)
            {
                // Reuse path: after "a.mp3", a call with "b.MP3" also yields ".mp3", so the loaded
                // plugin stays and only the file changes.
                if (file.Extension.ToLower() == curExtension)
                {
                    curFile = file;
                    return true;
                }
                // A different extension first quits and unloads the old plugin.
                unloadCurrentPlugin();
            }

            // Compares the lowercased extension without its leading dot with each entry of each
            // plugin's list. The first plugin in load order that matches wins.
            Predicate<PluginInfo> match = delegate(PluginInfo target) {return Array.IndexOf(target.Extensions.Split(';'), file.Extension.TrimStart('.').ToLower()) >= 0;};
            PluginInfo plugin = plugins.Find(match);
            if (plugin != null)
            {
                // The DLL is loaded from the folder recorded by InitPlugins.
                String filePath = Path.Combine(dirPlugins.FullName, plugin.FileName);
                plugin.hDll = GetModuleHandle(filePath);
                if (plugin.hDll == IntPtr.Zero)
                {
                    plugin.FreeLib = true;
                    plugin.hDll = LoadLibrary(filePath);
                }
                if (plugin.hDll != IntPtr.Zero)
                {
                    // getPluginInfo accepted only DLLs that export this function.
                    IntPtr proc = GetProcAddress(plugin.hDll, "winampGetInModule2");
                    GetInModulePtr PGetInModule = (GetInModulePtr)Marshal.GetDelegateForFunctionPointer(proc, typeof(GetInModulePtr));
                    IntPtr pInModule = PGetInModule();
                    plugin.InModule = (In_Module)Marshal.PtrToStructure(pInModule, typeof(In_Module));
                    // Puts the module handle into the plugin's own structure and copies it back to
                    // native memory, so the plugin sees its instance handle before Init runs.
                    plugin.InModule.hDllInstance = plugin.hDll;
                    Marshal.StructureToPtr(plugin.InModule, pInModule, false);

                    if (!plugin.InModule.description.StartsWith("Nullsoft FLAC"))
                        plugin.InModule.Init();

                    // Snapshot after Init, as in getPluginInfo; the extension list is refreshed
                    // from it.
                    plugin.InModule = (In_Module)Marshal.PtrToStructure(pInModule, typeof(In_Module));
                    plugin.Extensions = plugin.InModule.FileExtensions.ToLower();

                    curPlugin = plugin;
                    curFile = file;
                    // Stored with its dot, unlike the match above, which trims it.
                    curExtension = file.Extension.ToLower();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Calls the plugin's In_Module GetFileInfo through the delegate matching IsUnicode. The
        /// plugin fills the title buffer and the length; the method returns true only when the
        /// length is positive, otherwise the title stays null.
        /// </summary>
        public Boolean GetFileTitle(out String title, out Int32 length)
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();

            title = null;
            length = 0;
            // Buffer capacity comes from GETFILEINFO_TITLE_LENGTH; the plugin writes into it in
            // place.
            StringBuilder sb = new StringBuilder(Constants.GETFILEINFO_TITLE_LENGTH);
            if (curPlugin.IsUnicode)
            {
                UnicodeDelegates.GetFileInfo GetFileInfo =
                    (UnicodeDelegates.GetFileInfo)Marshal.GetDelegateForFunctionPointer(curPlugin.InModule.GetFileInfo, typeof(UnicodeDelegates.GetFileInfo));
                GetFileInfo(curFile.FullName, sb, out length);
            }
            else
            {
                AnsiDelegates.GetFileInfo GetFileInfo =
                    (AnsiDelegates.GetFileInfo)Marshal.GetDelegateForFunctionPointer(curPlugin.InModule.GetFileInfo, typeof(AnsiDelegates.GetFileInfo));
                GetFileInfo(curFile.FullName, sb, out length);
            }

            if (length > 0)
            {
                title = sb.ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Sends the request to the wide or ANSI export according to IsTagUnicode; on failure the
        /// value is null.
        /// </summary>
        public Boolean GetFileInfo(MetaDataType dataType, out string value)
        {
            value = null;
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();
            if (curPlugin.IsTagUnicode)
                return getExtendedFileInfoW(dataType, out value);
            return getExtendedFileInfo(dataType, out value);
        }

        /// <summary>
        /// Values are passed to the plugin's set export; WriteFileInfo calls the separate write
        /// export, which these set calls do not invoke.
        /// </summary>
        public Boolean SetFileInfo(MetaDataType dataType, String value)
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();

            // Rejects Length, Bitrate, SampleRate, Stereo and VBR.
            if (dataType >= MetaDataType.Length)
                throw new ArgumentOutOfRangeException("dataType");
            if (curPlugin.IsTagUnicode)
                return setExtendedFileInfoW(dataType, value);
            return setExtendedFileInfo(dataType, value);
        }

        public Boolean WriteFileInfo()
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();
            return writeExtendedFileInfo();
        }

        /// <summary>
        /// Reads the seven text fields from Artist to Genre with one resolved export.
        /// </summary>
        public Boolean GetFileInfoBatch(out MetaData metaData)
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();
            return getExtendedFileInfoBatch(out metaData);
        }

        /// <summary>
        /// Reads the technical fields; success depends on Length alone.
        /// </summary>
        public Boolean GetFileInfoBatch2(out MetaData2 metaData)
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();
            return getExtendedFileInfoBatch2(out metaData);
        }

        /// <summary>
        /// Null fields in the batch are skipped rather than sent.
        /// </summary>
        public Boolean SetFileInfoBatch(MetaData metaData)
        {
            if ((curPlugin == null) || (curFile == null) || (!curFile.Exists))
                throw new InvalidOperationException();
            return setExtendedFileInfoBatch(metaData);
        }
        /// <summary>
        /// The export is resolved once and the delegate reused for every field. The &amp;&amp;
        /// chain stops at the first field that fails: that field is set to null by getBatchInfo,
        /// and fields after it keep their MetaData.Empty values.
        /// </summary>
        Boolean getExtendedFileInfoBatch(out MetaData metaData)
        {
            metaData = MetaData.Empty;
            // Picks "winampGetExtendedFileInfoW" for plugins with wide tags, otherwise the plain
            // name.
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampGetExtendedFileInfo" + (curPlugin.IsTagUnicode ? "W" : ""));
            if (proc == IntPtr.Zero)
                return false;

            Delegate delFunc;
            if (curPlugin.IsTagUnicode)
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfoW));
            else
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfo));

            if (getBatchInfo(delFunc, MetaDataType.Artist, out metaData.Artist) &&
                getBatchInfo(delFunc, MetaDataType.Album, out metaData.Album) &&
                getBatchInfo(delFunc, MetaDataType.Track, out metaData.Track) &&
                getBatchInfo(delFunc, MetaDataType.Title, out metaData.Title) &&
                getBatchInfo(delFunc, MetaDataType.Year, out metaData.Year) &&
                getBatchInfo(delFunc, MetaDataType.Comment, out metaData.Comment) &&
                getBatchInfo(delFunc, MetaDataType.Genre, out metaData.Genre))
                return true;
            return false;
        }

        Boolean getExtendedFileInfoBatch2(out MetaData2 metaData)
        {
            metaData = MetaData2.Empty;
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampGetExtendedFileInfo" + (curPlugin.IsTagUnicode?"W":""));
            if(proc == IntPtr.Zero)
                return false;

            Delegate delFunc;
            if (curPlugin.IsTagUnicode)
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfoW));
            else
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfo));

            // Only Length decides the result; the other four are read anyway, and any that fail
            // are left null.
            if (getBatchInfo(delFunc, MetaDataType.Length, out metaData.Length))
            {
                getBatchInfo(delFunc, MetaDataType.Bitrate, out metaData.Bitrate);
                getBatchInfo(delFunc, MetaDataType.SampleRate, out metaData.SampleRate);
                getBatchInfo(delFunc, MetaDataType.Stereo, out metaData.Stereo);
                getBatchInfo(delFunc, MetaDataType.VBR, out metaData.VBR);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stops at the first field the plugin rejects; fields sent before it have already reached
        /// the plugin.
        /// </summary>
        Boolean setExtendedFileInfoBatch(MetaData metaData)
        {
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampSetExtendedFileInfo" + (curPlugin.IsTagUnicode ? "W" : ""));
            if (proc == IntPtr.Zero)
                return false;

            Delegate delFunc;
            if (curPlugin.IsTagUnicode)
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampSetExtendedFileInfoW));
            else
                delFunc = Marshal.GetDelegateForFunctionPointer(proc, typeof(winampSetExtendedFileInfo));

            if (setBatchInfo(delFunc, MetaDataType.Artist, metaData.Artist) &&
                setBatchInfo(delFunc, MetaDataType.Album, metaData.Album) &&
                setBatchInfo(delFunc, MetaDataType.Track, metaData.Track) &&
                setBatchInfo(delFunc, MetaDataType.Title, metaData.Title) &&
                setBatchInfo(delFunc, MetaDataType.Year, metaData.Year) &&
                setBatchInfo(delFunc, MetaDataType.Comment, metaData.Comment) &&
                setBatchInfo(delFunc, MetaDataType.Genre, metaData.Genre))
                return true;
            return false;
        }

        /// <summary>
        /// Fills a buffer sized by capacity() and passes that size as retlen. A nonzero result
        /// counts as success. A zero result with an empty buffer also counts as success, returning
        /// "", for wide-tag plugins whose description starts with "Nullsoft Vorbis".
        /// </summary>
        Boolean getBatchInfo(Delegate delFunc, MetaDataType dataType, out String value)
        {
            StringBuilder sb = new StringBuilder(capacity(dataType));
            Int32 res;
            if (curPlugin.IsTagUnicode)
                res = ((winampGetExtendedFileInfoW)delFunc)(curFile.FullName, metaDataString(dataType), sb, sb.Capacity);
            else
                res = ((winampGetExtendedFileInfo)delFunc)(curFile.FullName, metaDataString(dataType), sb, sb.Capacity);
            if (res != 0)
            {
                value = sb.ToString();
                return true;
            }
            else if ((sb.Length == 0) && (curPlugin.IsTagUnicode) && (curPlugin.InModule.description.StartsWith("Nullsoft Vorbis")))
            {
                value = sb.ToString();
                return true;
            }

            value = null;
            return false;
        }

        /// <summary>
        /// A null value means leave the field alone: true is returned and the plugin is not called.
        /// Otherwise success needs a return of exactly 1.
        /// </summary>
        Boolean setBatchInfo(Delegate delFunc, MetaDataType dataType, String value)
        {
            if (value != null)
            {
                if (curPlugin.IsTagUnicode)
                    return 1 == ((winampSetExtendedFileInfoW)delFunc)(curFile.FullName, metaDataString(dataType), value);
                return 1 == ((winampSetExtendedFileInfo)delFunc)(curFile.FullName, metaDataString(dataType), value);
            }
            return true;
        }

        Boolean getExtendedFileInfo(MetaDataType dataType, out String value)
        {
            // The ANSI export; GetFileInfo takes the wide one for plugins flagged for wide tags.
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampGetExtendedFileInfo");
            // The export is looked up on every call, so a plugin without it yields false with a
            // null value.
            if (proc != IntPtr.Zero)
            {
                winampGetExtendedFileInfo GetExtendedFileInfo =
                    (winampGetExtendedFileInfo)Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfo));
                StringBuilder sb = new StringBuilder(capacity(dataType));
                Int32 res = GetExtendedFileInfo(curFile.FullName, metaDataString(dataType), sb, sb.Capacity);
                if (res != 0)
                {
                    value = sb.ToString();
                    return true;
                }
                else if ((sb.Length == 0) && (curPlugin.IsTagUnicode)&&(curPlugin.InModule.description.StartsWith("Nullsoft Vorbis")))
                {
                    value = sb.ToString();
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Same steps as the ANSI reader but through the wide export and delegate.
        /// </summary>
        Boolean getExtendedFileInfoW(MetaDataType dataType, out String value)
        {
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampGetExtendedFileInfoW");
            if (proc != IntPtr.Zero)
            {
                winampGetExtendedFileInfoW GetExtendedFileInfo =
                    (winampGetExtendedFileInfoW)Marshal.GetDelegateForFunctionPointer(proc, typeof(winampGetExtendedFileInfoW));
                StringBuilder sb = new StringBuilder(capacity(dataType));
                Int32 res = GetExtendedFileInfo(curFile.FullName, metaDataString(dataType), sb, sb.Capacity);
                if (res != 0)
                {
                    value = sb.ToString();
                    return true;
                }
                else if ((sb.Length == 0) && (curPlugin.IsTagUnicode)&&(curPlugin.InModule.description.StartsWith("Nullsoft Vorbis")))
                {
                    value = sb.ToString();
                    return true;
                }
            }
            value = null;
            return false;
        }

        /// <summary>
        /// Unlike the batch path, a null value is sent as an empty string instead of being skipped.
        /// </summary>
        Boolean setExtendedFileInfo(MetaDataType dataType, String value)
        {
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampSetExtendedFileInfo");
            if (proc != IntPtr.Zero)
            {
                winampSetExtendedFileInfo SetExtendedFileInfo =
                    (winampSetExtendedFileInfo)Marshal.GetDelegateForFunctionPointer(proc, typeof(winampSetExtendedFileInfo));
                return 1 == SetExtendedFileInfo(curFile.FullName, metaDataString(dataType), value ?? String.Empty);
            }
            return false;
        }

        /// <summary>
        /// Wide counterpart of setExtendedFileInfo; success needs a return of exactly 1.
        /// </summary>
        Boolean setExtendedFileInfoW(MetaDataType dataType, String value)
        {
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampSetExtendedFileInfoW");
            if (proc != IntPtr.Zero)
            {
                winampSetExtendedFileInfoW SetExtendedFileInfo =
                    (winampSetExtendedFileInfoW)Marshal.GetDelegateForFunctionPointer(proc, typeof(winampSetExtendedFileInfoW));
                return 1 == SetExtendedFileInfo(curFile.FullName, metaDataString(dataType), value ?? String.Empty);
            }
            return false;
        }

        /// <summary>
        /// The write export takes no file name; the plugin works from its own state.
        /// </summary>
        Boolean writeExtendedFileInfo()
        {
            IntPtr proc = GetProcAddress(curPlugin.hDll, "winampWriteExtendedFileInfo");
            if (proc != IntPtr.Zero)
            {
                winampWriteExtendedFileInfo WriteExtendedFileInfo =
                    (winampWriteExtendedFileInfo)Marshal.GetDelegateForFunctionPointer(proc, typeof(winampWriteExtendedFileInfo));
                return 1 == WriteExtendedFileInfo();
            }
            return false;
        }

        /// <summary>
        /// Key names come from the enum: Artist gives "artist", VBR gives "vbr", and SampleRate
        /// alone is replaced by "srate".
        /// </summary>
        String metaDataString(MetaDataType dataType)
        {
            if (dataType == MetaDataType.SampleRate)
                return "srate";
            return Enum.GetName(typeof(MetaDataType), dataType).ToLower();
        }

        /// <summary>
        /// Comment gets a 2048-character buffer; every other field gets 260.
        /// </summary>
        Int32 capacity(MetaDataType dataType)
        {
            if (dataType == MetaDataType.Comment)
                return 2048;
            return 260;
        }

        /// <summary>
        /// Does nothing when there is no current file or plugin, or the file no longer exists.
        /// </summary>
        public void InfoBox(IntPtr hWnd)
        {
            if ((curFile != null) && (curFile.Exists) && (curPlugin != null) && (curPlugin.InModule != null))
            {
                if (curPlugin.IsUnicode)
                {
                    UnicodeDelegates.InfoBox InfoBox =
                        (UnicodeDelegates.InfoBox)Marshal.GetDelegateForFunctionPointer(curPlugin.InModule.InfoBox, typeof(UnicodeDelegates.InfoBox));
                    InfoBox(curFile.FullName, hWnd);
                }
                else
                {
                    AnsiDelegates.InfoBox InfoBox =
                        (AnsiDelegates.InfoBox)Marshal.GetDelegateForFunctionPointer(curPlugin.InModule.InfoBox, typeof(AnsiDelegates.InfoBox));
                    InfoBox(curFile.FullName, hWnd);
                }
            }
        }

        /// <summary>
        /// Does nothing unless a plugin is current; it calls the plugin's Config with the given
        /// window.
        /// </summary>
        public void ConfigPlugin(IntPtr hWnd)
        {
            if ((curPlugin != null) && (curPlugin.InModule != null))
            {
                curPlugin.InModule.Config(hWnd);
            }
        }

        /// <summary>
        /// Same guard as ConfigPlugin, then calls the plugin's About.
        /// </summary>
        public void AboutPlugin(IntPtr hWnd)
        {
            if ((curPlugin != null) && (curPlugin.InModule != null))
            {
                curPlugin.InModule.About(hWnd);
            }
        }

        /// <summary>
        /// Runs ClosePlugins even when Dispose was never called, so a loaded plugin is still quit
        /// and freed.
        /// </summary>
        ~WinampMetadata()
        {
            Dispose(false);
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Both paths call ClosePlugins whatever disposing is, since the state it releases is
        /// native.
        /// </summary>
        protected virtual void Dispose(Boolean disposing)
        {
            ClosePlugins();
        }

        //metadata
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate Int32 winampGetExtendedFileInfo(String filename, String metadata, StringBuilder ret, Int32 retlen);
        /// <summary>
        /// File name and result are marshalled as UTF-16, but the key is forced to a narrow string,
        /// so keys such as "artist" reach even the wide export as ANSI.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate Int32 winampGetExtendedFileInfoW(String filename,[MarshalAs(UnmanagedType.LPStr)] String metadata, StringBuilder ret, Int32 retlen);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        delegate Int32 winampSetExtendedFileInfo(String filename, String metadata, String value);
        /// <summary>
        /// File name and value go as UTF-16; the key is again passed as a narrow string.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        delegate Int32 winampSetExtendedFileInfoW(String filename, [MarshalAs(UnmanagedType.LPStr)] String metadata, String value);

        /// <summary>
        /// No arguments: the plugin decides what to write from the earlier set calls it received.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate Int32 winampWriteExtendedFileInfo();
    }
}
