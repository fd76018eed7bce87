/*
 * Holds a named drive root after checking that no argument is null and that the root path contains
 * both the volume and the directory separator characters reported by the given path info.
 */
using System;

namespace Pipes {
	internal class DriveRoot {
		private string m_name;
		private string m_rootPath;
		public DriveRoot(string name, string rootPath, IPathInfo fileSystemInfo) {
			if (name == null) {
				throw new ArgumentNullException("name");
			}
			if (rootPath == null) {
				throw new ArgumentNullException("rootPath");
			}
			if (fileSystemInfo == null) {
				throw new ArgumentNullException("filesystemInfo");
			}
			this.Name = name;
			// Only presence is checked, not position: with separators ':' and '\', the path "C:\"
			// passes while "C:" fails.
			if (rootPath.Contains(fileSystemInfo.VolumeSeparatorChar.ToString()) == false) {
				throw new ValidationException(FieldKind.InvalidPath, "Volume root path must include volume separator char.");
			}
			if (rootPath.Contains(fileSystemInfo.DirectorySeparatorChar.ToString()) == false) {
				throw new ValidationException(FieldKind.InvalidPath, "Volume root path must include directory separator char.");
			}
			this.RootPath = rootPath;
		}

		public string Name {
			get { return m_name; }
			private set { m_name = value; }
		}

		public string RootPath {
			get { return m_rootPath; }
			private set { m_rootPath = value; }
		}
	}
}
