namespace Pipes {
	using System;
	using Prilario.Logging;

	/// <summary>
	/// Authenticate user packet.
	/// </summary>
	internal class UserAuthHandler : Authentication {
		private readonly SshSession m_host;
		private readonly IUserStore m_users;
		private string m_userName;
		private string m_serviceName;
		private IConnector m_session;
		private IAuthenticator m_iterator;
		private int m_attempts;
		private bool m_banner;
		private string m_bannerMessage;

		/// <summary>
		/// Creates a new instance of the <see cref="UserAuthHandler"/> class.
		/// </summary>
		/// <param name="host">Host.</param>
		/// <param name="server">Server.</param>
		public UserAuthHandler(SshSession host, IServer server) {
			m_host = host;
			// The attempt limit comes from the host; zero or a negative value means practically
			// unlimited, capped at Int16.MaxValue.
			m_users = server.GetUsers();
			m_attempts = host.MaxAttempts;
			if (m_attempts <= 0) {
				m_attempts = Int16.MaxValue;
			}
		}

		/// <summary>
		/// Sets banner message.
		/// </summary>
		/// <param name="message">Message.</param>
		public void SetBanner(string message) {
			if (message != null) {
				// Carriage returns are stripped and the result is trimmed, so a whitespace-only
				// banner counts as no banner.
				message = message.Replace("\r", "").Trim();
			}
			if (String.IsNullOrEmpty(message)) {
				m_bannerMessage = null;
				return;
			}
			// A trailing newline is appended so the client shows the banner as a complete line.
			m_bannerMessage = message + "\n";
		}

		/// <summary>
		/// Creates the session of the authenticated user.
		/// </summary>
		/// <returns>The service for the authenticated user.</returns>
		public override ConnectionService CreateSession() {
			return m_host.CreateService(m_userName, m_session);
		}

		/// <summary>
		/// Process the packet.
		/// </summary>
		/// <param name="type">Type.</param>
		/// <param name="reader">Reader.</param>
		/// <returns><see langword="true"/> to process more packet.</returns>
		public override bool ProcessPacket(ReturnCode type, PacketBuffer reader) {
			// Returning false means authentication succeeded and the caller should stop feeding
			// packets to this handler.
			switch (type) {
				case ReturnCode.UserAuthRequest:
					var request = new PasswordRequest(reader);
					return ProcessRequest(request);

				case ReturnCode.UserAuthInfoResponse:
					// An info response is only accepted while a keyboard-interactive exchange is
					// running; otherwise it falls through to a protocol error.
					if (m_iterator != null) {
						var keyboardInteractive = new KeyboardResponse(reader);
						return ProcessResponses(keyboardInteractive);
					}
					break;
			}
			throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet.");
		}

