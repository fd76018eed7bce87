/*
 * Ties one server-side connection to the server's shared state. The constructor copies the
 * timeouts and rekey limits from SessionSettings into the session base. The overrides build the
 * negotiation, the key exchange method and the authentication handler from the server's host info,
 * the settings banner and the server object.
 */
using System.Security.Principal;

namespace Pipes {
	/// <summary>
	/// The server side of one SSH connection.
	/// </summary>
	internal class SshSession : SessionBase {
		private readonly IServer m_server;
		private readonly SessionSettings m_settings;

		public SshSession(ISocket socket, int id, IServer server, SessionSettings settings)
			: base(socket, id, SessionKind.Server) {
			m_server = server;
			m_settings = settings;
			// The limits are copied once here, so later changes to the settings object do not
			// reach this session; MaxAttempts, by contrast, is read from the settings on each
			// access.
			InactivityTimeout = settings.InactivityTimeout;
			KeepAliveInterval = settings.KeepAliveInterval;
			AuthenticationTimeout = settings.AuthenticationTimeout;
			RekeyInterval = settings.RekeyInterval;
			RekeyByteLimit = settings.RekeyByteLimit;
		}

		/// <summary>
		/// Sign-in attempts allowed.
		/// </summary>
		public int MaxAttempts {
			get { return m_settings.MaxAttempts; }
		}

		/// <summary>
		/// Creates the connection service of the signed-in user.
		/// </summary>
		public ConnectionService CreateService(string userName, IConnector session) {
			// The identity carries only the user name, as a GenericIdentity.
			ConnectionService service = new ConnectionPacketHandler(session);
			service.User = new GenericIdentity(userName);
			return service;
		}

		internal override KeyExchange CreateNegotiation() {
			return new KeyExchange(this, m_server.GetHostInfo());
		}

		internal override KeyExchangeAlgorithm CreateKeyExchange(string kexAlgorithm, string hostKeyAlgorithm) {
			IHostInfo hostInfo = m_server.GetHostInfo();
			// The host key for the negotiated host key algorithm is fetched before the switch, so
			// every branch receives it.
			SshPublicKey hostKey = new SshPublicKey(hostInfo.GetHostKey(hostKeyAlgorithm));
			switch (kexAlgorithm) {
				case "diffie-hellman-group1-sha1":
				case "diffie-hellman-group14-sha1":
					// Group1 takes the 1024-bit group and group14 the 2048-bit one; for example,
					// "diffie-hellman-group14-sha1" calls GetGroup(2048).
					Buffers group = hostInfo.GetGroup(kexAlgorithm == "diffie-hellman-group1-sha1" ? 1024 : 2048);
					return new KeyExchangeHandler(this, hostInfo, hostKey, group.Prime, group.Generator);
				default:
					// Any other method name uses the handler constructor that takes no prime or
					// generator.
					return new KeyExchangeHandler(this, hostInfo, hostKey);
			}
		}

		internal override Authentication CreateAuthentication() {
			UserAuthHandler handler = new UserAuthHandler(this, m_server);
			// Banner stays null when the settings file gives no banner key.
			handler.SetBanner(m_settings.Banner);
			return handler;
		}
	}
}
