using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Prilario.Logging;

namespace Pipes {
	/// <summary>
	/// A session channel opened by the client. An exec request runs its command line on a pool thread
	/// through the user's ISessionEvents; the output goes out as channel data within the client's
	/// window and packet size, then exit-status, EOF and CLOSE. Client data is kept in a CircularBuffer
	/// whose free space is the window given to the client.
	/// </summary>
	internal class ChannelHandler : IChannel, IStreamChannel {
		private readonly object m_lock = new object();
		private readonly SessionBase m_session;
		private readonly ChannelManager m_manager;
		private readonly int m_id;
		private readonly int m_remoteId;
		private readonly int m_remoteMaximumPacket;
		private readonly CircularBuffer m_buffer = new CircularBuffer(65536);
		private readonly Dictionary<string, string> m_environment = new Dictionary<string, string>();
		private long m_remoteWindow;
		private ISessionEvents m_events;
		private string m_command;
		private bool m_closed;
		private bool m_closeSent;
		private DateTime m_lastActivity = DateTime.UtcNow;
		private long m_bytesSent;
		private long m_bytesReceived;

		public ChannelHandler(SessionBase session, ChannelManager manager, ChannelOpenRequest open, ChannelOpenConfirmation confirmation, bool local) {
			m_session = session;
			m_manager = manager;
			m_id = confirmation.Sender;
			m_remoteId = open.SenderChannel;
			m_remoteWindow = open.WindowSize;
			m_remoteMaximumPacket = Math.Min(open.MaximumPacket, ChannelOpenConfirmation.MaximumPacket);
		}

		public event EventHandler DataReceived;

		public int Id {
			get { return m_id; }
		}

		public string Name {
			get { return "session"; }
		}

		public DateTime LastActivity {
			get { return m_lastActivity; }
		}

		public long BytesSent {
			get { return m_bytesSent; }
		}

		public long BytesReceived {
			get { return m_bytesReceived; }
		}

		public ISession Session {
			get { return m_session; }
		}

		public int BufferSize {
			get { return m_buffer.Capacity; }
		}

		public bool CanWrite {
			get { return !m_closed; }
		}

		/// <summary>
		/// Handles a channel message (codes 93 to 100) whose recipient channel is this one.
		/// </summary>
		public void HandleMessage(ReturnCode type, PacketBuffer data) {
			m_lastActivity = DateTime.UtcNow;
			switch (type) {
				case ReturnCode.ChannelWindowAdjust:
					lock (m_lock) {
						m_remoteWindow += (uint)data.ReadInt32();
						Monitor.PulseAll(m_lock);
					}
					break;
				case ReturnCode.ChannelData:
					byte[] bytes = data.ReadBinaryString();
					m_buffer.Write(bytes, 0, bytes.Length);
					m_bytesReceived += bytes.Length;
					if (m_events != null) {
						m_events.OnData(bytes, 0, bytes.Length);
					}
					if (DataReceived != null) {
						DataReceived(this, EventArgs.Empty);
					}
					break;
				case ReturnCode.ChannelEof:
					if (m_events != null) {
						m_events.OnEof();
					}
					break;
				case ReturnCode.ChannelClose:
					Close();
					break;
				case ReturnCode.ChannelRequest:
					HandleRequest(data.ReadString(), data.ReadBoolean(), data);
					break;
			}
		}

		private void HandleRequest(string request, bool wantReply, PacketBuffer data) {
			bool success = true;
			switch (request) {
				case "env":
					m_environment[data.ReadString()] = data.ReadString();
					break;
				case "exec":
					m_command = data.ReadString();
					break;
				default:
					success = false;
					break;
			}
			if (wantReply) {
				m_session.SendPacket(new ChannelMessage(success ? ReturnCode.ChannelSuccess : ReturnCode.ChannelFailure, m_remoteId));
			}
			if (request == "exec") {
				Start();
			}
		}

