namespace Pipes {
	/// <summary>
	/// SSH_MSG_USERAUTH_INFO_REQUEST (RFC 4256): prompts for the client to answer, each with its
	/// echo flag. Null prompts means none.
	/// </summary>
	internal class KeyboardInteractivePrompt : Packet {
		private readonly string m_name;
		private readonly string m_instruction;
		private readonly string[] m_prompts;
		private readonly bool[] m_echos;

		public KeyboardInteractivePrompt(string name, string instruction, string[] prompts, bool[] echos)
			: base(ReturnCode.UserAuthInfoRequest) {
			m_name = name;
			m_instruction = instruction;
			m_prompts = prompts;
			m_echos = echos;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteString(m_name);
			packet.WriteString(m_instruction);
			packet.WriteString("");
			if (m_prompts == null) {
				packet.WriteInt32(0);
				return;
			}
			packet.WriteInt32(m_prompts.Length);
			for (int i = 0; i < m_prompts.Length; i++) {
				packet.WriteString(m_prompts[i]);
				packet.WriteBoolean(m_echos[i]);
			}
		}
	}
}
