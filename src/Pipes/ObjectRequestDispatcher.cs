/*
 * Serves remote calls: ProcessRequestStream reads a command code, then invokes a method on a
 * registered object or releases ids, and writes a reply code plus payload. Objects get ids through
 * ObjectIdFor when the serializer sends them. Both maps stay in step with a per-object reference
 * count that release requests lower.
 */
using System;
using System.Collections.Generic;


namespace Pipes {
	abstract class ObjectRequestDispatcher : ObjectTracker {
		private readonly Dictionary<Object, ObjectEntry> m_objToProxy = new Dictionary<object, ObjectRequestDispatcher.ObjectEntry>();
		private readonly Dictionary<Guid, ObjectEntry> m_proxyIdToInfo = new Dictionary<Guid, ObjectRequestDispatcher.ObjectEntry>();

		/// <summary>
		/// Returns null for the disconnect command so the caller can stop serving; otherwise
		/// returns the encoded reply.
		/// </summary>
		public byte[] ProcessRequest(byte[] buffer) {
			PacketBuffer reader = new PacketBuffer(buffer);
			PacketBuffer writer = new PacketBuffer();
			if (!ProcessRequestStream(reader, writer)) {
				return null;
			}
			return writer.ToByteArray();
		}

		public bool ProcessRequestStream(PacketBuffer reader, PacketBuffer writer) {
			int cmd = reader.ReadInt32();
			int code;
			byte[] buffer;

			// Reply codes: 0 carries the invoke result, 1 an encoded exception, and 2 acknowledges
			// releases with an empty payload.
			switch (cmd) {
				case -1:
					return false;

				case 0:
					byte[] clsIdBuffer = reader.ReadBytes(16);
					byte[] idBuffer = reader.ReadBytes(16);
					Guid clsId = new Guid(clsIdBuffer);
					Guid methodId = new Guid(idBuffer);


					// Any failure, including an unknown object id, becomes a code 1 reply instead
					// of propagating.
					try {
						object r = GetObject(clsId);
						buffer = Invoke(methodId.ToString(), r, reader);
						code = 0;
					} catch (Exception ex) {
						Console.WriteLine(ex);
						code = 1;
						buffer = RemoteException.ToResponse(ex);
					}
					break;

				case 2:
					Console.WriteLine("command 2");
					// Each entry carries an Int32 before its 16-byte id, matching the release
					// message that RemoteObjectBroker builds.
					for (int remaining = reader.ReadInt32(); remaining > 0; remaining--) {
						int type = reader.ReadInt32();

						byte[] id = reader.ReadBytes(16);
						ReleaseObject(new Guid(id));
					}
					code = 2;
					buffer = null;
					break;

				default:
					code = 1;
					buffer = RemoteException.ToResponse(new InvalidOperationException("Unsupported command."));
					break;
			}
			writer.WriteInt32(code);
			if (buffer != null) {
				writer.WriteString(buffer);
			} else {
				writer.WriteInt32(0);
			}
			return true;
		}

		private object GetObject(Guid id) {
			if (id == Guid.Empty) {
				return null;
			}
			ObjectEntry proxy;
			if (!m_proxyIdToInfo.TryGetValue(id, out proxy)) {
				throw new InvalidOperationException("Unknown object ID.");
			}
			return proxy.Target;
		}

		internal override Object ResolveObject(Guid id, Type expectedType) {
			object m = GetObject(id);
			if (!expectedType.IsAssignableFrom(m.GetType())) {
				throw new InvalidOperationException("Unknown object ID.");
			}
			return m;
		}

		internal override Guid ObjectIdFor(object obj) {
			if (obj == null) {
				throw new ArgumentNullException("obj");
			}

			ObjectEntry proxy;
			// Lookup uses the object's Equals and GetHashCode, so equal objects share one id.
			if (!m_objToProxy.TryGetValue(obj, out proxy)) {
				proxy = new ObjectEntry(obj);
				m_objToProxy.Add(obj, proxy);
				m_proxyIdToInfo.Add(proxy.Id, proxy);
			} else {
				// Every send of the same object adds one reference, so an object sent twice needs
				// two release entries before both maps drop it.
				proxy.RefCount++;
			}
			Console.WriteLine("using: {0} {1}", proxy.Id, proxy.RefCount);
			return proxy.Id;
		}


		void ReleaseObject(Guid id) {
			Console.WriteLine("destroy: {0}", id);
			ObjectEntry proxy;
			if (!m_proxyIdToInfo.TryGetValue(id, out proxy)) {
				throw new InvalidOperationException("Unknown object ID.");
			}
			proxy.RefCount--;
			if (proxy.RefCount == 0) {
				Console.WriteLine("remove: {0}", id);
				m_proxyIdToInfo.Remove(id);
				m_objToProxy.Remove(proxy.Target);
				proxy.Target = null;
			}
		}

		class ObjectEntry {
			public object Target;
			public Guid Id;
			public int RefCount;

			public ObjectEntry(object obj) {
				Target = obj;
				Id = Guid.NewGuid();
				RefCount = 1;
			}
		}

		protected abstract byte[] Invoke(string method, object obj, PacketBuffer args);
	}
}
