using System;

namespace Pipes {
	/// <summary>
	/// A protocol error. A fatal one ends the session with a disconnect message giving Reason.
	/// </summary>
	internal class SshException : Exception {
		private readonly bool m_fatal;
		private readonly DisconnectReason m_reason;

		public SshException(bool fatal, DisconnectReason reason, string message)
			: this(fatal, reason, message, null) {
		}

		public SshException(bool fatal, DisconnectReason reason, string message, Exception inner)
			: base(message, inner) {
			m_fatal = fatal;
			m_reason = reason;
		}

		public SshException(SshException error)
			: this(error.IsFatal, error.Reason, error.Message, error) {
		}

		public bool IsFatal {
			get { return m_fatal; }
		}

		public DisconnectReason Reason {
			get { return m_reason; }
		}
	}

	/// <summary>
	/// An error of the connection under the session; Kind tells a closed or reset connection from
	/// other failures.
	/// </summary>
	internal class ConnectionException : Exception {
		private readonly ExitKind m_kind;

		public ConnectionException(string message, int win32Error, Exception inner)
			: this(string.Format("{0} (error {1})", message, win32Error), ExitKind.Error, inner) {
		}

		public ConnectionException(string message, ExitKind kind, Exception inner)
			: base(message, inner) {
			m_kind = kind;
		}

		public ConnectionException(ConnectionException error)
			: this(error.Message, error.Kind, error) {
		}

		public ExitKind Kind {
			get { return m_kind; }
		}

		/// <summary>
		/// Maps the Win32 error of an I/O failure: a broken or closed pipe (109, 232, 233) is Closed,
		/// a reset connection (10054) is Reset, anything else is Error.
		/// </summary>
		public static ExitKind GetErrorKind(System.IO.IOException error) {
			switch (System.Runtime.InteropServices.Marshal.GetHRForException(error) & 0xFFFF) {
				case 109:
				case 232:
				case 233:
					return ExitKind.Closed;
				case 10054:
					return ExitKind.Reset;
				default:
					return ExitKind.Error;
			}
		}
	}
}
