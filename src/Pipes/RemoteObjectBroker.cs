/*
 * Client side of the object protocol: remote ids arrive as proxies built around an
 * ObjectReference. Finalized references queue their ids, which SendWithReleases sends as one
 * release command after the next reply comes back.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Pipes {
	internal abstract class RemoteObjectBroker : ObjectTracker {
		private object m_destroyLock = new object();
		private List<Guid> m_destroyList = new List<Guid>();

		protected RemoteObjectBroker() {
		}

		public abstract PacketBuffer CreateMessage();

		public abstract byte[] SendMessage(PacketBuffer message);

		/// <summary>
		/// A null reply is treated as disconnection. Releases go out after the main reply, each
		/// entry an Int32 1 followed by the 16-byte id.
		/// </summary>
		public byte[] SendWithReleases(PacketBuffer reader) {
			byte[] buffer = SendMessage(reader);
			if (buffer == null) {
				throw new InvalidOperationException("Disconnected.");
			}

			Guid[] ids;
			lock (m_destroyLock) {
				ids = m_destroyList.ToArray();
				m_destroyList.Clear();
			}

			if (ids.Length > 0) {
				var release = CreateMessage();
				release.WriteInt32(2);
				release.WriteInt32(ids.Length);

				for (int i = 0; i < ids.Length; i++) {
					release.WriteInt32(1);
					Console.WriteLine("destroying {0}", ids[i]);
					release.WriteBytes(ids[i].ToByteArray());
				}
				Console.WriteLine("command 1");

				SendMessage(release);
			}

			return buffer;
		}

		/// <summary>
		/// Command -1 makes the dispatcher's ProcessRequest return null.
		/// </summary>
		protected void SendDisconnect() {
			var disconnect = CreateMessage();
			disconnect.WriteInt32(-1);

			SendMessage(disconnect);
		}

		internal override Guid ObjectIdFor(object proxy) {
			IPathHolder p = proxy as IPathHolder;
			if (p == null) {
				throw new InvalidOperationException("Unsupported object.");
			}
			return new Guid(p.Reference.ToBytes());
		}

		internal override object ResolveObject(Guid id, Type expectedType) {
			if (!typeof(IPathHolder).IsAssignableFrom(expectedType)) {
				throw new InvalidOperationException("Unsupported type.");
			}

			// Each resolved id gets its own reference, balancing the one count the dispatcher adds
			// per send; the expected type needs a constructor, public or not, that takes that
			// reference.
			var reference = new ObjectReference(this, id);
			return Activator.CreateInstance(expectedType, BindingFlags.CreateInstance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { reference }, System.Globalization.CultureInfo.InvariantCulture);
		}

		internal void ReleaseObject(ObjectReference proxy) {
			Console.WriteLine("destroy");
			// Called from ObjectReference finalizers on the finalizer thread, so the list shares a
			// lock with SendWithReleases.
			lock (m_destroyLock) {
				m_destroyList.Add(proxy.ObjectId);
			}
		}
	}
}
