/*
 * Drives the iPodNet plugin through IPlugin in Total Commander's order: PluginName first,
 * StatusInfo start and end around uploads, gets and deletes, and FindFirst, FindNext and FindClose
 * for a listing. NewIPod sets IPOD_DRIVE for the whole process, and each plugin created afterwards
 * opens that folder. A change becomes visible to a second instance only once the track list has
 * been saved. For that reason the tests often list through a new Plugin() to see what reached the
 * file. Listed names are built from the tags, while AlternateFileName carries the track's path
 * under the drive.
 */
namespace iPodNet.Tests {
	using System;
	using System.IO;
	using System.Linq;
	using MosTech.TotalCommander;
	using Xunit;
	using static Helpers;

	/// <summary>
	/// The plugin's jobs, called the way Total Commander calls them.
	/// </summary>
	public class PluginTests {
		[Fact]
		public void PluginName_NamesTheIPod_MarksReadOnly_AndRefusesUploadsThen() {
			string drive = NewIPod();
			IPlugin plugin = new global::iPodNet.iPodNet();
			// The plugin's name is the volume label of the drive that holds the iPod folder.
			Assert.Equal(new DriveInfo(drive).VolumeLabel, plugin.PluginName());
			Assert.Equal(CopyOpResult.FS_FILE_OK, Put(plugin, Mp3(TempDir(), "a.mp3", "Song", "Artist")));

			// A read-only track list makes the iPod not writable. A plugin created afterwards adds
			// " (ro)" to its name and refuses uploads with FS_FILE_NOTSUPPORTED.
			File.SetAttributes(Path.Combine(drive, "iPod_Control", "iTunes", "Tracks.tsv"), FileAttributes.ReadOnly);
			plugin = new global::iPodNet.iPodNet();
			Assert.Equal(new DriveInfo(drive).VolumeLabel + " (ro)", plugin.PluginName());
			Assert.Equal(CopyOpResult.FS_FILE_NOTSUPPORTED, Put(plugin, Mp3(TempDir(), "b.mp3", "Other", "Artist")));
			// Only the upload made before the list turned read-only is listed.
			Assert.Single(List(Plugin()));
		}

		[Fact]
		public void PluginName_WithoutIPod_ShowsTheErrorAndListsNothing() {
			// This folder has no iPod_Control/iTunes, so opening the iPod throws
			// IPodNotFoundException. ErrorDialog shows it with "iPodNet - " and the type name as
			// its caption.
			Environment.SetEnvironmentVariable("IPOD_DRIVE", TempDir());
			IPlugin plugin = new global::iPodNet.iPodNet();
			string name = null;
			Assert.Equal(new[] { "iPodNet - IPodNotFoundException" }, Dialogs(() => name = plugin.PluginName()));
			Assert.Equal("No iPod", name);
			// Without an iPod, every job answers with its failure value instead of throwing.
			Assert.Null(plugin.FindFirst(0, "\\"));
			string track = "\\a.mp3";
			Assert.Equal(CopyOpResult.FS_FILE_NOTSUPPORTED, plugin.PutFile(Mp3(TempDir(), "a.mp3", "Song"), track, CopyFlags.None));
			Assert.Equal(CopyOpResult.FS_FILE_NOTFOUND, plugin.GetFile(track, Path.Combine(TempDir(), "a.mp3"), CopyFlags.None));
			Assert.False(plugin.DeleteFile(track));
			Assert.Equal(ExecOpResult.FS_EXEC_ERROR, plugin.ExecuteFile(ref track, "open"));

			// A damaged track list makes an invalid iPod.
			File.WriteAllText(Path.Combine(NewIPod(), "iPod_Control", "iTunes", "Tracks.tsv"), "damaged\n");
			// The damaged line has a single field, so reading the list throws. The plugin shows
			// one dialog and names itself "Invalid iPod".
			plugin = new global::iPodNet.iPodNet();
			Assert.Single(Dialogs(() => name = plugin.PluginName()));
			Assert.Equal("Invalid iPod", name);
		}

