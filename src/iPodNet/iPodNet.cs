namespace iPodNet {
    using System;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.IO;
    using System.Reflection;
    using MosTech.TotalCommander;
    using global::iPodNet.Winamp;
    using global::iPodNet.Winamp.Metadata;
    using SharePodLib;
    using SharePodLib.Exceptions;

    #region Plugin
    /// <summary>
    /// Class that provides functions for using iPods in Total Commander.
    /// </summary>
    public class iPodNet : IPlugin {
        /// <summary>
        /// Defines whether a window is shown or not.
        /// </summary>
        private const int SW_SHOW = 5;
        /// <summary>
        /// Displays all the verbs in context menu, including new verbs that are 
        /// added by shell extensions. Note  that Windows 95 does not support the 
        /// context menu.
        /// </summary>
        private const uint SEE_MASK_INVOKEIDLIST = 0xC;
        /// <summary>
        /// Structure used to pass data to the <code>ShellExecuteEx</code> function.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SHELLEXECUTEINFO {
            /// <summary>
            /// Structure size. 
            /// </summary>
            public int cbSize;
            /// <summary>
            /// Flags that specify the content and validity of other members.
            /// </summary>
            public uint fMask;
            /// <summary>
            /// A handle to the parent window.
            /// </summary>
            public nint hwnd;
            /// <summary>
            /// String, referencing the verb to use with the file.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpVerb;
            /// <summary>
            /// File, DLL or Uniform Resource Locator (URL).
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpFile;
            /// <summary>
            /// Parameter, if the file is an executable.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpParameters;
            /// <summary>
            /// Working directory.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpDirectory;
            /// <summary>
            /// Specifies how the application should be displayed on startup.
            /// </summary>
            public int nShow;
            /// <summary>
            /// Used internally. 
            /// </summary>
            public nint hInstApp;
            /// <summary>
            /// Used internally. 
            /// </summary>
            public nint lpIDList;
            /// <summary>
            /// Pointer to the name to the IDList used to specify the object that 
            /// the verb is to be invoked on.
            /// </summary>
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpClass;
            /// <summary>
            /// Handle to the key for the file class.
            /// </summary>
            public nint hkeyClass;
            /// <summary>
            /// Specifies a keyboard equivalent that will launch the application.
            /// </summary>
            public uint dwHotKey;
            /// <summary>
            /// A handle to the application's icon.
            /// </summary>
            public nint hIcon;
            public nint hProcess;
        }
        /// <summary>
        /// Used to launch an application (or another document) by specifying the 
        /// name or the file association.
        /// </summary>
        /// <param name="lpExecInfo">A pointer to a SHELLEXECUTEINFO structure that
        /// contains and receives information about the application being executed.
        /// </param>
        /// <returns>True if successful; otherwise false.</returns>
        [DllImport("shell32.dll", EntryPoint = "ShellExecuteEx", CharSet = CharSet.Auto)]
        static extern bool ShellExecuteEx(
            ref SHELLEXECUTEINFO lpExecInfo);

        /// <summary>
        /// The connected iPod.
        /// </summary>
        IPod iPod;
        /// <summary>
        /// Number of the Track, that has to be returned.
        /// </summary>
        int returnIndex;
        /// <summary>
        /// Stored name to reduce calls of the <see cref="PluginName"/> method.
        /// </summary>
        string iPodName;
        /// <summary>
        /// String with wich the ID3 tags should be build
        /// </summary>
        string id3FmtString;

        /// <summary>
        /// Determines the name of the plugin.
        /// </summary>
        /// <returns>Name of the plugin.</returns>
        public string PluginName() {
            // The first call reads the ini file and connects; later calls return the cached name,
            // so a player plugged in afterwards is not seen until the plugin is reloaded.
            if (iPodName == null) {
                //read ini
                string iniFile = Path.Combine(
                    Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),
                    "iPodNet.ini");
                // Placeholder {0} is always "dummy"; {1} to {7} are artist, title, album, year,
                // comment, genre and track number, and {8} is the file extension. With the
                // default, "Artist" and "Title" on an mp3 give "Artist - Title.mp3".
                id3FmtString = GetIniFileString(iniFile, "Settings", "ID3Format", "{1} - {2}.{8}");
                
                
                // Any failure leaves iPod null, and the later methods that check it show an empty
                // listing instead of throwing.
                try {
                    // The licence must be set before the player is looked up.
                    global::SharePodLib.SharePodLib.SetLicence(
                        GetIniFileString(iniFile, "Settings", "LicenseName", "dummy"),
                        GetIniFileString(iniFile, "Settings", "LicenseKey", "dummy"));
                    iPod = IPod.GetConnectedIPod();
                    DriveInfo driveInfo = new DriveInfo(iPod.FileSystem.DriveLetter);
                    // A read-only player is marked with " (ro)" so the user can see that uploads
                    // and deletes will fail.
                    if(iPod.IsWritable)
                        iPodName = driveInfo.VolumeLabel;
                    else
                        iPodName = driveInfo.VolumeLabel + " (ro)";
                }
                catch (IPodNotFoundException ex) {
                    ErrorDialog.Show(ex);
                    iPod = null;
                    iPodName = "No iPod";
                }
                catch(Exception ex) {
                    ErrorDialog.Show(ex);
                    iPod = null;
                    iPodName = "Invalid iPod";
                }
            }
            return iPodName;
        }

        /// <summary>
        /// The function can display information in the status bar of Total 
        /// Commander. The description of each file operation can be used to display
        /// information about the file that is currently transferred.
        /// </summary>
        /// <remarks>
        /// Save the iPod's database, when a function finished.
        /// </remarks>
        /// <param name="remoteDir">The complete path of the source folder on the 
        /// iPod.</param>
        /// <param name="infoStatus">Status of the operation.</param>
        /// <param name="infoOperation">Operation type</param>
        public void StatusInfo(string remoteDir, Status infoStatus, StatusOp infoOperation) {
            // Changes are written to the player database once, at the end of a delete, upload or
            // download (a move removes tracks) of one or more files, not after each file.
            if(infoStatus==Status.FS_STATUS_END && iPod!=null) {
                if(infoOperation == StatusOp.FS_STATUS_OP_DELETE || infoOperation == StatusOp.FS_STATUS_OP_PUT_MULTI
                    || infoOperation == StatusOp.FS_STATUS_OP_PUT_SINGLE || infoOperation == StatusOp.FS_STATUS_OP_GET_SINGLE
                    || infoOperation == StatusOp.FS_STATUS_OP_GET_MULTI) {
                    if (iPod.IsWritable)
                        iPod.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Reads the first track and returns information about it.
        /// </summary>
        /// <param name="searchIndex">Number of the plugin search handle.</param>
        /// <param name="path">Complete path of the source folder on the iPod.
        /// </param>
        /// <returns>Information about the file or null if there are no tracks.
        /// </returns>
        public FindFileInfo FindFirst(int searchIndex, string path) {
            // A new listing always starts from the first track.
            returnIndex = 0;
            if (iPod != null)
                return GetNextTrack();
            else
                return null;
        }
        
        /// <summary>
        /// Reads the next track, when the first track wasn't the last one.
        /// </summary>
        /// <param name="searchIndex">Number of the plugin search handle.</param>
        /// <returns>Information about the file or null if there are no more tracks.
        /// </returns>
        public FindFileInfo FindNext(int searchIndex) {
            return GetNextTrack();
        }

        /// <summary>
        /// Called when directory listing is finished.
        /// </summary>
        /// <param name="searchIndex">Number of the plugin search handle.</param>
        /// <returns>Allways zero.</returns>
        public int FindClose(int searchIndex) {
            return 0;
        }

        /// <summary>
        /// Creates a directory.
        /// </summary>
        /// <param name="dir">Path of the directory, which should be created on the 
        /// iPod.</param>
        /// <returns>Allways false.</returns>
        public bool CreateDirectory(string dir) {
            return false;
        }

        /// <summary>
        /// Removed a directory.
        /// </summary>
        /// <param name="dirName">Path of the directory, which should be removed from 
        /// the iPod.</param>
        /// <returns>Allways false.</returns>
        public bool RemoveDirectory(string dirName) {
            return false;
        }

        /// <summary>
        /// Deletes a track from the iPod.
        /// </summary>
        /// <param name="fileName">ID3 tag, that matches the file.</param>
        /// <returns>True if deleting was successful; otherwise false.</returns>
        public bool DeleteFile(string fileName) {
            // The leading path separator is dropped so the name can be compared with the formatted
            // tag string.
            try { fileName = fileName.Substring(1); }
            catch (Exception) { return false; }
            if (iPod == null)
                return false;
            // Matching is by formatted name, so the first track whose tags produce the same string
            // is the one removed.
            foreach (global::SharePodLib.Parsers.iTunesDB.Track t in iPod.Tracks) {
                // The last part after a dot is used as the extension; a path with no dot gives the
                // whole path.
                string[] typeSplit = t.FilePath.Split('.');
                string mp3Id3 = string.Format(id3FmtString, "dummy", t.Artist,
                    t.Title, t.Album, t.Year, t.Comment, t.Genre, t.TrackNumber,
                    typeSplit[typeSplit.Length - 1]);
                // Returning straight after Remove keeps the enumeration from going on over a
                // changed collection.
                if (fileName == mp3Id3) {
                    try {
                        iPod.Tracks.Remove(t);
                        return true;
                    }
                    catch (Exception ex) {
                        ErrorDialog.Show(ex);
                        return false;
                    }
                }
            }
            return false;
        }
        public CopyOpResult RenameMoveFile(string oldName, string newName, bool Move, bool OverWrite) {
            return CopyOpResult.FS_FILE_NOTSUPPORTED;
        }

        /// <summary>
        /// Downloads a track from the iPod.
        /// </summary>
        /// <param name="remoteName">ID3 tag, that matches the file.</param>
        /// <param name="localName">Complete path of the file on the local PC.</param>
        /// <param name="copyFlags">Various options of Total Commander.</param>
        /// <returns>Status of the operation.</returns>
        public CopyOpResult GetFile(string remoteName, string localName, CopyFlags copyFlags) {
            // Catching here covers a null or empty name.
            try { remoteName = remoteName.Substring(1); }
            catch (Exception) { return CopyOpResult.FS_FILE_EXISTS; }
            if (iPod == null)
                return CopyOpResult.FS_FILE_NOTFOUND;
            foreach (global::SharePodLib.Parsers.iTunesDB.Track t in iPod.Tracks) {
                string[] typeSplit = t.FilePath.Split('.');
                string mp3Id3 = string.Format(id3FmtString, "dummy", t.Artist, t.Title,
                    t.Album, t.Year, t.Comment, t.Genre, t.TrackNumber,
                    typeSplit[typeSplit.Length - 1]);
                if (remoteName == mp3Id3) {
                    // The stored path begins with a separator, which is cut off so Path.Combine
                    // joins it under the drive instead of treating it as rooted.
                    try { remoteName = Path.Combine(iPod.FileSystem.DriveLetter, t.FilePath.Substring(1)); }
                    catch (Exception) { return CopyOpResult.FS_FILE_EXISTS; }

                    if (!File.Exists(remoteName))
                        return CopyOpResult.FS_FILE_NOTFOUND;
                    try {
                        File.Copy(remoteName, localName, (copyFlags & CopyFlags.FS_COPYFLAGS_OVERWRITE) != 0);
                        // For a move, the track is removed from the database only after the copy
                        // succeeded.
                        if ((copyFlags & CopyFlags.FS_COPYFLAGS_MOVE) != 0) {
                            if(iPod.Tracks.Remove(t))
                                return CopyOpResult.FS_FILE_OK;
                            else
                                return CopyOpResult.FS_FILE_READERROR;
                        }
                        else {
                            return CopyOpResult.FS_FILE_OK;
                        }
                    }
                    catch (NotSupportedException) { return CopyOpResult.FS_FILE_NOTSUPPORTED; }
                    catch (FileNotFoundException) { return CopyOpResult.FS_FILE_NOTFOUND; }
                    catch (DirectoryNotFoundException) { return CopyOpResult.FS_FILE_NOTFOUND; }
                    catch (Exception) { return CopyOpResult.FS_FILE_READERROR; }
                }
            }
            return CopyOpResult.FS_FILE_NOTFOUND;
        }

        /// <summary>
        /// Uploads a track to the iPod.
        /// </summary>
        /// <param name="localName">Complete path of the file on the local PC.</param>
        /// <param name="remoteName">ID3 tag, that matches the file.</param>
        /// <param name="copyFlags">Various options of Total Commander.</param>
        /// <returns>Status of the operation.</returns>
        public CopyOpResult PutFile(string localName, string remoteName,
            CopyFlags copyFlags) {
            // Uploads are refused when no player was found or it is opened read-only.
            if(iPod == null || !iPod.IsWritable)
                return CopyOpResult.FS_FILE_NOTSUPPORTED;
            WinampMetadata wm = new WinampMetadata();
            try {
                // The input plugins are loaded from the folder holding this assembly.
                wm.InitPlugins(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location),IntPtr.Zero);
            }catch(Exception ex) {
                ErrorDialog.Show(ex);
                return CopyOpResult.FS_FILE_READERROR;
            }
            bool gotMetaData = false;
            try {
                // Every failure path after this point must call ClosePlugins before returning.
                gotMetaData = wm.InitFileInfo(new System.IO.FileInfo(localName));        
            }catch(FileNotFoundException ex) {
                ErrorDialog.Show(ex);
                wm.ClosePlugins();
                return CopyOpResult.FS_FILE_NOTFOUND;
            }catch(Exception ex) {
                ErrorDialog.Show(ex);
                wm.ClosePlugins();
                return CopyOpResult.FS_FILE_READERROR;
            }
            NewTrack t = new NewTrack();
            if (gotMetaData) {
                MetaData m;
                wm.GetFileInfoBatch(out m);
                t.Title = m.Title;
                t.Album = m.Album;
                t.Artist = m.Artist;
                t.Genre = m.Genre;
                try {
                    // A track value that cannot be converted leaves the track number unset rather
                    // than failing the upload.
                    t.TrackNumber = Convert.ToUInt32(m.Track);
                }
                catch (Exception) { }
                t.Comments = m.Comment;
            } else {
                // With no tags read, the title is the requested name without its leading
                // separator.
                try { t.Title = remoteName.Substring(1); }
                catch (Exception) { wm.ClosePlugins(); return CopyOpResult.FS_FILE_READERROR; }
            }
            t.FilePath = localName;
            wm.ClosePlugins();
            try {
                iPod.Tracks.Add(t);
            }
            catch (Exception ex) {
                ErrorDialog.Show(ex);
                return CopyOpResult.FS_FILE_WRITEERROR;
            }

            // The local file is deleted for a move only after Add succeeded.
            if ((copyFlags & CopyFlags.FS_COPYFLAGS_MOVE) != 0) {
                try {
                    File.Delete(localName);
                    return CopyOpResult.FS_FILE_OK;
                }
                catch (NotSupportedException) { return CopyOpResult.FS_FILE_NOTSUPPORTED; }
                catch (FileNotFoundException) { return CopyOpResult.FS_FILE_NOTFOUND; }
                catch (DirectoryNotFoundException) { return CopyOpResult.FS_FILE_NOTFOUND; }
                catch (Exception) { return CopyOpResult.FS_FILE_READERROR; }
            }
            else {
                return CopyOpResult.FS_FILE_OK;
            }
        }
        /// <summary>
        /// Shell execution function
        /// </summary>
        /// <param name="remoteName">The complete path of the execution target</param>
        /// <param name="verbs">The verb to use.</param>
        /// <returns>The result of the operation.</returns>
        public ExecOpResult ExecuteFile(ref string remoteName, string verbs) {
            // Properties on the root opens the shell properties of the player drive itself.
            if (iPod!=null && (remoteName == "\\" && verbs == "properties")) {
                try {
                    if (Directory.Exists(iPod.FileSystem.DriveLetter))
                        ShowFileProperties(iPod.FileSystem.DriveLetter);
                    else
                        throw new DirectoryNotFoundException();
                } catch (Exception ex) {
                    ErrorDialog.Show(ex);
                }
                return ExecOpResult.FS_EXEC_OK;
            }

            try { remoteName= remoteName.Substring(1); }
            catch (Exception) { return ExecOpResult.FS_EXEC_ERROR; }
            if (iPod == null)
                return ExecOpResult.FS_EXEC_ERROR;
            foreach (global::SharePodLib.Parsers.iTunesDB.Track t in iPod.Tracks) {
                string[] typeSplit = t.FilePath.Split('.');
                string mp3Id3 = string.Format(id3FmtString, "dummy", t.Artist,
                    t.Title, t.Album, t.Year, t.Comment, t.Genre, t.TrackNumber,
                    typeSplit[typeSplit.Length - 1]);
                if (remoteName == mp3Id3) {
                    try {
                        remoteName = Path.Combine(iPod.FileSystem.DriveLetter, t.FilePath.Substring(1));
                    }
                    catch (Exception) { return ExecOpResult.FS_EXEC_OK; }

                    if (verbs == "open") {
                        try {
                            Process.Start(remoteName);
                        }
                        catch (Exception ex) {
                            ErrorDialog.Show(ex);
                        }
                        return ExecOpResult.FS_EXEC_OK;
                    }
                    else if (verbs == "properties") {
                        try {
                            if (File.Exists(remoteName))
                                ShowFileProperties(remoteName);
                            else
                                throw new FileNotFoundException();
                        }
                        catch (Exception ex) {
                            ErrorDialog.Show(ex);
                        }
                        return ExecOpResult.FS_EXEC_OK;
                    } 
                }            
            }
            return ExecOpResult.FS_EXEC_ERROR;
        }

        /// <summary>
        /// For some plugins configuration function may be useful.
        /// </summary>
        /// <returns>Returns false; There is no configuration method for this plugin.</returns>
        public bool ConfigurePlugin() { return false; }

        /// <summary>
        /// Allways returns false.
        /// </summary>
        /// <returns>Returns false.</returns>
        public bool SetAttributes(string remoteName, FileAttributes attr) { return false; } // Set file attributes (read only, hidden, system, ...)

        /// <summary>
        /// Returns false.
        /// </summary>
        /// <returns>False.</returns>
        public bool SetTime(string remoteName, DateTime creationTime,
            DateTime lastAccessTime, DateTime lastWriteTime) { return false; }
        public bool Disconnect(string disconnectRoot) { return false; }

        #region helpers
        /// <summary>
        /// Opens the shell properties dialog for the given path and returns hInstApp from the
        /// filled structure.
        /// </summary>
        private static int ShowFileProperties(string Filename) {
            SHELLEXECUTEINFO info = new SHELLEXECUTEINFO();
            // cbSize must hold the marshalled size of the structure or the shell call rejects it.
            info.cbSize = Marshal.SizeOf(info);
            info.lpVerb = "properties";
            info.lpFile = Filename;
            info.nShow = SW_SHOW;
            // This mask is needed for the "properties" verb to run through the context menu
            // handlers.
            info.fMask = SEE_MASK_INVOKEIDLIST;
            ShellExecuteEx(ref info);
            return (int)info.hInstApp;
        }
        /// <summary>
        /// Returns the track at returnIndex and advances it; null once every track has been listed.
        /// </summary>
        private FindFileInfo GetNextTrack() {
            if (returnIndex >= iPod.Tracks.Count) {
                return null;
            }
            string[] typeSplit = iPod.Tracks[returnIndex].FilePath.Split('.');
            string mp3Id3 = string.Format(id3FmtString, "dummy", iPod.Tracks[returnIndex].Artist,
                iPod.Tracks[returnIndex].Title, iPod.Tracks[returnIndex].Album, iPod.Tracks[returnIndex].Year,
                iPod.Tracks[returnIndex].Comment, iPod.Tracks[returnIndex].Genre, iPod.Tracks[returnIndex].TrackNumber,
                typeSplit[typeSplit.Length - 1]);

            FileAttributes attr;
            try {
                // File attributes come from the real file on the drive; if that fails the entry is
                // shown as a normal file.
                attr = File.GetAttributes(
                    Path.Combine(
                        iPod.FileSystem.DriveLetter,
                        iPod.Tracks[returnIndex].FilePath.Substring(1)));
            } catch (Exception) {
                attr = System.IO.FileAttributes.Normal;
            }
            FindFileInfo ret = new FindFileInfo(mp3Id3, attr);
            ret.Size = iPod.Tracks[returnIndex].FileSize.ByteCount;
            ret.CreationTime = iPod.Tracks[returnIndex].DateAdded.DateTime;
            ret.LastAccessTime = iPod.Tracks[returnIndex].DateLastModified.DateTime;
            ret.LastWriteTime = iPod.Tracks[returnIndex].DateAdded.DateTime;
            // The real file path on the player is kept as the alternate name.
            ret.AlternateFileName = iPod.Tracks[returnIndex].FilePath;
            returnIndex++;
            return ret;
        }
        
        #region ini files stuff

        /// <summary>
        /// Returns the specified key in an ini file as a string.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileStringW", ExactSpelling = true,
            CharSet = CharSet.Unicode, SetLastError = true, CallingConvention = CallingConvention.StdCall)]
        private static extern int GetPrivateProfileString(
            string section, string key, string deflocation,
            string buffer, int buffersize, string filename);

        private static string GetIniFileString(string iniFile, string category, 
                                                string key, string defaultValue) {
            // The buffer is 1024 characters, so longer values are cut off.
            string temp = new String(' ', 1024);
            GetPrivateProfileString(category, key, defaultValue, temp, 1024, iniFile);
            // Everything after the first null character is buffer padding and is dropped.
            return temp.Split('\0')[0];
        }
        #endregion
        #endregion
    }
    #endregion
}
