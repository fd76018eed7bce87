using System.IO;
using System.Text;

namespace Pipes {
	/// <summary>
	/// A command run for a session: messages go to the channel's output, errors to its error stream,
	/// one line each, and Close gives the exit status that Run returns.
	/// </summary>
	internal abstract class Command {
		private IStreamChannel m_channel;
		private int m_status;

		protected Command(ISessionContext session) {
		}

		protected abstract void ExecuteCommand();

		public int Run(IStreamChannel channel) {
			m_channel = channel;
			ExecuteCommand();
			return m_status;
		}

		protected void WriteMessage(string message) {
			m_channel.Pump(null, new MemoryStream(Encoding.UTF8.GetBytes(message)), null);
		}

		protected void WriteError(string message) {
			m_channel.Pump(null, null, new MemoryStream(Encoding.UTF8.GetBytes(message + "\n")));
		}

		protected void WriteError(string format, params object[] args) {
			WriteError(string.Format(format, args));
		}

		protected void Close(int status) {
			m_status = status;
		}
	}
}
