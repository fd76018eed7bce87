using System;
using Xunit;

namespace Pipes.Tests {
	public class ObjectLinkTests {
		class Target {
		}

		/// <summary>
		/// ByValue makes the serializer copy the members instead of passing an ID.
		/// </summary>
		[ByValue]
		class Pair {
			public int A;
			public string B { get; set; }
			// C is read only inside the class and still travels; D can only be written and is not sent.
			public int C { private get; set; }
			public int D { set { } }

			public int GetC() {
				return C;
			}
		}

		/// <summary>
		/// Receives the reference the serializer makes for an object passed by ID.
		/// </summary>
		class Proxy : IPathHolder {
			private readonly ObjectReference m_reference;

			public Proxy(ObjectReference reference) {
				m_reference = reference;
			}

			public ObjectReference Reference {
				get { return m_reference; }
			}
		}

		class Dispatcher : ObjectRequestDispatcher {
			protected override byte[] Invoke(string method, object obj, PacketBuffer args) {
				// Answers every call with "ok", so any error comes from the dispatcher's own
				// checks.
				return Serializer.Serialize(this, "ok");
			}
		}

		class Broker : RemoteObjectBroker {
			public readonly Dispatcher Peer = new Dispatcher();

			public override PacketBuffer CreateMessage() {
				return new PacketBuffer();
			}

			public override byte[] SendMessage(PacketBuffer message) {
				// Passes the message straight to the peer's dispatcher, with no connection in
				// between.
				return Peer.ProcessRequest(message.ToByteArray());
			}

			// Sends command 0 for the object and returns the reply's code; error replies are
			// rebuilt into error.
			public int Call(Guid id, out Exception error) {
				PacketBuffer message = CreateMessage();
				message.WriteInt32(0);
				message.WriteBytes(id.ToByteArray());
				message.WriteBytes(Guid.NewGuid().ToByteArray());
				// SendWithReleases also carries any pending releases.
				return Reply(SendWithReleases(message), out error);
			}

			public static int Reply(byte[] buffer, out Exception error) {
				var reply = new PacketBuffer(buffer);
				int code = reply.ReadInt32();
				// Code 0 means success; any other code means the binary string holds the error to
				// rebuild.
				byte[] result = reply.ReadBinaryString();
				error = code == 0 ? null : RemoteException.FromResponse(code, result);
				return code;
			}
		}

		static object RoundTrip(object value, Type type) {
			var broker = new Broker();
			return Serializer.Deserialize(broker, type, Serializer.Serialize(broker, value));
		}

		[Fact]
		public void SerializerRoundTripsValuesAndArrays() {
			// A non-ASCII character checks the text encoding, not just ASCII.
			Assert.Equal("h\u00e9llo", RoundTrip("h\u00e9llo", typeof(string)));
			Assert.Equal("", RoundTrip("", typeof(string)));
			Assert.Equal(true, RoundTrip(true, typeof(bool)));
			Assert.Equal(false, RoundTrip(false, typeof(bool)));
			Assert.Equal((byte)200, RoundTrip((byte)200, typeof(byte)));
			Assert.Equal((short)-12345, RoundTrip((short)-12345, typeof(short)));
			Assert.Equal(int.MinValue, RoundTrip(int.MinValue, typeof(int)));
			Assert.Equal(long.MinValue + 1, RoundTrip(long.MinValue + 1, typeof(long)));
			Assert.Equal(TimeSpan.FromTicks(-1234567), RoundTrip(TimeSpan.FromTicks(-1234567), typeof(TimeSpan)));
			DateTime local = new DateTime(2024, 2, 29, 23, 59, 58, DateTimeKind.Local);
			var back = (DateTime)RoundTrip(local, typeof(DateTime));
			// A DateTime comes back as UTC, so a local time is equal only after ToUniversalTime.
			Assert.Equal(DateTimeKind.Utc, back.Kind);
			Assert.Equal(local.ToUniversalTime(), back);
			Assert.Null(RoundTrip(null, typeof(string)));
			Assert.Equal(new[] { 1, -2, int.MaxValue }, RoundTrip(new[] { 1, -2, int.MaxValue }, typeof(int[])));
			Assert.Empty((string[])RoundTrip(new string[0], typeof(string[])));
		}

