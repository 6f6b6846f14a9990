// Stand-in for Total Commander, the host program: it creates the iPodNet plugin as an IPlugin,
// prints its name and does one operation on the iPod the way Total Commander calls it.
namespace TotalCommander {
	using System;
	using MosTech.TotalCommander;

	static class Program {
		const string Usage = "usage: TotalCommander.exe ls | get NAME LOCALFILE [move] | put LOCALFILE [move] | rm NAME | open NAME | props NAME|\\";

		static int Main(string[] args) {
			// Unlike Total Commander, which keeps one plugin object across many operations, each
			// run here creates a new plugin and does a single operation.
			IPlugin plugin = new global::iPodNet.iPodNet();
			Console.WriteLine(plugin.PluginName());
			string op = args.Length > 0 ? args[0] : "ls";
			string remote = args.Length > 1 ? (args[1].StartsWith("\\") ? args[1] : "\\" + args[1]) : null;
			bool move = args.Length > 2 && args[args.Length - 1] == "move";
			CopyFlags flags = move ? CopyFlags.FS_COPYFLAGS_MOVE : CopyFlags.None;
			switch (op) {
			case "ls":
				for (FindFileInfo f = plugin.FindFirst(0, "\\"); f != null; f = plugin.FindNext(0))
					Console.WriteLine("{0}\t{1}\t{2:yyyy-MM-dd HH:mm}\t{3}\t{4}", f.FileName, f.Size, f.LastWriteTime, f.Attributes, f.AlternateFileName);
				plugin.FindClose(0);
				return 0;
			case "get":
				if (args.Length < 3)
					break;
				plugin.StatusInfo("\\", Status.FS_STATUS_START, StatusOp.FS_STATUS_OP_GET_SINGLE);
				Console.WriteLine(plugin.GetFile(remote, args[2], flags));
				plugin.StatusInfo("\\", Status.FS_STATUS_END, StatusOp.FS_STATUS_OP_GET_SINGLE);
				return 0;
			case "put":
				if (args.Length < 2)
					break;
				plugin.StatusInfo("\\", Status.FS_STATUS_START, StatusOp.FS_STATUS_OP_PUT_SINGLE);
				Console.WriteLine(plugin.PutFile(args[1], "\\" + System.IO.Path.GetFileName(args[1]), flags));
				plugin.StatusInfo("\\", Status.FS_STATUS_END, StatusOp.FS_STATUS_OP_PUT_SINGLE);
				return 0;
			case "rm":
				if (remote == null)
					break;
				plugin.StatusInfo("\\", Status.FS_STATUS_START, StatusOp.FS_STATUS_OP_DELETE);
				Console.WriteLine(plugin.DeleteFile(remote));
				plugin.StatusInfo("\\", Status.FS_STATUS_END, StatusOp.FS_STATUS_OP_DELETE);
				return 0;
			case "open":
			case "props":
				if (remote == null)
					break;
				Console.WriteLine(plugin.ExecuteFile(ref remote, op == "open" ? "open" : "properties"));
				return 0;
			}
			Console.Error.WriteLine(Usage);
			return 2;
		}
	}
}
