/*
 * Accepts connections in a loop. Listen stores the listener and starts the first asynchronous
 * accept. Each OnAccept call starts the next accept and then wraps the accepted socket in an
 * SshSession that shares this server's host info, user store and settings. A failed accept ends
 * the loop.
 */
using System;
using System.Threading;
using Prilario.Logging;

namespace Pipes {
	/// <summary>
	/// Holds the host info and the user store, accepts connections from the listener and runs an
	/// SshSession for each, with the next id.
	/// </summary>
	internal class SshServer : IServer {
		private readonly IHostInfo m_hostInfo;
		private readonly IUserStore m_users;
		private readonly SessionSettings m_settings;
		private ISocket m_listener;
		private int m_lastId;

		public SshServer(IHostInfo hostInfo, IUserStore users, SessionSettings settings) {
			m_hostInfo = hostInfo;
			m_users = users;
			m_settings = settings;
		}

		public IHostInfo GetHostInfo() {
			return m_hostInfo;
		}

		public IUserStore GetUsers() {
			return m_users;
		}

		public void Listen(ISocket listener) {
			m_listener = listener;
			listener.BeginAccept(OnAccept, null);
		}

		public void Stop() {
			m_listener.Disconnect();
		}

		private void OnAccept(IAsyncResult result) {
			ISocket socket;
			try {
				socket = m_listener.EndAccept(result);
			} catch (Exception ex) {
				// A failed accept returns without re-arming BeginAccept. The error is logged only
				// while the listener reports itself open, so failures on a listener that has
				// already closed pass quietly.
				if (m_listener.IsOpen) {
					Logger.Default.Write(LogLevel.Error, "Listener failed: " + ex.Message);
				}
				return;
			}
			// Re-arming before the session is built lets the next client be accepted while this
			// one sets up.
			m_listener.BeginAccept(OnAccept, null);
			// Interlocked.Increment keeps ids distinct when accept callbacks overlap; the first
			// session gets 1.
			SshSession session = new SshSession(socket, Interlocked.Increment(ref m_lastId), this, m_settings);
			session.Closed += delegate(object sender, ValueEventArgs<Exception> e) {
				session.Log(LogLevel.Info, "Ended {0}{1}", session.GetChannel(), e.Value == null ? "" : ": " + e.Value.Message);
			};
			session.Log(LogLevel.Info, "Started {0}", session.GetChannel());
			// Connect errors are logged here and not rethrown, so they do not escape from the
			// accept callback.
			try {
				session.Connect();
			} catch (Exception ex) {
				session.Log(LogLevel.Error, ex.Message);
			}
		}
	}
}