		[Fact]
		public void SerializerCopiesByValueTypes() {
			var info = new ConnectionInfo { Id = 7, User = "bob", Client = null, Created = DateTime.UtcNow, BytesRead = 1L << 40 };
			// ConnectionInfo is copied: a different instance with the same contents.
			var copy = (ConnectionInfo)RoundTrip(info, typeof(ConnectionInfo));
			Assert.NotSame(info, copy);
			Assert.Equal(info.ToString(), copy.ToString());
			Assert.Null(copy.Client);
			Assert.Equal(info.Created, copy.Created);
			var pair = (Pair)RoundTrip(new Pair { A = -3, B = "x", C = 4 }, typeof(Pair));
			Assert.Equal(-3, pair.A);
			Assert.Equal("x", pair.B);
			Assert.Equal(4, pair.GetC());
		}

		[Fact]
		public void SerializerPassesReferencesById() {
			var broker = new Broker();
			var target = new Target();
			// Serialized on the peer's side, a plain object goes as an ID and arrives as a Proxy;
			// null stays null.
			byte[] sent = Serializer.Serialize(broker.Peer, new[] { target, null });
			var proxies = (Proxy[])Serializer.Deserialize(broker, typeof(Proxy[]), sent);
			Assert.Null(proxies[1]);
			Assert.Same(broker, proxies[0].Reference.Owner);
			// Sent back, the proxy resolves on the peer to the original object, not a copy.
			byte[] back = Serializer.Serialize(broker, proxies[0]);
			Assert.Same(target, Serializer.Deserialize(broker.Peer, typeof(Target), back));
		}

		[Fact]
		public void DispatcherAnswersErrorsWithCodeOne() {
			var broker = new Broker();
			Exception error;
			// A random ID is unknown to the dispatcher, so the call fails with code 1.
			Assert.Equal(1, broker.Call(Guid.NewGuid(), out error));
			Assert.IsType<InvalidOperationException>(error);
			Assert.Equal("Unknown object ID.", error.Message);

			var message = new PacketBuffer();
			// Command 7 is not one the dispatcher knows.
			message.WriteInt32(7);
			Assert.Equal(1, Broker.Reply(broker.Peer.ProcessRequest(message.ToByteArray()), out error));
			Assert.IsType<InvalidOperationException>(error);
			Assert.Equal("Unsupported command.", error.Message);
		}

		[Fact]
		public void RemoteExceptionRebuildsKnownTypesOnly() {
			Exception e = RemoteException.FromResponse(1, RemoteException.ToResponse(new ArgumentException("bad arg")));
			Assert.IsType<ArgumentException>(e);
			Assert.Equal("bad arg", e.Message);

			var data = new PacketBuffer();
			data.WriteString("No.Such.Exception");
			data.WriteString("gone");
			// An exception type that cannot be found comes back as RemoteException, with the
			// message kept.
			e = RemoteException.FromResponse(1, data.ToByteArray());
			Assert.IsType<RemoteException>(e);
			Assert.Equal("gone", e.Message);

			// Code 0 still gives a RemoteException.
			Assert.IsType<RemoteException>(RemoteException.FromResponse(0, new byte[0]));
		}

		[Fact]
		public void ObjectSentTwiceMustBeReleasedTwice() {
			var broker = new Broker();
			var target = new Target();
			// The same object gets the same ID each time; each hand-out needs its own release.
			Guid id = broker.Peer.ObjectIdFor(target);
			Assert.Equal(id, broker.Peer.ObjectIdFor(target));
			Exception error;
			for (int i = 0; i < 2; i++) {
				var reference = new ObjectReference(broker, id);
				// With the finalizer suppressed, only the explicit ReleaseObject counts.
				GC.SuppressFinalize(reference);
				broker.ReleaseObject(reference);
				// The release goes out after this call's reply, so the call still finds the object.
				Assert.Equal(0, broker.Call(id, out error));
			}
			// After two releases for the two hand-outs, the object is no longer known.
			Assert.Equal(1, broker.Call(id, out error));
			Assert.Equal("Unknown object ID.", error.Message);
		}
	}
}
