/*
 * Tests WinampMetadata against the two input plugins beside the test assembly, one for mp3 and one
 * for wav. The MP3 files come from Helpers.Mp3 and the WAV from Wav below. Open is the shared
 * setup: it loads the plugins of AssemblyDir, selects one file and returns an instance that the
 * test must dispose. InitFileInfo can be called again on the same instance to switch files. The
 * last test uploads through the iPodNet plugin instead, then checks the listed names and the track
 * list file that the tags ended up in.
 */
namespace iPodNet.Tests {
	using System;
	using System.IO;
	using System.Linq;
	using global::iPodNet.Winamp.Metadata;
	using MosTech.TotalCommander;
	using Xunit;
	using static Helpers;

	/// <summary>
	/// WinampMetadata over the input plugins beside iPodNet.dll, and uploads that read tags with it.
	/// </summary>
	public class MetadataTests {
		/// <summary>
		/// Asserts here that some plugin takes the file, so a bad setup fails at once instead of
		/// inside a later getter.
		/// </summary>
		static WinampMetadata Open(string file) {
			WinampMetadata wm = new WinampMetadata();
			wm.InitPlugins(AssemblyDir, IntPtr.Zero);
			Assert.True(wm.InitFileInfo(new FileInfo(file)));
			return wm;
		}

