namespace Pipes {
	/// <summary>
	/// The separator characters of a file system.
	/// </summary>
	internal interface IPathInfo {
		char DirectorySeparatorChar { get; }
		char VolumeSeparatorChar { get; }
	}
}
