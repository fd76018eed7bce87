using System.Security.Principal;

namespace Pipes {
	/// <summary>
	/// The service a signed-in user gets: it takes the connection protocol's messages.
	/// </summary>
	internal abstract class ConnectionService {
		public abstract string ServiceName { get; }

		public abstract IChannel[] GetChannels();

		public abstract IPathContext Paths { get; }

		/// <summary>
		/// The signed-in user.
		/// </summary>
		public IIdentity User { get; set; }

		protected internal abstract void SetTransport(SessionBase processor);

		protected internal abstract void CloseAllChannels();

		protected internal abstract void DispatchPacket(ReturnCode type, PacketBuffer data);
	}
}