		/// <summary>
		/// A 44-byte header followed by 48000 zero bytes: mono, 16-bit, 8000 Hz, byte rate 16000
		/// and block align 2. 48000 / 16000 gives 3 seconds, the 3000 ms the title test expects.
		/// The RIFF size, 36 + 48000, counts every byte after its own field.
		/// </summary>
		static string Wav(string dir) {
			string path = Path.Combine(dir, "tone.wav");
			using (BinaryWriter w = new BinaryWriter(File.Create(path))) {
				w.Write("RIFF".ToCharArray()); w.Write(36 + 48000);
				w.Write("WAVEfmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1);
				w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
				w.Write("data".ToCharArray()); w.Write(48000); w.Write(new byte[48000]);
			}
			return path;
		}

		[Fact]
		public void InitPlugins_LoadsTheInputPluginsOfAFolder() {
			using (WinampMetadata wm = new WinampMetadata()) {
				Assert.True(wm.InitPlugins(AssemblyDir, IntPtr.Zero));
				// The two plugins report their extensions in no fixed order, so the list is sorted
				// before it is compared.
				Assert.Equal(2, wm.PluginCount);
				Assert.Equal(new[] { "mp3", "wav" }, wm.Extensions.Split(';').OrderBy(e => e));
				// ClosePlugins resets the count to 0 and Extensions to null.
				wm.ClosePlugins();
				Assert.Equal(0, wm.PluginCount);
				Assert.Null(wm.Extensions);

				// A missing folder throws DirectoryNotFoundException and a folder without plugins
				// throws InvalidOperationException. Neither failure leaves plugins loaded.
				Assert.Throws<DirectoryNotFoundException>(() => wm.InitPlugins(Path.Combine(TempDir(), "missing"), IntPtr.Zero));
				Assert.Throws<InvalidOperationException>(() => wm.InitPlugins(TempDir(), IntPtr.Zero));
				Assert.Equal(0, wm.PluginCount);
			}
		}

		[Fact]
		public void InitFileInfo_PicksThePluginByExtension() {
			string dir = TempDir();
			using (WinampMetadata wm = Open(Mp3(dir, "a.mp3", "One", "Artist"))) {
				string title;
				int length;
				Assert.True(wm.InitFileInfo(new FileInfo(Mp3(dir, "b.mp3", "Two", "Artist"))));
				Assert.True(wm.GetFileTitle(out title, out length));
				Assert.Equal("Artist - Two", title);
				// The file holds MP3 bytes but is named .ogg. Because the plugin is chosen by
				// extension, none matches. The failed InitFileInfo also clears the earlier choice,
				// so the next getter throws.
				Assert.False(wm.InitFileInfo(new FileInfo(Mp3(dir, "c.ogg", "Three", "Artist"))));
				Assert.Throws<InvalidOperationException>(() => wm.GetFileTitle(out title, out length));
				// Extension matching ignores case.
				Assert.True(wm.InitFileInfo(new FileInfo(Mp3(dir, "D.MP3", "Four", "Artist"))));
			}
		}

		[Fact]
		public void GetFileTitle_ReadsTitleAndLength_InBothPlugins() {
			string dir = TempDir(), title;
			int length;
			using (WinampMetadata wm = Open(Mp3(dir, "a.mp3", "Song", "Artist"))) {
				Assert.True(wm.GetFileTitle(out title, out length));
				Assert.Equal("Artist - Song", title);
				Assert.Equal(2000, length);
				Assert.True(wm.InitFileInfo(new FileInfo(Wav(dir))));
				Assert.True(wm.GetFileTitle(out title, out length));
				// The WAV has no tag, so its title falls back to the file name.
				Assert.Equal("tone.wav", title);
				Assert.Equal(3000, length);
			}
		}

		[Fact]
		public void GetFileInfo_ReadsTagsAndTechnicalValues() {
			using (WinampMetadata wm = Open(Mp3(TempDir(), "a.mp3", "Song", "Artist", "Album", "1999", 4))) {
				string value;
				// Tag fields and technical values alike come back as decimal strings.
				foreach (var expected in new[] {
					Tuple.Create(MetaDataType.Artist, "Artist"), Tuple.Create(MetaDataType.Year, "1999"), Tuple.Create(MetaDataType.Track, "4"),
					Tuple.Create(MetaDataType.Length, "2000"), Tuple.Create(MetaDataType.Bitrate, "32"),
					Tuple.Create(MetaDataType.SampleRate, "44100"), Tuple.Create(MetaDataType.Stereo, "0") }) {
					Assert.True(wm.GetFileInfo(expected.Item1, out value));
					Assert.Equal(expected.Item2, value);
				}
				// MetaDataType.None is not readable: the call returns false and sets the value to
				// null.
				Assert.False(wm.GetFileInfo(MetaDataType.None, out value));
				Assert.Null(value);
			}
		}

		[Fact]
		public void GetFileInfoBatch_ReadsAllTags_AndIsEmptyWhenThePluginCannotReadTheFile() {
			string dir = TempDir();
			using (WinampMetadata wm = Open(Mp3(dir, "a.mp3", "Song", "Artist", "Album", "2001", 9))) {
				MetaData tags;
				MetaData2 info;
				Assert.True(wm.GetFileInfoBatch(out tags));
				Assert.False(tags.IsEmpty);
				// A missing comment or genre comes back as an empty string, not null.
				Assert.Equal(new[] { "Artist", "Album", "9", "Song", "2001", "", "" },
					new[] { tags.Artist, tags.Album, tags.Track, tags.Title, tags.Year, tags.Comment, tags.Genre });
				Assert.True(wm.GetFileInfoBatch2(out info));
				Assert.Equal(new[] { "2000", "32", "44100", "0", "0" }, new[] { info.Length, info.Bitrate, info.SampleRate, info.Stereo, info.VBR });

				// InitFileInfo still succeeds, since it only looks at the extension; the batch
				// reads are what fail, leaving an empty MetaData.
				string broken = Path.Combine(dir, "broken.mp3");
				File.WriteAllText(broken, "not audio");
				Assert.True(wm.InitFileInfo(new FileInfo(broken)));
				Assert.False(wm.GetFileInfoBatch(out tags));
				Assert.True(tags.IsEmpty);
				Assert.False(wm.GetFileInfoBatch2(out info));
			}
		}

		[Fact]
		public void SetFileInfo_WritesTags_InBothPlugins_ButNotLength() {
			string dir = TempDir(), mp3 = Mp3(dir, "a.mp3", "Old", "Artist"), wav = Wav(dir), value;
			using (WinampMetadata wm = Open(mp3)) {
				Assert.True(wm.SetFileInfo(MetaDataType.Title, "New"));
				Assert.True(wm.SetFileInfo(MetaDataType.Genre, "Rock"));
				Assert.True(wm.WriteFileInfo());
				// Only Album and Year are set in this batch. The reread at the end shows that
				// Title and Genre from the first write survive it.
				Assert.True(wm.SetFileInfoBatch(new MetaData { Album = "Batch", Year = "2020" }));
				Assert.True(wm.WriteFileInfo());
				// Length and VBR cannot be set; asking for them throws ArgumentOutOfRangeException
				// rather than returning false.
				Assert.Throws<ArgumentOutOfRangeException>(() => wm.SetFileInfo(MetaDataType.Length, "1"));
				Assert.Throws<ArgumentOutOfRangeException>(() => wm.SetFileInfo(MetaDataType.VBR, "1"));

				Assert.True(wm.InitFileInfo(new FileInfo(wav)));
				Assert.True(wm.SetFileInfo(MetaDataType.Artist, "Wide"));
				Assert.True(wm.WriteFileInfo());
				Assert.True(wm.GetFileInfo(MetaDataType.Artist, out value));
				Assert.Equal("Wide", value);
			}
			// A new instance reads from the file on disk, so it proves that WriteFileInfo reached
			// the file.
			using (WinampMetadata wm = Open(mp3)) {
				MetaData tags;
				Assert.True(wm.GetFileInfoBatch(out tags));
				Assert.Equal(new[] { "Artist", "New", "Rock", "Batch", "2020" }, new[] { tags.Artist, tags.Title, tags.Genre, tags.Album, tags.Year });
			}
		}

		[Fact]
		public void InfoBoxConfigAndAbout_ShowThePluginsDialogs() {
			using (WinampMetadata wm = Open(Mp3(TempDir(), "a.mp3", "Song", "Artist"))) {
				// The test plugins answer each dialog call with one line on native standard
				// output, which NativeOutput captures from descriptor 1.
				string[] lines = NativeOutput(() => {
					wm.InfoBox(IntPtr.Zero);
					wm.ConfigPlugin(IntPtr.Zero);
					wm.AboutPlugin(IntPtr.Zero);
				}).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
				Assert.Equal(3, lines.Length);
				Assert.EndsWith("a.mp3: Artist - Song, 2000 ms", lines[0]);
			}
		}

		[Fact]
		public void PutFile_UploadsWithTheTagsOfTheFile() {
			string drive = NewIPod(), dir = TempDir();
			// Plugin() calls PluginName first, as Total Commander does, before any upload.
			IPlugin plugin = Plugin();
			string song = Mp3(dir, "a.mp3", "Song", "Artist", "Album", "2001", 5), moved = Mp3(dir, "b.mp3", "Moved", "Artist");
			Assert.Equal(CopyOpResult.FS_FILE_OK, Put(plugin, song));
			// No plugin takes .ogg, so the track gets an empty artist and the file name as its
			// title. That yields " - Untagged.ogg.ogg".
			Assert.Equal(CopyOpResult.FS_FILE_OK, Put(plugin, Mp3(dir, "Untagged.ogg")));
			// A missing local file gives FS_FILE_NOTFOUND and shows exactly one error dialog,
			// which Dialogs closes.
			Assert.Single(Dialogs(() => Assert.Equal(CopyOpResult.FS_FILE_NOTFOUND, Put(plugin, Path.Combine(dir, "missing.mp3")))));
			// With the move flag the local file is deleted after the upload; the file uploaded
			// without the flag stays.
			Assert.Equal(CopyOpResult.FS_FILE_OK, Put(plugin, moved, CopyFlags.FS_COPYFLAGS_MOVE, StatusOp.FS_STATUS_OP_PUT_SINGLE));
			Assert.True(File.Exists(song));
			Assert.False(File.Exists(moved));

			// A fresh plugin lists only what was saved to the track list, in upload order.
			Assert.Equal(new[] { "Artist - Song.mp3", " - Untagged.ogg.ogg", "Artist - Moved.mp3" }, List(Plugin()).Select(f => f.FileName));
			string list = File.ReadAllText(Path.Combine(drive, "iPod_Control", "iTunes", "Tracks.tsv"));
			Assert.Contains("\tArtist\tSong\tAlbum\t", list);
		}
	}
}
