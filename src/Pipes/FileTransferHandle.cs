using System;
using System.Collections.Generic;

namespace Pipes {
	/// <summary>
	/// An open directory listing: the entries read when it was opened, handed out one at a time.
	/// </summary>
	internal class FileTransferHandle : IDisposable {
		private readonly List<FileInformation> m_entries;
		private int m_position;

		public FileTransferHandle(List<FileInformation> entries) {
			m_entries = entries;
		}

		/// <summary>
		/// Returns the next entry, or null after the last.
		/// </summary>
		public FileInformation Next() {
			if (m_position >= m_entries.Count) {
				return null;
			}
			return m_entries[m_position++];
		}

		/// <summary>
		/// The listing holds no host resources, so there is nothing to release.
		/// </summary>
		public void Dispose() {
		}
	}
}
