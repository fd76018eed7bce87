namespace Pipes {
	/// <summary>
	/// SSH_MSG_GLOBAL_REQUEST: the request name and whether a reply is wanted.
	/// </summary>
	internal class GlobalRequest {
		public readonly string Name;
		public readonly bool WantReply;

		public GlobalRequest(PacketBuffer data) {
			Name = data.ReadString();
			WantReply = data.ReadBoolean();
		}
	}

	/// <summary>
	/// SSH_MSG_REQUEST_SUCCESS, with no request-specific data.
	/// </summary>
	internal class RequestSuccessMessage : Packet {
		public RequestSuccessMessage() : base(ReturnCode.RequestSuccess) {
		}

		protected override void WriteBody(PacketBuffer packet) {
		}
	}

	/// <summary>
	/// SSH_MSG_CHANNEL_OPEN: channel type, sender channel, initial window and maximum packet.
	/// </summary>
	internal class ChannelOpenRequest {
		public readonly string ChannelType;
		public readonly int SenderChannel;
		public readonly uint WindowSize;
		public readonly int MaximumPacket;

		public ChannelOpenRequest(PacketBuffer data) {
			ChannelType = data.ReadString();
			SenderChannel = data.ReadInt32();
			WindowSize = (uint)data.ReadInt32();
			MaximumPacket = data.ReadInt32();
		}
	}

	internal class ChannelOpenConfirmation : ChannelMessage {
		/// <summary>
		/// The largest data packet this side takes.
		/// </summary>
		public const int MaximumPacket = 32768;
		public readonly int Sender;

		public ChannelOpenConfirmation(int recipient, int sender, int windowSize)
			: base(ReturnCode.ChannelOpenConfirmation, recipient, sender, windowSize, MaximumPacket) {
			Sender = sender;
		}
	}

	internal class ChannelOpenFailure : ChannelMessage {
		public ChannelOpenFailure(int recipient, ChannelOpenFailureReason reason, string description)
			: base(ReturnCode.ChannelOpenFailure, recipient, (int)reason, description, "") {
		}
	}

	/// <summary>
	/// A message to a channel of the peer: the recipient channel, then the fields in order (int as
	/// uint32, string, bool, byte[] as string). Window adjust, data, extended data,
	/// EOF, CLOSE, requests and their replies.
	/// </summary>
	internal class ChannelMessage : Packet {
		private readonly int m_recipient;
		private readonly object[] m_fields;

		public ChannelMessage(ReturnCode code, int recipient, params object[] fields) : base(code) {
			m_recipient = recipient;
			m_fields = fields;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteInt32(m_recipient);
			foreach (object field in m_fields) {
				if (field is string) {
					packet.WriteString((string)field);
				} else if (field is bool) {
					packet.WriteBoolean((bool)field);
				} else if (field is byte[]) {
					packet.WriteString((byte[])field);
				} else {
					packet.WriteInt32(System.Convert.ToInt32(field));
				}
			}
		}
	}
}
