using System.IO;

namespace Pipes {
	/// <summary>
	/// The separators of the host file system.
	/// </summary>
	internal class HostPathInfo : IPathInfo {
		public char DirectorySeparatorChar {
			get { return Path.DirectorySeparatorChar; }
		}

		public char VolumeSeparatorChar {
			get { return Path.VolumeSeparatorChar; }
		}
	}
}
