using System;

namespace Prilario.Logging {
	/// <summary>
	/// Writes messages at or above Level to the console, with the time and level in front.
	/// </summary>
	public class Logger {
		private static readonly Logger s_default = new Logger();
		private LogLevel m_level = LogLevel.Info;

		public static Logger Default {
			get { return s_default; }
		}

		public LogLevel Level {
			get { return m_level; }
			set { m_level = value; }
		}

		public void Write(LogLevel level, string message) {
			if (level < m_level) {
				return;
			}
			lock (this) {
				Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} {1}: {2}", DateTime.Now, level, message);
			}
		}
	}
}
