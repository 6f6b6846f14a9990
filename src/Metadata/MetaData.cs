/*
 * Serializable value types that carry a track's tag fields and its technical properties as plain
 * strings.
 */
namespace iPodNet.Winamp.Metadata {
	using System;

	[Serializable]
	public struct MetaData {
		public static MetaData Empty = new MetaData();
		public string Artist;
		public string Album;
		public string Track;
		public string Title;
		public string Year;
		public string Comment;
		public string Genre;
		/// <summary>
		/// True only when all seven tag fields are null; an empty string still counts as a value,
		/// so Empty reports true.
		/// </summary>
		public bool IsEmpty {
			get {
				return ((Artist == null) &&
					(Album == null) &&
					(Track == null) && 
					(Title == null) && 
					(Year == null) && 
					(Comment == null) && 
					(Genre == null));
			}
		}
	} // MetaData

	[Serializable]
	public struct MetaData2 {
		public static MetaData2 Empty = new MetaData2();
		public string Length;
		public string Bitrate;
		public string SampleRate;
		public string Stereo;
		public string VBR;
	} // MetaData2
} // iPodNet.Winamp.Metadata