		/// <summary>
		/// Runs the exec command line on a pool thread, so that the session can still take packets (a
		/// rekey above all) while the command sends.
		/// </summary>
		public void Start() {
			Send(new ChannelMessage(ReturnCode.ChannelWindowAdjust, m_remoteId, m_buffer.FreeSpace));
			ThreadPool.QueueUserWorkItem(delegate {
				int status = 127;
				try {
					ISessionEvents events = m_manager.OpenChannel(m_manager.ServiceName, m_manager.User.Name);
					ISessionContext context = (ISessionContext)events;
					foreach (KeyValuePair<string, string> pair in m_environment) {
						context.Environment[pair.Key] = pair.Value;
					}
					context.Environment["SSH_CLIENT"] = m_session.Host;
					Open(events, m_command);
					status = events.ExitCode;
					events.OnExit();
				} catch (Exception ex) {
					m_session.Log(LogLevel.Error, "Channel {0}: {1}", m_id, ex);
				}
				Send(new ChannelMessage(ReturnCode.ChannelRequest, m_remoteId, "exit-status", false, status));
				Send(new ChannelMessage(ReturnCode.ChannelEof, m_remoteId));
				Close();
			});
		}

		public void Open(ISessionEvents events, string type) {
			m_events = events;
			events.OnOpen(this, type);
		}

		/// <summary>
		/// Sends CLOSE once, whichever side closes first, and stops the senders.
		/// </summary>
		public void Close() {
			bool send;
			lock (m_lock) {
				send = !m_closeSent;
				m_closeSent = true;
				m_closed = true;
				Monitor.PulseAll(m_lock);
			}
			if (send) {
				Send(new ChannelMessage(ReturnCode.ChannelClose, m_remoteId));
				if (m_events != null) {
					m_events.OnClose();
				}
			}
		}

		private void Send(Packet packet) {
			try {
				m_session.SendPacket(packet);
			} catch (Exception ex) {
				m_session.Log(LogLevel.Warning, "Channel {0}: {1}", m_id, ex.Message);
			}
		}

		/// <summary>
		/// Sends what output holds as channel data and what error holds as extended data (stderr), in
		/// packets that fit the client's window and packet size. Client data is copied to input.
		/// </summary>
		public void Pump(Stream input, Stream output, Stream error) {
			if (input != null) {
				byte[] received = new byte[m_buffer.Count];
				input.Write(received, 0, Read(received, 0, received.Length));
			}
			SendStream(output, ReturnCode.ChannelData);
			SendStream(error, ReturnCode.ChannelExtendedData);
		}

		private void SendStream(Stream stream, ReturnCode code) {
			if (stream == null) {
				return;
			}
			byte[] chunk = new byte[m_remoteMaximumPacket];
			while (true) {
				int count;
				lock (m_lock) {
					while (m_remoteWindow == 0 && !m_closed) {
						Monitor.Wait(m_lock);
					}
					if (m_closed) {
						return;
					}
					count = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, m_remoteWindow));
					m_remoteWindow -= count;
				}
				if (count == 0) {
					return;
				}
				byte[] data = new byte[count];
				Array.Copy(chunk, data, count);
				m_session.SendPacket(code == ReturnCode.ChannelData ? new ChannelMessage(code, m_remoteId, data) : new ChannelMessage(code, m_remoteId, 1, data));
				m_bytesSent += count;
			}
		}

		/// <summary>
		/// Waits until the client's window has room or the channel closes.
		/// </summary>
		public bool Wait(int timeout, bool exitContext) {
			lock (m_lock) {
				return m_remoteWindow > 0 || m_closed || Monitor.Wait(m_lock, timeout, exitContext);
			}
		}

		/// <summary>
		/// Takes client data out of the buffer and gives its room back to the client's window.
		/// </summary>
		public int Read(byte[] buffer, int offset, int count) {
			int read = m_buffer.Read(buffer, offset, count);
			if (read > 0) {
				Send(new ChannelMessage(ReturnCode.ChannelWindowAdjust, m_remoteId, read));
			}
			return read;
		}

		public int ReadAt(int stream, byte[] buffer, int offset, int count) {
			throw new NotSupportedException();
		}

		public void Reset() {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Output is sent as it is written, so nothing waits here.
		/// </summary>
		public void Flush() {
		}

		public void FlushTo(int count) {
		}
	}
}
