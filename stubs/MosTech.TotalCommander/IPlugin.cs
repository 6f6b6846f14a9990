// Stand-in for the plugin interface assembly of Total Commander's .NET plugin loader: the members
// that iPodNet implements, with the values of Total Commander's fsplugin.h.
namespace MosTech.TotalCommander {
	using System;
	using System.IO;

	/// <summary>
	/// A file-system plugin, as Total Commander calls it. Remote names start with a backslash.
	/// </summary>
	public interface IPlugin {
		string PluginName();
		void StatusInfo(string remoteDir, Status infoStatus, StatusOp infoOperation);
		FindFileInfo FindFirst(int searchIndex, string path);
		FindFileInfo FindNext(int searchIndex);
		int FindClose(int searchIndex);
		bool CreateDirectory(string dir);
		bool RemoveDirectory(string dirName);
		bool DeleteFile(string fileName);
		CopyOpResult RenameMoveFile(string oldName, string newName, bool Move, bool OverWrite);
		CopyOpResult GetFile(string remoteName, string localName, CopyFlags copyFlags);
		CopyOpResult PutFile(string localName, string remoteName, CopyFlags copyFlags);
		ExecOpResult ExecuteFile(ref string remoteName, string verbs);
		bool ConfigurePlugin();
		bool SetAttributes(string remoteName, FileAttributes attr);
		bool SetTime(string remoteName, DateTime creationTime, DateTime lastAccessTime, DateTime lastWriteTime);
		bool Disconnect(string disconnectRoot);
	}

	/// <summary>
	/// One entry of a directory listing.
	/// </summary>
	public class FindFileInfo {
		public string FileName;
		public FileAttributes Attributes;
		public long Size;
		public DateTime CreationTime;
		public DateTime LastAccessTime;
		public DateTime LastWriteTime;
		public string AlternateFileName;

		public FindFileInfo(string fileName, FileAttributes attributes) {
			FileName = fileName;
			Attributes = attributes;
		}
	}

	public enum CopyOpResult {
		FS_FILE_OK = 0,
		FS_FILE_EXISTS = 1,
		FS_FILE_NOTFOUND = 2,
		FS_FILE_READERROR = 3,
		FS_FILE_WRITEERROR = 4,
		FS_FILE_USERABORT = 5,
		FS_FILE_NOTSUPPORTED = 6,
		FS_FILE_EXISTSRESUMEALLOWED = 7
	}

	[Flags]
	public enum CopyFlags {
		None = 0,
		FS_COPYFLAGS_OVERWRITE = 1,
		FS_COPYFLAGS_RESUME = 2,
		FS_COPYFLAGS_MOVE = 4,
		FS_COPYFLAGS_EXISTS_SAMECASE = 8,
		FS_COPYFLAGS_EXISTS_DIFFERENTCASE = 16
	}

	public enum ExecOpResult {
		FS_EXEC_OK = 0,
		FS_EXEC_ERROR = 1,
		FS_EXEC_YOURSELF = -1,
		FS_EXEC_SYMLINK = -2
	}

	public enum Status {
		FS_STATUS_START = 0,
		FS_STATUS_END = 1
	}

	public enum StatusOp {
		FS_STATUS_OP_LIST = 1,
		FS_STATUS_OP_GET_SINGLE = 2,
		FS_STATUS_OP_GET_MULTI = 3,
		FS_STATUS_OP_PUT_SINGLE = 4,
		FS_STATUS_OP_PUT_MULTI = 5,
		FS_STATUS_OP_RENMOV_SINGLE = 6,
		FS_STATUS_OP_RENMOV_MULTI = 7,
		FS_STATUS_OP_DELETE = 8,
		FS_STATUS_OP_ATTRIB = 9,
		FS_STATUS_OP_MKDIR = 10,
		FS_STATUS_OP_EXEC = 11
	}
}