		[Fact]
		public void FindFirst_ListsTheTracksNamedFromTheirTags() {
			string drive = NewIPod(), dir = TempDir();
			IPlugin plugin = Plugin();
			Put(plugin, Mp3(dir, "a.mp3", "Song One", "Artist A"));
			Put(plugin, Mp3(dir, "b.mp3", "Song Two", "Artist B"));

			var files = List(Plugin());
			// Each name is "Artist - Title" plus the extension, in upload order.
			Assert.Equal(new[] { "Artist A - Song One.mp3", "Artist B - Song Two.mp3" }, files.Select(f => f.FileName));
			Assert.All(files, f => {
				// Both generated files have the same length because the ID3v1 tag is fixed-width,
				// so a.mp3's length fits both.
				Assert.Equal(new FileInfo(Path.Combine(dir, "a.mp3")).Length, f.Size);
				Assert.StartsWith("/iPod_Control/Music/F", f.AlternateFileName);
				// The drive path joined with AlternateFileName gives the copied file.
				Assert.True(File.Exists(drive + f.AlternateFileName));
			});
		}

		[Fact]
		public void FindFirst_NamesTracksByTheID3FormatOfTheIni() {
			NewIPod();
			// The ini beside the assembly is shared by other tests, so its text is restored in
			// finally. In this format {7:00} pads the track number 7 to "07", {2} is the title,
			// {3} the album and {8} the extension, giving "07. Song (Album).mp3".
			string ini = Path.Combine(AssemblyDir, "iPodNet.ini"), saved = File.ReadAllText(ini);
			try {
				File.WriteAllText(ini, "[Settings]\nID3Format={7:00}. {2} ({3}).{8}\n");
				IPlugin plugin = Plugin();
				Put(plugin, Mp3(TempDir(), "a.mp3", "Song", "Artist", "Album", "1999", 7));
				Assert.Equal("07. Song (Album).mp3", List(plugin).Single().FileName);
			} finally {
				File.WriteAllText(ini, saved);
			}
		}

		[Fact]
		public void GetFile_CopiesTheTrack_MoveRemovesIt_UnknownNameIsNotFound() {
			NewIPod();
			string dir = TempDir(), song = Mp3(dir, "a.mp3", "Song", "Artist");
			IPlugin plugin = Plugin();
			Put(plugin, song);
			string copy = Path.Combine(dir, "copy.mp3"), moved = Path.Combine(dir, "moved.mp3");

			Assert.Equal(CopyOpResult.FS_FILE_OK, plugin.GetFile("\\Artist - Song.mp3", copy, CopyFlags.None));
			Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(copy));
			// The copy already exists, so this second get passes the overwrite flag.
			Assert.Equal(CopyOpResult.FS_FILE_OK, plugin.GetFile("\\Artist - Song.mp3", copy, CopyFlags.FS_COPYFLAGS_OVERWRITE));
			Assert.Equal(CopyOpResult.FS_FILE_NOTFOUND, plugin.GetFile("\\Nobody - Nothing.mp3", Path.Combine(dir, "x.mp3"), CopyFlags.None));

			// The track's path on the iPod is kept before the move removes it from the list.
			string track = List(plugin).Single().AlternateFileName;
			plugin.StatusInfo("\\", Status.FS_STATUS_START, StatusOp.FS_STATUS_OP_GET_SINGLE);
			Assert.Equal(CopyOpResult.FS_FILE_OK, plugin.GetFile("\\Artist - Song.mp3", moved, CopyFlags.FS_COPYFLAGS_MOVE));
			plugin.StatusInfo("\\", Status.FS_STATUS_END, StatusOp.FS_STATUS_OP_GET_SINGLE);
			Assert.Equal(File.ReadAllBytes(song), File.ReadAllBytes(moved));
			// After the end status, the moved track is gone from the saved list and its file is
			// deleted.
			Assert.Empty(List(Plugin()));
			Assert.False(File.Exists(Environment.GetEnvironmentVariable("IPOD_DRIVE") + track));
		}

