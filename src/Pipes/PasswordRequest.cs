using System;

namespace Pipes {
	/// <summary>
	/// A received SSH_MSG_USERAUTH_REQUEST (RFC 4252); the password and public key fields are read
	/// only for their methods.
	/// </summary>
	internal class PasswordRequest {
		private readonly string m_userName;
		private readonly string m_serviceName;
		private readonly string m_methodName;
		private readonly SecretString m_password;
		private readonly SecretString m_newPassword;
		private readonly string m_keyAlgorithm;
		private readonly byte[] m_keyBlob;
		private readonly byte[] m_signature;

		public PasswordRequest(PacketBuffer reader) {
			try {
				m_userName = reader.ReadString();
				m_serviceName = reader.ReadString();
				m_methodName = reader.ReadString();
				switch (m_methodName) {
					case "password":
						bool change = reader.ReadBoolean();
						m_password = new SecretString(reader.ReadString());
						if (change) {
							m_newPassword = new SecretString(reader.ReadString());
						}
						break;

					case "publickey":
						bool signed = reader.ReadBoolean();
						m_keyAlgorithm = reader.ReadString();
						m_keyBlob = reader.ReadBinaryString();
						if (signed) {
							// The signature blob is the algorithm name then the signature bytes.
							var signature = new PacketBuffer(reader.ReadBinaryString());
							signature.ReadString();
							m_signature = signature.ReadBinaryString();
						}
						break;
				}
			} catch (Exception ex) {
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
			}
		}

		/// <summary>
		/// User name.
		/// </summary>
		public string UserName {
			get { return m_userName; }
		}

		/// <summary>
		/// Service name.
		/// </summary>
		public string ServiceName {
			get { return m_serviceName; }
		}

		/// <summary>
		/// Method name.
		/// </summary>
		public string MethodName {
			get { return m_methodName; }
		}

		/// <summary>
		/// Password.
		/// </summary>
		public SecretString Password {
			get { return m_password; }
		}

		/// <summary>
		/// New password, or null when no change is asked.
		/// </summary>
		public SecretString NewPassword {
			get { return m_newPassword; }
		}

		/// <summary>
		/// Public key algorithm name.
		/// </summary>
		public string KeyAlgorithm {
			get { return m_keyAlgorithm; }
		}

		/// <summary>
		/// Public key blob.
		/// </summary>
		public byte[] KeyBlob {
			get { return m_keyBlob; }
		}

		/// <summary>
		/// Raw signature bytes, or null when the request carries no signature.
		/// </summary>
		public byte[] Signature {
			get { return m_signature; }
		}
	}
}