		/// <summary>
		/// Processes the authentication request packet.
		/// </summary>
		/// <param name="packet">Packet.</param>
		/// <returns><see langword="true"/> to process more packet.</returns>
		private bool ProcessRequest(PasswordRequest packet) {
			// Check the service and user.
			if (m_userName != packet.UserName || m_serviceName != packet.ServiceName) {
				// A change of user or service starts over: any keyboard-interactive exchange in
				// progress is dropped, so its state cannot carry over to another identity.
				m_userName = packet.UserName;
				m_serviceName = packet.ServiceName;
				if (m_iterator != null) {
					m_iterator.Cancel();
					m_iterator = null;
				}
			}

			if (!m_users.IsAllowed(m_userName, m_serviceName)) {
				throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Unsupported service.");
			}

			// Check host banner.
			if (!m_banner) {
				// The banner is sent at most once per connection, before the first failure or
				// success reply.
				if (m_bannerMessage != null) {
					var message = new BannerMessage(m_bannerMessage);
					m_host.SendPacket(message);
				}
				m_banner = true;
			}

			byte[] keyBlob;
			SshPublicKey key;
			PacketBuffer data;
			byte[] signature;
			byte[] signedData;
			string keyAlgorithm;

			// A request with no method name costs one attempt and gets a failure reply.
			if (packet.MethodName == null) {
				RejectAttempt();
				return true;
			}

			switch (packet.MethodName) {
				case "password":
					var password = new PasswordCredential(packet.Password);
					// A new password is only accepted after the old one checks out; sign-in then
					// continues with the new password.
					if (packet.NewPassword != null) {
						var passwordNew = new PasswordCredential(packet.NewPassword);
						if (!m_users.ChangePassword(m_userName, password, passwordNew)) {
							RejectAttempt();
							return true;
						}
						m_host.Log(LogLevel.Info, "Password changed for '{0}'.", m_userName);
						password = passwordNew;
					}
					m_session = m_users.Authenticate(m_userName, m_serviceName, password);
					if (m_session == null) {
						m_host.Log(LogLevel.Info, "Invalid password for '{0}'.", m_userName);
						RejectAttempt();
						return true;
					}
					m_host.SendPacket(new AuthSuccessMessage());
					return false;

				case "keyboard-interactive":
					m_iterator = m_users.CreateAuthenticator(m_userName, m_serviceName);
					if (m_iterator == null) {
						// When the user store supplies no prompt sequence, a single "Password: "
						// prompt is used.
						m_iterator = new PasswordPromptHandler(m_users, m_serviceName, m_userName);
					}
					SendPrompt();
					return true;

				case "publickey":
					// Only "ssh-rsa" and "ssh-dss" keys are considered; other algorithms get a
					// plain failure without using up an attempt.
					if (!((keyAlgorithm = packet.KeyAlgorithm) == "ssh-rsa" || keyAlgorithm == "ssh-dss")) {
						SendFailure();
						return true;
					}
					keyBlob = packet.KeyBlob;
					key = new SshPublicKey(keyBlob);
					// The algorithm encoded inside the key blob must match the declared one; a
					// mismatch ends the connection.
					if (key.AlgorithmName != packet.KeyAlgorithm) {
						throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected key algorithm.");
					}
					signature = packet.Signature;
					if (!m_users.CanAuthenticate(m_userName, m_serviceName, key.Key)) {
						// A probe without a signature does not use up an attempt; only a signed
						// request for an unknown key counts.
						if (signature != null) {
							RejectAttempt();
						} else {
							SendFailure();
						}
						return true;
					}

					// Signature probe: the key is acceptable, so the algorithm and key blob are
					// echoed back and the client then signs.
					if (signature == null) {
						m_host.SendPacket(new PublicKeyOkMessage(packet.KeyAlgorithm, keyBlob));
						return true;
					}

					// The verified data is the session identifier followed by the request fields,
					// in this exact order; a change in any field or in the order makes every
					// signature fail.
					data = new PacketBuffer();
					data.WriteString(m_host.SessionIdentifier);
					// The user-auth request message number is written as part of the signed data.
					data.WriteByte((byte)ReturnCode.UserAuthRequest);
					data.WriteString(m_userName);
					data.WriteString(m_serviceName);
					data.WriteString(packet.MethodName);
					// The true flag stands for "signature present", as in the request that was
					// signed.
					data.WriteBoolean(true);
					data.WriteString(packet.KeyAlgorithm);
					data.WriteString(keyBlob);

					signedData = data.ToByteArray();
					if (!key.Key.Verify(signedData, HashKind.Sha1, signature)) {
						m_host.Log(LogLevel.Info, "Invalid signature of '{0}'.", m_userName);
						RejectAttempt();
						return true;
					}

					m_session = m_users.Authenticate(m_userName, m_serviceName, key.Key);
					if (m_session == null) {
						m_host.Log(LogLevel.Info, "Unable to authenticate '{0}' using a private key.", m_userName);
						RejectAttempt();
						return true;
					}

					m_host.SendPacket(new AuthSuccessMessage());
					return false;

				case "none":
					// "none" succeeds only if the user store accepts the bare socket for this
					// user; otherwise the client gets the method list and no attempt is used.
					m_session = m_users.Authenticate(m_userName, m_serviceName, m_host.Socket);
					if (m_session == null) {
						SendFailure();
						return true;
					}
					m_host.SendPacket(new AuthSuccessMessage());
					return false;

				default:
					SendFailure();
					return true;
			}
		}

