namespace Pipes {
	/// <summary>
	/// The sign-in stage of a session: it handles the user-auth messages until a user is signed in.
	/// </summary>
	internal abstract class Authentication {
		/// <summary>
		/// Handles one user-auth message; returns false once the user is signed in.
		/// </summary>
		public abstract bool ProcessPacket(ReturnCode type, PacketBuffer reader);

		/// <summary>
		/// Returns the service for the signed-in user.
		/// </summary>
		public abstract ConnectionService CreateSession();

		/// <summary>
		/// Called when sign-in begins; a server sends nothing and waits for the client.
		/// </summary>
		public virtual void Start() {
		}
	}
}
