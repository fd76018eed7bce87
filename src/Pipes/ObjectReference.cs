/*
 * Client-side handle for a remote object id; when the garbage collector finalizes it, the owning
 * broker queues that id for release.
 */
using System;

namespace Pipes {
	internal class ObjectReference {
		private readonly RemoteObjectBroker m_manager;
		private readonly Guid m_id;

		public ObjectReference(RemoteObjectBroker manager, Guid id) {
			Console.WriteLine("create: {0}", id);
			m_manager = manager;
			m_id = id;
		}

		public RemoteObjectBroker Owner {
			get { return m_manager; }
		}

		public Guid ObjectId {
			get { return m_id; }
		}

		public byte[] ToBytes() {
			return m_id.ToByteArray();
		}

		~ObjectReference() {
			Console.WriteLine("destroy: {0}", m_id);
			if (m_manager != null) {
				m_manager.ReleaseObject(this);
			}
		}
	}
}
