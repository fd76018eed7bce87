namespace Pipes {
	using System;

	/// <summary>
	/// Processes the connection protocol messages.
	/// </summary>
	internal class ConnectionPacketHandler : ChannelManager {
		private SessionBase m_processor;

		/// <summary>
		/// Creates a new instance of the <see cref="ConnectionPacketHandler"/> class.
		/// </summary>
		/// <param name="session">Session.</param>
		public ConnectionPacketHandler(IConnector session)
			: base(session) {
		}

		/// <summary>
		/// Configures the method.
		/// </summary>
		/// <param name="processor">Processor.</param>
		protected internal override void SetTransport(SessionBase processor) {
			base.SetTransport(processor);
			m_processor = processor;
		}

		/// <summary>
		/// Processes a data packet.
		/// </summary>
		/// <param name="type">Packet type.</param>
		/// <param name="data">Packet data.</param>
		protected internal override void DispatchPacket(ReturnCode type, PacketBuffer data) {
			ChannelHandler channel;
			int id;
			switch (type) {
				case ReturnCode.GlobalRequest:
					var request = new GlobalRequest(data);
					// Every global request is accepted without action; success is sent only when
					// the client asked for a reply.
					if (request.WantReply) {
						var response = new RequestSuccessMessage();
						m_processor.SendPacket(response);
					}
					return;

				case ReturnCode.RequestSuccess:
				case ReturnCode.RequestFailure:
				case ReturnCode.ChannelOpenConfirmation:
				case ReturnCode.ChannelOpenFailure:
					// Replies to global requests and channel opens are not expected, as this side sends
					// none.
					throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");

				case ReturnCode.ChannelOpen:
					var open = new ChannelOpenRequest(data);
					// Validate channel type.
					if (open.ChannelType != "session") {
						var openFailure = new ChannelOpenFailure(open.SenderChannel, ChannelOpenFailureReason.UnknownChannelType, "Unsupported channel type.");
						m_processor.SendPacket(openFailure);
						return;
					}

					// The id is reserved before the confirmation is built, so a failure in
					// construction or sending releases it in the finally block.
					id = AllocateChannelId();
					bool success = false;
					try {
						// Create and reply a channel.
						var openCompleted = new ChannelOpenConfirmation(open.SenderChannel, id, 0);
						channel = new ChannelHandler(m_processor, this, open, openCompleted, false);
						RegisterChannel(id, channel);
						m_processor.SendPacket(openCompleted);
						success = true;
					} finally {
						if (!success) {
							RemoveChannel(id);
						}
					}
					return;

				case ReturnCode.ChannelWindowAdjust:
				case ReturnCode.ChannelData:
				case ReturnCode.ChannelExtendedData:
				case ReturnCode.ChannelEof:
				case ReturnCode.ChannelClose:
				case ReturnCode.ChannelRequest:
				case ReturnCode.ChannelSuccess:
				case ReturnCode.ChannelFailure:
					// These packets are requests.
					try {
						// All these messages begin with the recipient channel id; an unknown id
						// ends the connection.
						id = data.ReadInt32();
					} catch (Exception error) {
						throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", error);
					}

					channel = GetChannel(id);

					channel.HandleMessage(type, data);

					// Close the request.
					if (type == ReturnCode.ChannelClose) {
						// The channel is removed only after it has handled its own close message.
						RemoveChannel(id);
					}
					return;
			}
			throw new SshException(true, DisconnectReason.ProtocolError, "Unknown packet received.");
		}
	}
}
