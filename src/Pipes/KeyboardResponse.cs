using System;

namespace Pipes {
	/// <summary>
	/// A received SSH_MSG_USERAUTH_INFO_RESPONSE (RFC 4256).
	/// </summary>
	internal class KeyboardResponse {
		private readonly string[] m_responses;

		public KeyboardResponse(PacketBuffer reader) {
			try {
				m_responses = new string[reader.ReadInt32()];
				for (int i = 0; i < m_responses.Length; i++) {
					m_responses[i] = reader.ReadString();
				}
			} catch (Exception ex) {
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex);
			}
		}

		/// <summary>
		/// Responses, in the order of the prompts.
		/// </summary>
		public string[] Responses {
			get { return m_responses; }
		}
	}
}