		[Fact]
		public void DeleteFile_RemovesTheTrack_AndTheEndOfTheDeleteSavesIt() {
			string drive = NewIPod(), dir = TempDir();
			IPlugin plugin = Plugin();
			Put(plugin, Mp3(dir, "a.mp3", "One", "Artist"));
			Put(plugin, Mp3(dir, "b.mp3", "Two", "Artist"));
			string track = List(plugin)[0].AlternateFileName;

			plugin.StatusInfo("\\", Status.FS_STATUS_START, StatusOp.FS_STATUS_OP_DELETE);
			// An unknown name gives false.
			Assert.False(plugin.DeleteFile("\\Artist - Three.mp3"));
			Assert.True(plugin.DeleteFile("\\Artist - One.mp3"));
			// Before the end status, a new instance still lists both tracks, because the deletion
			// is not saved yet.
			Assert.Equal(new[] { "Artist - One.mp3", "Artist - Two.mp3" }, List(Plugin()).Select(f => f.FileName));
			plugin.StatusInfo("\\", Status.FS_STATUS_END, StatusOp.FS_STATUS_OP_DELETE);

			// The end status saved the list, and the removed track's file is gone too.
			Assert.Equal(new[] { "Artist - Two.mp3" }, List(Plugin()).Select(f => f.FileName));
			Assert.False(File.Exists(drive + track));
		}

		[Fact]
		public void ExecuteFile_ShowsProperties_AndOpensTheTrack() {
			string drive = NewIPod(), dir = TempDir(), opened = Path.Combine(dir, "opened.txt");
			// The track is a script that, like the desktop's opener, writes down the path it was given.
			string script = Path.Combine(dir, "Run.sh"), bin = Path.Combine(dir, "bin");
			// The uploaded script and a fake xdg-open both write the path they were run with into
			// opened.
			File.WriteAllText(script, "#!/bin/sh\necho \"$0\" > '" + opened + "'\n");
			Directory.CreateDirectory(bin);
			File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > '" + opened + "'\n");
			MakeExecutable(script);
			MakeExecutable(Path.Combine(bin, "xdg-open"));
			IPlugin plugin = Plugin();
			Put(plugin, script);
			FindFileInfo file = List(plugin).Single();
			string track = drive + file.AlternateFileName;

			string name = "\\" + file.FileName, root = "\\", unknown = "\\Nothing.mp3";
			string output = NativeOutput(() => {
				// "properties" prints a "Properties of" line with the full path and whether it is
				// a file or a folder; the root name "\" stands for the drive itself.
				Assert.Equal(ExecOpResult.FS_EXEC_OK, plugin.ExecuteFile(ref name, "properties"));
				Assert.Equal(ExecOpResult.FS_EXEC_OK, plugin.ExecuteFile(ref root, "properties"));
			});
			Assert.Contains("Properties of " + track + ": file, ", output);
			Assert.Contains("Properties of " + drive + ": folder, ", output);
			// An unknown name gives FS_EXEC_ERROR.
			Assert.Equal(ExecOpResult.FS_EXEC_ERROR, plugin.ExecuteFile(ref unknown, "open"));

			string path = Environment.GetEnvironmentVariable("PATH");
			// bin goes first on PATH so the fake xdg-open is found. PATH is process-wide, so
			// finally restores it.
			Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
			try {
				name = "\\" + file.FileName;
				// Opening shows no dialog. The opener may finish later, so the loop waits up to 50
				// × 100 ms for its file.
				Assert.Empty(Dialogs(() => Assert.Equal(ExecOpResult.FS_EXEC_OK, plugin.ExecuteFile(ref name, "open"))));
				for (int i = 0; i < 50 && !File.Exists(opened); i++)
					System.Threading.Thread.Sleep(100);
				// The opener was given the track's full path on the drive.
				Assert.Equal(track, File.ReadAllText(opened).Trim());
			} finally {
				Environment.SetEnvironmentVariable("PATH", path);
			}
		}

		[Fact]
		public void UnsupportedOperations_AnswerAsWritten() {
			NewIPod();
			IPlugin plugin = Plugin();
			// Directories, renames, configuration, attributes, times and disconnect are all
			// refused with false or FS_FILE_NOTSUPPORTED.
			Assert.False(plugin.CreateDirectory("\\New"));
			Assert.False(plugin.RemoveDirectory("\\New"));
			Assert.Equal(CopyOpResult.FS_FILE_NOTSUPPORTED, plugin.RenameMoveFile("\\a.mp3", "\\b.mp3", true, false));
			Assert.False(plugin.ConfigurePlugin());
			Assert.False(plugin.SetAttributes("\\a.mp3", FileAttributes.ReadOnly));
			Assert.False(plugin.SetTime("\\a.mp3", DateTime.Now, DateTime.Now, DateTime.Now));
			Assert.False(plugin.Disconnect("\\"));
			// FindClose answers 0.
			Assert.Equal(0, plugin.FindClose(0));
		}
	}
}
