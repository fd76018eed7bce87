namespace Pipes {
	/// <summary>
	/// SSH_MSG_KEXINIT. Payload holds the message exactly as sent or received, code byte included,
	/// for the exchange hash.
	/// </summary>
	internal class KeyExchangeInit : Packet {
		/// <summary>
		/// The ten name-lists in their order: key exchange, host key, then ciphers, MACs, compression and
		/// languages, each client to server and then server to client.
		/// </summary>
		public readonly string[][] NameLists = new string[10][];
		private readonly byte[] m_cookie;
		private readonly byte[] m_payload;

		public KeyExchangeInit(PacketBuffer data) : base(ReturnCode.KexInit) {
			int start = data.Position - 1;
			m_cookie = data.ReadBytes(16);
			for (int i = 0; i < NameLists.Length; i++) {
				NameLists[i] = data.ReadString().Split(',');
			}
			data.ReadBoolean();
			data.ReadInt32();
			data.Position = start;
			m_payload = data.ReadBytes(data.Length - start);
		}

		public KeyExchangeInit(string[] kex, string[] hostKeys, string[] ciphers, string[] macs, string[] compressions) : base(ReturnCode.KexInit) {
			m_cookie = CryptoRandom.GetBytes(16);
			string[][] lists = { kex, hostKeys, ciphers, ciphers, macs, macs, compressions, compressions, new string[0], new string[0] };
			lists.CopyTo(NameLists, 0);
			PacketBuffer buffer = new PacketBuffer();
			WriteTo(buffer);
			m_payload = buffer.ToByteArray();
		}

		public byte[] Payload {
			get { return m_payload; }
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteBytes(m_cookie);
			foreach (string[] list in NameLists) {
				packet.WriteString(string.Join(",", list));
			}
			packet.WriteBoolean(false);
			packet.WriteInt32(0);
		}
	}
}
