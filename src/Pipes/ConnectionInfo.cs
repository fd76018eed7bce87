using System;

namespace Pipes {
	/// <summary>
	/// A session's details as SessionBase.GetChannel fills them in; passed by value over the object
	/// link.
	/// </summary>
	internal class ConnectionInfo : IDataObject {
		public int Id;
		public string User;
		public string Client;
		public DateTime Created;
		public string RemoteEndPoint;
		public string LocalEndPoint;
		public long BytesRead;
		public long BytesWritten;

		public override string ToString() {
			return string.Format("#{0} user={1} client={2} remote={3} local={4} read={5} written={6}", Id, User, Client, RemoteEndPoint, LocalEndPoint, BytesRead, BytesWritten);
		}
	}
}
