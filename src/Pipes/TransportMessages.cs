/*
 * Packet types of the SSH transport layer, each built either from a received PacketBuffer or from
 * values to send. WriteBody writes the fields that follow the message code given to the base
 * constructor. The reading constructors take fields in wire order, so each must read what the
 * matching WriteBody writes, apart from trailing fields it leaves unread. ServiceRequest only
 * reads and ServiceAccept only writes.
 */
namespace Pipes {
	/// <summary>
	/// SSH_MSG_DISCONNECT: reason code, description and language tag.
	/// </summary>
	internal class DisconnectMessage : Packet {
		private readonly DisconnectReason m_reason;
		private readonly string m_message;

		public DisconnectMessage(PacketBuffer data) : base(ReturnCode.Disconnect) {
			// The reason code comes first on the wire as a 32-bit integer; the language tag after
			// the description is left unread.
			m_reason = (DisconnectReason)data.ReadInt32();
			m_message = data.ReadString();
		}

		public DisconnectMessage(DisconnectReason reason, string message) : base(ReturnCode.Disconnect) {
			m_reason = reason;
			m_message = message;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteInt32((int)m_reason);
			packet.WriteString(m_message);
			// The third field, the language tag, is always written as an empty string.
			packet.WriteString("");
		}
	}

	/// <summary>
	/// SSH_MSG_UNIMPLEMENTED: the sequence number of the packet that was not understood.
	/// </summary>
	internal class UnimplementedMessage : Packet {
		private readonly uint m_sequence;

		public UnimplementedMessage(PacketBuffer data) : base(ReturnCode.Unimplemented) {
			m_sequence = (uint)data.ReadInt32();
		}

		public UnimplementedMessage(uint sequence) : base(ReturnCode.Unimplemented) {
			m_sequence = sequence;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteInt32((int)m_sequence);
		}
	}

	/// <summary>
	/// SSH_MSG_DEBUG, which the session reads and otherwise ignores.
	/// </summary>
	internal class DebugMessage : Packet {
		private readonly string m_message;

		public DebugMessage(PacketBuffer data) : base(ReturnCode.Debug) {
			// The always-display flag is read only to move past it; outgoing messages send it as
			// false.
			data.ReadBoolean();
			m_message = data.ReadString();
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteBoolean(false);
			packet.WriteString(m_message);
			packet.WriteString("");
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_REQUEST.
	/// </summary>
	internal class ServiceRequest {
		public readonly string ServiceName;

		public ServiceRequest(PacketBuffer data) {
			ServiceName = data.ReadString();
		}
	}

	/// <summary>
	/// SSH_MSG_SERVICE_ACCEPT.
	/// </summary>
	internal class ServiceAccept : Packet {
		private readonly string m_serviceName;

		public ServiceAccept(string serviceName) : base(ReturnCode.ServiceAccept) {
			m_serviceName = serviceName;
		}

		protected override void WriteBody(PacketBuffer packet) {
			packet.WriteString(m_serviceName);
		}
	}
}
