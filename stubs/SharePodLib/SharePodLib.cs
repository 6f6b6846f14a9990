// Stand-in for the iPod device library. A folder named by the environment variable IPOD_DRIVE
// stands for the iPod's drive; it is an iPod when it holds iPod_Control/iTunes/. The tracks are
// kept in iPod_Control/iTunes/Tracks.tsv, a tab-separated list of this stand-in's own.
namespace SharePodLib {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using global::SharePodLib.Exceptions;
	using global::SharePodLib.Parsers.iTunesDB;

	/// <summary>
	/// Licence of the library. No key is accepted here: the library stays unlicensed and goes on.
	/// </summary>
	public static class SharePodLib {
		public static void SetLicence(string name, string key) {
			Console.Error.WriteLine("SharePodLib: unlicensed copy (licence for '{0}' not accepted)", name);
		}
	}

	public class FileSystem {
		/// <summary>
		/// Root folder of the iPod's drive.
		/// </summary>
		public string DriveLetter;
	}

	/// <summary>
	/// A track to be copied onto the iPod; FilePath is the local file.
	/// </summary>
	public class NewTrack {
		public string Title, Album, Artist, Genre, Comments, FilePath;
		public uint TrackNumber;
	}

	public class IPod {
		public FileSystem FileSystem = new FileSystem();
		public TrackList Tracks;

		/// <summary>
		/// Opens the iPod named by IPOD_DRIVE.
		/// </summary>
		public static IPod GetConnectedIPod() {
			string drive = Environment.GetEnvironmentVariable("IPOD_DRIVE");
			if (String.IsNullOrEmpty(drive) || !Directory.Exists(Path.Combine(drive, "iPod_Control", "iTunes")))
				throw new IPodNotFoundException("No iPod found" + (String.IsNullOrEmpty(drive) ? " (IPOD_DRIVE is not set)" : " at " + drive));
			IPod iPod = new IPod();
			iPod.FileSystem.DriveLetter = drive;
			iPod.Tracks = new TrackList(drive);
			return iPod;
		}

		/// <summary>
		/// False when the track list file is read-only.
		/// </summary>
		public bool IsWritable {
			get { return !File.Exists(Tracks.ListFile) || !new FileInfo(Tracks.ListFile).IsReadOnly; }
		}

		/// <summary>
		/// Writes the track list.
		/// </summary>
		public void SaveChanges() {
			Tracks.Save();
		}
	}
}

namespace SharePodLib.Exceptions {
	using System;

	public class IPodNotFoundException : Exception {
		public IPodNotFoundException(string message) : base(message) { }
	}
}

namespace SharePodLib.Parsers.iTunesDB {
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Globalization;
	using System.IO;
	using System.Linq;

	public class FileSize {
		public long ByteCount;
	}

	public class Track {
		/// <summary>
		/// Path of the track's file relative to the drive, starting with a separator.
		/// </summary>
		public string FilePath;
		public string Artist, Title, Album, Year, Comment, Genre;
		public uint TrackNumber;
		public FileSize FileSize = new FileSize();
		public DateTimeOffset DateAdded, DateLastModified;
	}

	/// <summary>
	/// The tracks of an iPod, read from and saved to its track list file.
	/// </summary>
	public class TrackList : IEnumerable<Track> {
		readonly List<Track> tracks = new List<Track>();
		readonly string drive;
		internal readonly string ListFile;

		internal TrackList(string drive) {
			this.drive = drive;
			ListFile = Path.Combine(drive, "iPod_Control", "iTunes", "Tracks.tsv");
			if (!File.Exists(ListFile))
				return;
			foreach (string line in File.ReadAllLines(ListFile)) {
				// A damaged list throws, as a damaged database does.
				string[] f = line.Split('\t');
				Track t = new Track {
					FilePath = f[0], Artist = f[1], Title = f[2], Album = f[3], Year = f[4], Comment = f[5], Genre = f[6],
					TrackNumber = uint.Parse(f[7]), DateAdded = DateTimeOffset.Parse(f[9], CultureInfo.InvariantCulture),
					DateLastModified = DateTimeOffset.Parse(f[10], CultureInfo.InvariantCulture)
				};
				t.FileSize.ByteCount = long.Parse(f[8]);
				tracks.Add(t);
			}
		}

		public int Count {
			get { return tracks.Count; }
		}

		public Track this[int index] {
			get { return tracks[index]; }
		}

		/// <summary>
		/// Copies the file into iPod_Control/Music/Fnn/ under a new name and adds it to the list.
		/// </summary>
		public Track Add(NewTrack newTrack) {
			string ext = Path.GetExtension(newTrack.FilePath);
			string folder = String.Format("F{0:00}", tracks.Count % 50), name;
			do {
				name = Path.Combine("iPod_Control", "Music", folder, Path.GetRandomFileName().Substring(0, 8).ToUpperInvariant() + ext);
			} while (File.Exists(Path.Combine(drive, name)));
			Directory.CreateDirectory(Path.Combine(drive, "iPod_Control", "Music", folder));
			File.Copy(newTrack.FilePath, Path.Combine(drive, name));
			Track t = new Track {
				FilePath = Path.DirectorySeparatorChar + name, Artist = newTrack.Artist, Title = newTrack.Title, Album = newTrack.Album,
				Comment = newTrack.Comments, Genre = newTrack.Genre, TrackNumber = newTrack.TrackNumber,
				DateAdded = DateTimeOffset.Now, DateLastModified = DateTimeOffset.Now
			};
			t.FileSize.ByteCount = new FileInfo(newTrack.FilePath).Length;
			tracks.Add(t);
			return t;
		}

		/// <summary>
		/// Drops the track from the list and deletes its file.
		/// </summary>
		public bool Remove(Track track) {
			if (!tracks.Remove(track))
				return false;
			File.Delete(Path.Combine(drive, track.FilePath.Substring(1)));
			return true;
		}

		internal void Save() {
			File.WriteAllLines(ListFile, tracks.Select(t => String.Join("\t", new string[] {
				t.FilePath, t.Artist, t.Title, t.Album, t.Year, t.Comment, t.Genre, t.TrackNumber.ToString(),
				t.FileSize.ByteCount.ToString(), t.DateAdded.ToString("o"), t.DateLastModified.ToString("o")
			}.Select(v => (v ?? "").Replace('\t', ' ').Replace('\n', ' ')))));
		}

		public IEnumerator<Track> GetEnumerator() {
			return tracks.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}
