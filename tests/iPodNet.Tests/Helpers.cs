namespace iPodNet.Tests {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Linq;
	using System.Runtime.InteropServices;
	using System.Windows.Forms;
	using MosTech.TotalCommander;

	/// <summary>
	/// iPod folders, audio files, dialogs and native output for the tests.
	/// </summary>
	static class Helpers {
		public static readonly string AssemblyDir = Path.GetDirectoryName(typeof(global::iPodNet.iPodNet).Assembly.Location);

		public static string TempDir() {
			string dir = Path.Combine(Path.GetTempPath(), "iPodNetTests", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}

		/// <summary>
		/// A new iPod folder, named by IPOD_DRIVE.
		/// </summary>
		public static string NewIPod() {
			string drive = TempDir();
			Directory.CreateDirectory(Path.Combine(drive, "iPod_Control", "iTunes"));
			Environment.SetEnvironmentVariable("IPOD_DRIVE", drive);
			return drive;
		}

		/// <summary>
		/// Two seconds of silent MPEG frames with an ID3v1 tag when a title is given.
		/// </summary>
		public static string Mp3(string dir, string name, string title = null, string artist = null, string album = null, string year = null, byte track = 0) {
			List<byte> data = new List<byte>();
			for (int i = 0; i < 100; i++)
				data.AddRange(new byte[] { 0xFF, 0xFB, 0x10, 0xC0 }.Concat(new byte[100]));
			if (title != null) {
				Func<string, int, byte[]> field = (s, n) => System.Text.Encoding.ASCII.GetBytes((s ?? "").PadRight(n, '\0'));
				data.AddRange(field("TAG", 3).Concat(field(title, 30)).Concat(field(artist, 30)).Concat(field(album, 30))
					.Concat(field(year, 4)).Concat(new byte[29]).Concat(new byte[] { track, 255 }));
			}
			string path = Path.Combine(dir, name);
			File.WriteAllBytes(path, data.ToArray());
			return path;
		}

		/// <summary>
		/// The plugin as Total Commander starts it: created, then asked for its name.
		/// </summary>
		public static IPlugin Plugin() {
			IPlugin plugin = new global::iPodNet.iPodNet();
			plugin.PluginName();
			return plugin;
		}

		public static CopyOpResult Put(IPlugin plugin, string localFile, CopyFlags flags = CopyFlags.None, StatusOp op = StatusOp.FS_STATUS_OP_PUT_MULTI) {
			plugin.StatusInfo("\\", Status.FS_STATUS_START, op);
			CopyOpResult result = plugin.PutFile(localFile, "\\" + Path.GetFileName(localFile), flags);
			plugin.StatusInfo("\\", Status.FS_STATUS_END, op);
			return result;
		}

		public static List<FindFileInfo> List(IPlugin plugin) {
			List<FindFileInfo> files = new List<FindFileInfo>();
			for (FindFileInfo f = plugin.FindFirst(0, "\\"); f != null; f = plugin.FindNext(0))
				files.Add(f);
			plugin.FindClose(0);
			return files;
		}

		/// <summary>
		/// Runs the action and closes every dialog it shows; returns the dialogs' captions.
		/// </summary>
		public static List<string> Dialogs(Action action) {
			List<string> captions = new List<string>();
			using (Timer timer = new Timer { Interval = 100 }) {
				timer.Tick += (s, e) => {
					foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) {
						captions.Add(form.Text);
						form.Close();
					}
				};
				timer.Start();
				action();
			}
			return captions;
		}

		[DllImport("libc")] static extern int dup(int fd);
		[DllImport("libc")] static extern int dup2(int fd, int fd2);
		[DllImport("libc")] static extern int close(int fd);
		[DllImport("libc")] static extern int open(string path, int flags);
		[DllImport("libc")] static extern int chmod(string path, int mode);

		public static void MakeExecutable(string path) {
			chmod(path, 0x1ED);
		}

		/// <summary>
		/// What native code prints on standard output while the action runs.
		/// </summary>
		public static string NativeOutput(Action action) {
			string file = Path.Combine(TempDir(), "stdout.txt");
			File.WriteAllText(file, "");
			int saved = dup(1), fd = open(file, 1);
			dup2(fd, 1);
			close(fd);
			try {
				action();
			} finally {
				dup2(saved, 1);
				close(saved);
			}
			return File.ReadAllText(file);
		}
	}
}
