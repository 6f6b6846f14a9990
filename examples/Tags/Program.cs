// Example of WinampMetadata: Tags PLUGINDIR FILE [field=value ...] [--dialogs]
namespace Tags {
	using System;
	using System.IO;
	using iPodNet.Winamp.Metadata;

	static class Program {
		static int Main(string[] args) {
			if (args.Length < 2) {
				Console.Error.WriteLine("usage: Tags.exe PLUGINDIR FILE [field=value ...] [--dialogs]");
				// Exit codes are 2 for too few arguments, 1 when no loaded plugin takes FILE, and
				// 0 after printing.
				return 2;
			}
			using (WinampMetadata wm = new WinampMetadata()) {
				// Loads the input plugins of the PLUGINDIR folder; Extensions then lists their
				// extensions, separated by semicolons.
				wm.InitPlugins(args[0], IntPtr.Zero);
				Console.WriteLine("{0} plugins for {1}", wm.PluginCount, wm.Extensions);
				if (!wm.InitFileInfo(new FileInfo(args[1]))) {
					Console.WriteLine("No plugin for " + args[1]);
					return 1;
				}
				Print(wm);
				bool set = false;
				foreach (string arg in args) {
					// Any argument with '=' after its first character counts as a field=value
					// pair, PLUGINDIR and FILE included. Enum.Parse ignores case, so "title=New
					// Song" sets MetaDataType.Title to "New Song", and an unknown field name
					// throws.
					int eq = arg.IndexOf('=');
					if (eq > 0) {
						MetaDataType field = (MetaDataType)Enum.Parse(typeof(MetaDataType), arg.Substring(0, eq), true);
						Console.WriteLine("set {0}: {1}", field, wm.SetFileInfo(field, arg.Substring(eq + 1)));
						set = true;
					}
				}
				// WriteFileInfo runs once, after all the SetFileInfo calls, and Print then shows
				// the values read again.
				if (set) {
					Console.WriteLine("written: " + wm.WriteFileInfo());
					Print(wm);
				}
				if (Array.IndexOf(args, "--dialogs") >= 0) {
					wm.InfoBox(IntPtr.Zero);
					wm.ConfigPlugin(IntPtr.Zero);
					wm.AboutPlugin(IntPtr.Zero);
				}
			}
			return 0;
		}

		static void Print(WinampMetadata wm) {
			string title;
			int length;
			MetaData tags;
			MetaData2 info;
			// Each line is printed only when its getter returns true, so a file the plugin cannot
			// read prints none of the tag lines.
			if (wm.GetFileTitle(out title, out length))
				Console.WriteLine("Title: {0} ({1} ms)", title, length);
			if (wm.GetFileInfoBatch(out tags))
				Console.WriteLine("Artist: {0}, Album: {1}, Track: {2}, Title: {3}, Year: {4}, Comment: {5}, Genre: {6}",
					tags.Artist, tags.Album, tags.Track, tags.Title, tags.Year, tags.Comment, tags.Genre);
			if (wm.GetFileInfoBatch2(out info))
				Console.WriteLine("Length: {0} ms, Bitrate: {1}, Sample rate: {2}, Stereo: {3}, VBR: {4}",
					info.Length, info.Bitrate, info.SampleRate, info.Stereo, info.VBR);
		}
	}
}
