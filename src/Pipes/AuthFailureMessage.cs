using System;

namespace Pipes {
	/// <summary>
	/// SSH_MSG_USERAUTH_FAILURE: the methods that may continue, and the partial success flag.
	/// </summary>
	internal class AuthFailureMessage : Packet {
		private readonly bool m_partial;
		private readonly string[] m_methods;

		public AuthFailureMessage(bool partial, string[] methods)
			: base(ReturnCode.UserAuthFailure) {
			m_partial = partial;
			m_methods = methods;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteString(String.Join(",", m_methods));
			packet.WriteBoolean(m_partial);
		}
	}
}
