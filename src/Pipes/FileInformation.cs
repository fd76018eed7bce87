/*
 * Holds one entry's name, type, attribute flags, size and last write time, all fixed in the
 * constructor. FileInformationFormatter reads them to build a listing line, and FileTransferHandle
 * hands them out in order.
 */
using System;

namespace Pipes {
	/// <summary>
	/// One file-system entry as a command sees it. LastWriteTime is in local time.
	/// </summary>
	internal class FileInformation {
		private readonly string m_filename;
		private readonly EntryType m_type;
		private readonly FileFlags m_attributes;
		private readonly long m_size;
		private readonly DateTime m_lastWriteTime;

		/// <summary>
		/// Nothing is checked or converted; each value is stored as given.
		/// </summary>
		public FileInformation(string filename, EntryType type, FileFlags attributes, long size, DateTime lastWriteTime) {
			m_filename = filename;
			m_type = type;
			m_attributes = attributes;
			m_size = size;
			m_lastWriteTime = lastWriteTime;
		}

		public string Filename {
			get { return m_filename; }
		}

		public EntryType Type {
			get { return m_type; }
		}

		public FileFlags Attributes {
			get { return m_attributes; }
		}

		public long Size {
			get { return m_size; }
		}

		public DateTime LastWriteTime {
			get { return m_lastWriteTime; }
		}
	}
}
