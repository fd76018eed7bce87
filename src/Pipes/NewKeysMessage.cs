namespace Pipes {

	/// <summary>
	/// Implements the 'newkeys' packet.
	/// </summary>
	internal class NewKeysMessage : Packet {
		/// <summary>
		/// Creates a new instance of the <see cref="NewKeysMessage"/> class.
		/// </summary>
		/// <param name="data">Packet data.</param>
		public NewKeysMessage(PacketBuffer data)
			: base(ReturnCode.NewKeys) {
		}

		/// <summary>
		/// Creates a new instance of the <see cref="NewKeysMessage"/> class.
		/// </summary>
		public NewKeysMessage()
			: base(ReturnCode.NewKeys) {
		}

		/// <summary>
		/// Sends the packet.
		/// </summary>
		/// <param name="data">Packet data.</param>
		protected override void WriteBody(PacketBuffer data) {
		}
	}
}
