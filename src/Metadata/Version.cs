namespace iPodNet.Winamp.Metadata {
	/// <summary>
	/// A version value of an input plugin's module structure and the name it is shown under.
	/// </summary>
	internal class Version {
		public int Value;
		public string VersionString;

		public Version(int value) {
			Value = value;
		}

		public Version(int value, string versionString) {
			Value = value;
			VersionString = versionString;
		}
	} // Version
} // iPodNet.Winamp.Metadata
