using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Pipes {
	/// <summary>
	/// The host file system seen through a user's virtual root. Paths are virtual: "/" is the
	/// root directory on the host, and ".." at the root stays at the root.
	/// </summary>
	internal class UserFileSystem : IFileSystem {
		private readonly string m_root;
		private readonly HostPathInfo m_pathInfo;

		public UserFileSystem(string virtualRoot, HostPathInfo pathInfo) {
			m_root = virtualRoot;
			m_pathInfo = pathInfo;
		}

		/// <summary>
		/// Resolves path against basePath (an absolute path, starting with '/' or '\\', replaces
		/// it) and returns the normalised virtual path, which always starts with "/".
		/// </summary>
		public string CombinePath(string basePath, string path) {
			string joined = (path.Length > 0 && (path[0] == '/' || path[0] == '\\')) ? path : basePath + "/" + path;
			List<string> segments = new List<string>();
			foreach (string segment in joined.Split('/', '\\')) {
				if (segment == "..") {
					if (segments.Count > 0) {
						segments.RemoveAt(segments.Count - 1);
					}
				} else if (segment.Length > 0 && segment != ".") {
					segments.Add(segment);
				}
			}
			return "/" + string.Join("/", segments);
		}

		/// <summary>
		/// The host path of a virtual path.
		/// </summary>
		public string GetFullPath(string path) {
			string relative = CombinePath("/", path).Substring(1);
			if (relative.Length == 0) {
				return m_root;
			}
			char separator = m_pathInfo.DirectorySeparatorChar;
			return m_root.TrimEnd(separator) + separator + relative.Replace('/', separator);
		}

		public IPathInfo GetRoot() {
			return m_pathInfo;
		}

		public FileInformation GetEntry(string path) {
			string virtualPath = CombinePath("/", path);
			string fullPath = GetFullPath(virtualPath);
			string name = virtualPath == "/" ? "/" : virtualPath.Substring(virtualPath.LastIndexOf('/') + 1);
			if (Directory.Exists(fullPath)) {
				return CreateInformation(new DirectoryInfo(fullPath), name);
			}
			if (File.Exists(fullPath)) {
				return CreateInformation(new FileInfo(fullPath), name);
			}
			return null;
		}

		/// <summary>
		/// Lists the entries of a directory whose names match pattern ('*' and '?'; case is ignored
		/// on Windows hosts only), "." and ".." first when they match, the rest in ordinal order.
		/// </summary>
		public FileTransferHandle OpenDirectory(string path, string pattern) {
			string virtualPath = CombinePath("/", path);
			DirectoryInfo directory = new DirectoryInfo(GetFullPath(virtualPath));
			FileSystemInfo[] children = directory.GetFileSystemInfos();
			Array.Sort(children, (a, b) => string.CompareOrdinal(a.Name, b.Name));

			string expression = "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
			RegexOptions options = RegexOptions.Singleline | RegexOptions.CultureInvariant;
			if (m_pathInfo.DirectorySeparatorChar == '\\') {
				options |= RegexOptions.IgnoreCase;
			}
			Regex matcher = new Regex(expression, options);

			List<FileInformation> entries = new List<FileInformation>();
			if (matcher.IsMatch(".")) {
				entries.Add(CreateInformation(directory, "."));
			}
			if (matcher.IsMatch("..")) {
				DirectoryInfo parent = virtualPath == "/" ? directory : new DirectoryInfo(GetFullPath(virtualPath + "/.."));
				entries.Add(CreateInformation(parent, ".."));
			}
			foreach (FileSystemInfo child in children) {
				if (matcher.IsMatch(child.Name)) {
					entries.Add(CreateInformation(child, child.Name));
				}
			}
			return new FileTransferHandle(entries);
		}

		public FileInformation ReadEntry(FileTransferHandle handle) {
			return handle.Next();
		}

		/// <summary>
		/// Makes a directory (and any missing parents); fails like mkdir when the path exists.
		/// </summary>
		public void CreateDirectory(string path) {
			string fullPath = GetFullPath(path);
			if (Directory.Exists(fullPath) || File.Exists(fullPath)) {
				throw new IOException("File exists");
			}
			Directory.CreateDirectory(fullPath);
		}

		/// <summary>
		/// Deletes an empty directory. The virtual root itself is refused, as rmdir refuses "/".
		/// </summary>
		public void DeleteDirectory(string path) {
			if (CombinePath("/", path) == "/") {
				throw new IOException("Device or resource busy");
			}
			Directory.Delete(GetFullPath(path));
		}

		public void RemoveFile(string path) {
			File.Delete(GetFullPath(path));
		}

		public void Rename(string source, string destination) {
			string sourcePath = GetFullPath(source);
			if (Directory.Exists(sourcePath)) {
				Directory.Move(sourcePath, GetFullPath(destination));
			} else {
				File.Move(sourcePath, GetFullPath(destination));
			}
		}

		public FileTransferHandle OpenFile(string path, TransferMode mode, ListMode access) {
			throw new NotSupportedException();
		}

		public int ReadBytes(FileTransferHandle handle, byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public void WriteBytes(FileTransferHandle handle, byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public long Seek(FileTransferHandle handle, SeekOrigin origin, long offset) {
			throw new NotSupportedException();
		}

		public void SetLength(FileTransferHandle handle, long length) {
			throw new NotSupportedException();
		}

		public void SetEntry(FileTransferHandle handle, FileInformation information) {
			throw new NotSupportedException();
		}

		public void SetEntryAt(string path, FileInformation information) {
			throw new NotSupportedException();
		}

		private static FileInformation CreateInformation(FileSystemInfo info, string name) {
			FileInfo file = info as FileInfo;
			EntryType type = file == null ? EntryType.Directory : EntryType.File;
			// A dangling symbolic link is listed with size 0 rather than failing the listing.
			long size = (file != null && file.Exists) ? file.Length : 0;
			FileAttributes kept = FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System | FileAttributes.Archive | FileAttributes.ReparsePoint;
			// FileFlags uses the same bit values as FileAttributes for these flags.
			return new FileInformation(name, type, (FileFlags)(info.Attributes & kept), size, info.LastWriteTime);
		}
	}
}
