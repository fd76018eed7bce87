namespace Pipes {
	/// <summary>
	/// SSH_MSG_USERAUTH_SUCCESS: the user is signed in. It has no body.
	/// </summary>
	internal class AuthSuccessMessage : Packet {
		public AuthSuccessMessage()
			: base(ReturnCode.UserAuthSuccess) {
		}

		protected override void WriteBody(PacketBuffer packet) {
		}
	}
}