		/// <summary>
		/// Sends an unsuccessful packet.
		/// </summary>
		private void SendFailure() {
			// The false flag marks this as a full failure, not partial success; the list names the
			// methods the client may try next.
			m_host.SendPacket(new AuthFailureMessage(false, new string[] { "password", "publickey", "keyboard-interactive" }));
		}

		/// <summary>
		/// Handles an invalid authentication attempt.
		/// </summary>
		private void RejectAttempt() {
			// When the count reaches zero the connection is dropped instead of sending another
			// failure reply.
			m_attempts--;
			if (m_attempts <= 0) {
				throw new SshException(true, DisconnectReason.ByApplication, "Authentication canceled.");
			}
			SendFailure();
		}

		/// <summary>
		/// Processes the 'keyboard-Interactive' packet.
		/// </summary>
		/// <param name="packet">Packet.</param>
		/// <returns><see langword="true"/> to process more message.</returns>
		private bool ProcessResponses(KeyboardResponse packet) {
			// Wrong responses use up an attempt; right responses with no session yet lead to the
			// next round of prompts.
			if (!m_iterator.SetResponses(packet.Responses)) {
				m_host.Log(LogLevel.Info, "Invalid responses for '{0}'.", m_userName);
				RejectAttempt();
				return true;
			}

			// A null session means the exchange is not finished, so another prompt is sent.
			m_session = m_iterator.Complete();
			if (m_session == null) {
				SendPrompt();
			} else {
				m_host.SendPacket(new AuthSuccessMessage());
				return false;
			}
			return true;
		}

		/// <summary>
		/// Makes iteration step.
		/// </summary>
		private void SendPrompt() {
			string name, instruction;
			string[] prompts;
			bool[] echos;
			m_iterator.GetPrompts(out name, out instruction, out prompts, out echos);
			m_host.SendPacket(new KeyboardInteractivePrompt(name, instruction, prompts, echos));
		}

		/// <summary>
		/// Iterator.
		/// </summary>
		private class PasswordPromptHandler : IAuthenticator {
			private readonly IUserStore m_users;
			private readonly string m_serviceName;
			private readonly string m_userName;
			private bool m_first;
			private IConnector m_session;

			/// <summary>
			/// Creates a new instance of the <see cref="PasswordPromptHandler"/> class.
			/// </summary>
			/// <param name="users">Users.</param>
			/// <param name="serviceName">Service name.</param>
			/// <param name="userName">User name.</param>
			public PasswordPromptHandler(IUserStore users, string serviceName, string userName) {
				m_users = users;
				m_serviceName = serviceName;
				m_userName = userName;
			}

			/// <summary>
			/// Returns an authentication request.
			/// </summary>
			/// <param name="name">Authentication request name.</param>
			/// <param name="instruction">Authentication request instruction.</param>
			/// <param name="prompts">Prompts.</param>
			/// <param name="echos">Echos.</param>
			void IAuthenticator.GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echos) {
				// Only the first call yields a prompt; later calls return nulls, ending the
				// sequence after one password.
				if (m_first) {
					name = null;
					instruction = null;
					prompts = null;
					echos = null;
					return;
				}
				m_first = true;
				name = "";
				instruction = "";
				prompts = new string[1] { "Password: " };
				// The single echo flag stays false, so the client should not echo the password.
				echos = new bool[1];
			}

			/// <summary>
			/// Returns an authentication session.
			/// </summary>
			/// <returns>An authentication session.</returns>
			IConnector IAuthenticator.Complete() {
				return m_session;
			}

			/// <summary>
			/// Verifies responses.
			/// </summary>
			/// <param name="responses">Responses.</param>
			/// <returns><see langword="true"/> if the responses are valid.</returns>
			bool IAuthenticator.SetResponses(string[] responses) {
				// Exactly one answer is accepted, and only while no session has been established
				// yet.
				if (responses.Length != 1 || m_session != null) {
					return false;
				}
				string password = responses[0];
				m_session = m_users.Authenticate(m_userName, m_serviceName, new PasswordCredential(new SecretString(password)));
				return m_session != null;
			}

			/// <summary>
			/// Clears the session when the exchange is abandoned because the user or service
			/// changed.
			/// </summary>
			void IAuthenticator.Cancel() {
				m_session = null;
			}
		}
	}
}
