namespace Pipes {
	/// <summary>
	/// SSH_MSG_USERAUTH_BANNER: a message for the client to show, with an empty language tag.
	/// </summary>
	internal class BannerMessage : Packet {
		private readonly string m_message;

		public BannerMessage(string message)
			: base(ReturnCode.UserAuthBanner) {
			m_message = message;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteString(m_message);
			packet.WriteString("");
		}
	}
}
