namespace Pipes {
	using System.Collections.Generic;
	using Prilario.Logging;

	/// <summary>
	/// Manages the channels of the connection service.
	/// </summary>
	abstract class ChannelManager : ConnectionService {
		private readonly object m_syncRoot;
		private SessionBase m_processor;
		private readonly Dictionary<int, ChannelHandler> m_channelsById;
		private readonly IConnector m_session;
		private int m_nextChannelId;

		/// <summary>
		/// Creates a new instance of the <see cref="ChannelManager"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		public ChannelManager(IConnector session) {
			this.m_syncRoot = new object();
			this.m_channelsById = new Dictionary<int, ChannelHandler>();
			this.m_session = session;
		}

		/// <summary>
		/// Returns the service name.
		/// </summary>
		public override string ServiceName {
			get { return "ssh-connection"; }
		}

		/// <summary>
		/// Returns active channels.
		/// </summary>
		/// <returns>Channels.</returns>
		public override IChannel[] GetChannels() {
			List<IChannel> channels = new List<IChannel>();
			lock (m_syncRoot) {
				foreach (IChannel channel in m_channelsById.Values) {
					// Reserved slots still hold null and are skipped.
					if (channel != null) {
						channels.Add(channel);
					}
				}
			}
			return channels.ToArray();
		}

		/// <summary>
		/// Returns the user's paths.
		/// </summary>
		public override IPathContext Paths {
			get { return m_session.Paths; }
		}

		/// <summary>
		/// Creates a new channel.
		/// </summary>
		/// <returns>Channel Id.</returns>
		internal int AllocateChannelId() {
			int ret;
			lock (m_syncRoot) {
				int id = m_nextChannelId;
				// Skips ids still in use, so an id is never handed out twice while its channel is
				// open.
				do {
					id = m_nextChannelId;
					m_nextChannelId++;
				} while (m_channelsById.ContainsKey(id));
				// A null placeholder reserves the id until RegisterChannel fills it in.
				m_channelsById.Add(id, null);
				ret = id;
			}
			return ret;
		}

		/// <summary>
		/// Assignes a channel.
		/// </summary>
		/// <param name="id">Channel Id.</param>
		/// <param name="channel">Channel.</param>
		internal void RegisterChannel(int id, ChannelHandler channel) {
			lock (m_syncRoot) {
				// The indexer replaces the reserved null placeholder.
				m_channelsById[id] = channel;
			}
		}

		/// <summary>
		/// Removes the channel.
		/// </summary>
		/// <param name="id">Channel Id.</param>
		internal void RemoveChannel(int id) {
			lock (m_syncRoot) {
				// Removing an unknown id is treated as a protocol error and ends the connection.
				if (!m_channelsById.ContainsKey(id)) {
					throw new SshException(true, DisconnectReason.ProtocolError, string.Format("Channel {0} does not exist.", id));
				}
				m_channelsById.Remove(id);
			}
		}

		/// <summary>
		/// Returns a channel by Id.
		/// </summary>
		/// <param name="id">Channel Id.</param>
		/// <returns>Channel.</returns>
		internal ChannelHandler GetChannel(int id) {
			ChannelHandler channel;
			lock (m_syncRoot) {
				// An unknown id ends the connection; a reserved id that is not yet filled returns
				// null.
				if (!m_channelsById.TryGetValue(id, out channel)) {
					throw new SshException(true, DisconnectReason.ProtocolError, string.Format("Channel {0} does not exist.", id));
				}
			}
			return channel;
		}

		/// <summary>
		/// Configures the request.
		/// </summary>
		/// <param name="processor">Processor.</param>
		protected internal override void SetTransport(SessionBase processor) {
			this.m_processor = processor;
		}

		/// <summary>
		/// Closes all channels.
		/// </summary>
		protected internal override void CloseAllChannels() {
			lock (m_syncRoot) {
				foreach (ChannelHandler channel in m_channelsById.Values) {
					// Reserved slots still hold null and are skipped.
					if (channel != null) {
						m_processor.Log(LogLevel.Verbose, string.Format("Shutting down channel {0}.", channel.Id));
						channel.Close();
					}
				}
				// Runs under the lock, so no channel can be added or removed while shutdown is in
				// progress.
				m_channelsById.Clear();
			}
		}

		/// <summary>
		/// Opens the service for the user.
		/// </summary>
		/// <param name="serviceName">Service name.</param>
		/// <param name="userName">User name.</param>
		/// <returns>Session events.</returns>
		internal ISessionEvents OpenChannel(string serviceName, string userName) {
			return m_session.Connect(userName, serviceName);
		}
	}
}
