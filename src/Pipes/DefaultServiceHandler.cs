namespace Pipes {

	/// <summary>
	/// Implements the 'ignore' packet.
	/// </summary>
	internal class DefaultServiceHandler : Packet {
		/// <summary>
		/// Creates a new instance of the <see cref="DefaultServiceHandler"/> class.
		/// </summary>
		/// <param name="data">Packet data.</param>
		public DefaultServiceHandler(PacketBuffer data)
			: base(ReturnCode.NewKeys) {
		}

		/// <summary>
		/// Creates a new instance of the <see cref="DefaultServiceHandler"/> class.
		/// </summary>
		public DefaultServiceHandler()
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
