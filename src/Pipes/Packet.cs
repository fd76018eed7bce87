namespace Pipes {
	/// <summary>
	/// An SSH message: the code byte followed by the body that WriteBody writes.
	/// </summary>
	internal abstract class Packet : IPacket {
		protected readonly ReturnCode _packetType;

		protected Packet(ReturnCode type) {
			_packetType = type;
		}

		public ReturnCode Code {
			get { return _packetType; }
		}

		public void WriteTo(PacketBuffer packet) {
			packet.WriteByte((byte)_packetType);
			WriteBody(packet);
		}

		protected abstract void WriteBody(PacketBuffer packet);
	}
}
