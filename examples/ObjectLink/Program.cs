/*
 * Runs a client and a server of the object link in one process. The Broker hands each request's
 * bytes straight to the Dispatcher's ProcessRequest and reads the reply, so there is no transport
 * in between. Main registers a SessionRegistry to get its Guid, then calls Open, Find, Count and a
 * failing Open on it through Broker.Call. Dispatcher.Invoke resolves each method Guid and casts
 * the target to the type that method needs. A ConnectionInfo, an IDataObject, comes back as a
 * copy, while the Session that Find returns is used through a SessionProxy and its
 * ObjectReference.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Pipes;

namespace ObjectLink {
	/// <summary>
	/// Method identifiers shared by both sides. Invoke parses the method string back into a Guid,
	/// so a name that is not in Guid format fails there with a FormatException.
	/// </summary>
	static class Methods {
		public static readonly Guid Open = new Guid("0b7d3c2e-5a41-4f0e-9c1a-000000000001");
		public static readonly Guid Find = new Guid("0b7d3c2e-5a41-4f0e-9c1a-000000000002");
		public static readonly Guid Count = new Guid("0b7d3c2e-5a41-4f0e-9c1a-000000000003");
		public static readonly Guid Describe = new Guid("0b7d3c2e-5a41-4f0e-9c1a-000000000004");
	}

	// Lives on the dispatcher side; the broker side only sees it through references.
	class Session {
		public ConnectionInfo Info;

		public string Describe() {
			return string.Format("{0}@{1} from {2}", Info.User, Info.Client, Info.RemoteEndPoint);
		}
	}

	/// <summary>
	/// Session ids are 1-based list positions and sessions are never removed, so ids stay stable.
	/// For example, the first Open gets Id 1, and Find(1) reads m_sessions[0].
	/// </summary>
	class SessionRegistry {
		private readonly List<Session> m_sessions = new List<Session>();

		public ConnectionInfo Open(string user, string client, int port) {
			// An empty name is rejected here, on the dispatcher side, so the caller sees the error
			// through the reply code. A null name fails on Length instead.
			if (user.Length == 0) {
				throw new ArgumentException("User name is empty.");
			}
			var info = new ConnectionInfo {
				Id = m_sessions.Count + 1, User = user, Client = client, Created = DateTime.UtcNow,
				RemoteEndPoint = "127.0.0.1:" + port, LocalEndPoint = "127.0.0.1:22"
			};
			m_sessions.Add(new Session { Info = info });
			return info;
		}

		public Session Find(int id) {
			// Id 0, or any id above Count, throws ArgumentOutOfRangeException.
			return m_sessions[id - 1];
		}

		public int Count {
			get { return m_sessions.Count; }
		}
	}

	class Dispatcher : ObjectRequestDispatcher {
		/// <summary>
		/// The target's runtime type must match the method: Describe needs a Session and the others
		/// need a SessionRegistry, or the cast throws InvalidCastException.
		/// </summary>
		protected override byte[] Invoke(string method, object obj, PacketBuffer args) {
			Guid id = new Guid(method);
			object result;
			if (id == Methods.Open) {
				// C# evaluates arguments left to right, so user, client and port are read in the
				// order Call wrote them.
				result = ((SessionRegistry)obj).Open(Arg<string>(args), Arg<string>(args), Arg<int>(args));
			} else if (id == Methods.Find) {
				result = ((SessionRegistry)obj).Find(Arg<int>(args));
			} else if (id == Methods.Count) {
				result = ((SessionRegistry)obj).Count;
			} else if (id == Methods.Describe) {
				result = ((Session)obj).Describe();
			} else {
				throw new MissingMethodException(method);
			}
			return Serializer.Serialize(this, result);
		}

		/// <summary>
		/// Each argument is one length-prefixed binary string, which matches the WriteString that
		/// Call makes per argument.
		/// </summary>
		private T Arg<T>(PacketBuffer args) {
			return (T)Serializer.Deserialize(this, typeof(T), args.ReadBinaryString());
		}
	}

	class Broker : RemoteObjectBroker {
		private readonly Dispatcher m_peer;

		public Broker(Dispatcher peer) {
			m_peer = peer;
		}

		public override PacketBuffer CreateMessage() {
			return new PacketBuffer();
		}

		public override byte[] SendMessage(PacketBuffer message) {
			return m_peer.ProcessRequest(message.ToByteArray());
		}

		/// <summary>
		/// Writes an int 0, the raw 16 bytes of the target Guid and of the method Guid, then one
		/// serialized string per argument. The reply is an int code followed by a binary string,
		/// and any code other than 0 is thrown as an exception instead of deserialized.
		/// </summary>
		public T Call<T>(Guid target, Guid method, params object[] args) {
			PacketBuffer message = CreateMessage();
			message.WriteInt32(0);
			message.WriteBytes(target.ToByteArray());
			message.WriteBytes(method.ToByteArray());
			foreach (object arg in args) {
				message.WriteString(Serializer.Serialize(this, arg));
			}
			var reply = new PacketBuffer(SendWithReleases(message));
			int code = reply.ReadInt32();
			byte[] result = reply.ReadBinaryString();
			if (code != 0) {
				throw RemoteException.FromResponse(code, result);
			}
			return (T)Serializer.Deserialize(this, typeof(T), result);
		}
	}

	class SessionProxy : IPathHolder {
		private readonly ObjectReference m_reference;

		public SessionProxy(ObjectReference reference) {
			m_reference = reference;
		}

		public ObjectReference Reference {
			get { return m_reference; }
		}

		public string Describe() {
			// The reference's Owner must be a Broker for this cast to work. Describe takes no
			// arguments, so the message ends after the two Guids.
			return ((Broker)m_reference.Owner).Call<string>(m_reference.ObjectId, Methods.Describe);
		}
	}

	static class Program {
		static void Main(string[] args) {
			string user = args.Length > 0 ? args[0] : "alice";
			string client = args.Length > 1 ? args[1] : "OpenSSH_9.2";
			// A port that is not numeric makes int.Parse throw before anything is registered.
			int port = args.Length > 2 ? int.Parse(args[2]) : 50022;

			var dispatcher = new Dispatcher();
			var broker = new Broker(dispatcher);
			Guid registry = dispatcher.ObjectIdFor(new SessionRegistry());
			Console.WriteLine("1. registered the session registry as {0}", registry);

			var info = broker.Call<ConnectionInfo>(registry, Methods.Open, user, client, port);
			Console.WriteLine("2. Open({0}, {1}, {2}) returned by value: {3}", user, client, port, info);

			Console.WriteLine("3. Find({0}) returned a reference; Describe() through it: {1}", info.Id, UseReference(broker, registry, info.Id));

			// The SessionProxy from UseReference is no longer reachable here. Forcing a collection
			// and waiting for finalizers lets it be finalized before the Count message goes out
			// through SendWithReleases.
			GC.Collect();
			GC.WaitForPendingFinalizers();
			int count = broker.Call<int>(registry, Methods.Count);
			Console.WriteLine("4. reference dropped; the Count call ({0}) carried its release", count);

			try {
				// An empty user name makes the remote Open throw, and the result type is never
				// reached.
				broker.Call<ConnectionInfo>(registry, Methods.Open, "", client, port);
			} catch (ArgumentException ex) {
				Console.WriteLine("5. Open with an empty user failed remotely as {0}: {1}", ex.GetType().FullName, ex.Message);
			}
		}

		// Kept out of Main so the proxy is unreachable once it returns.
		[MethodImpl(MethodImplOptions.NoInlining)]
		static string UseReference(Broker broker, Guid registry, int id) {
			SessionProxy session = broker.Call<SessionProxy>(registry, Methods.Find, id);
			return session.Describe();
		}
	}
}
