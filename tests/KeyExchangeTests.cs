using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Xunit;

namespace Pipes.Tests {
	public class KeyExchangeTests : IClassFixture<ServerFixture> {
		private readonly ServerFixture m_server;

		public KeyExchangeTests(ServerFixture server) {
			m_server = server;
		}

		private static void Keep<T>(IDictionary<string, T> algorithms, string name) {
			T value = algorithms[name];
			algorithms.Clear();
			algorithms.Add(name, value);
		}

		private SshClient Client(int port) {
			return new SshClient(new PasswordConnectionInfo("127.0.0.1", port, "alice", "secret"));
		}

		[Fact]
		public void ClientWithItsFullListsConnects() {
			using (SshClient client = m_server.Connect()) {
				Assert.StartsWith("SSH-2.0-", client.ConnectionInfo.ServerVersion);
				Assert.Equal("diffie-hellman-group-exchange-sha256", client.ConnectionInfo.CurrentKeyExchangeAlgorithm);
			}
		}

		// Each cipher also changes what is derived: aes256 needs a key longer than one SHA-1 hash, 3des has 8-byte blocks.
		[Theory]
		[InlineData("diffie-hellman-group14-sha1", "aes256-cbc")]
		[InlineData("diffie-hellman-group-exchange-sha1", "3des-cbc")]
		[InlineData("diffie-hellman-group-exchange-sha256", "aes128-cbc")]
		public void KeyExchangeMethodAndCipher(string method, string cipher) {
			using (SshClient client = Client(m_server.Port)) {
				Keep(client.ConnectionInfo.KeyExchangeAlgorithms, method);
				Keep(client.ConnectionInfo.Encryptions, cipher);
				client.Connect();
				Assert.Equal(0, client.RunCommand("ls").ExitStatus);
			}
		}

		[Theory]
		[InlineData("ssh-rsa")]
		[InlineData("ssh-dss")]
		public void HostKeyAlgorithm(string name) {
			using (SshClient client = Client(m_server.Port)) {
				Keep(client.ConnectionInfo.HostKeyAlgorithms, name);
				byte[] hostKey = null;
				client.HostKeyReceived += (sender, e) => hostKey = e.HostKey;
				client.Connect();
				Assert.Equal(m_server.Server.GetHostInfo().GetHostKey(name).GetPublicBlob(), hostKey);
			}
		}

		private static byte[] ReadExactly(Stream stream, int count) {
			byte[] data = new byte[count];
			for (int read = 0, n; read < count; read += n) {
				n = stream.Read(data, read, count - read);
				Assert.NotEqual(0, n);
			}
			return data;
		}

		// Skips the server's version line, then sends the given lines in one write.
		private static NetworkStream SendLines(TcpClient tcp, string lines) {
			NetworkStream stream = tcp.GetStream();
			tcp.ReceiveTimeout = 10000;
			while (stream.ReadByte() != '\n') {
			}
			byte[] data = Encoding.ASCII.GetBytes(lines);
			stream.Write(data, 0, data.Length);
			return stream;
		}

		[Fact]
		public void OldVersionLineGetsDisconnectVersionNotSupported() {
			using (TcpClient tcp = new TcpClient("127.0.0.1", m_server.Port)) {
				NetworkStream stream = SendLines(tcp, "SSH-1.5-Old\r\n");
				PacketBuffer packet = new PacketBuffer(ReadExactly(stream, 10));
				Assert.InRange(packet.ReadInt32(), 6, 64);
				packet.Skip(1);
				Assert.Equal((byte)ReturnCode.Disconnect, packet.ReadByte());
				Assert.Equal((int)DisconnectReason.ProtocolVersionNotSupported, packet.ReadInt32());
			}
		}

		// A line before the version, sent with it in one write, is skipped and the version read at once.
		[Fact]
		public void LineBeforeVersionInSameWriteIsSkipped() {
			using (TcpClient tcp = new TcpClient("127.0.0.1", m_server.Port)) {
				Assert.Equal((byte)ReturnCode.KexInit, ReadExactly(SendLines(tcp, "Hello\r\nSSH-2.0-Test\r\n"), 6)[5]);
			}
		}

		// SshServer keeps no list of its sessions, so this one is made as SshServer.OnAccept makes it.
		private void WithOwnSession(Action<SshClient, SshSession> test) {
			File.WriteAllText(Path.Combine(m_server.Root, "rekey.txt"), "x");
			LoopbackSocket listener = new LoopbackSocket();
			listener.Listen(new IPEndPoint(IPAddress.Loopback, 0));
			try {
				Task<SshSession> accepted = Task.Run(() => {
					SshSession session = new SshSession(listener.Accept(), 1, m_server.Server, new SessionSettings());
					session.Connect();
					return session;
				});
				using (SshClient client = Client(((IPEndPoint)listener.LocalEndPoint).Port)) {
					client.Connect();
					test(client, accepted.Result);
				}
			} finally {
				listener.Disconnect();
			}
		}

		[Fact]
		public void RekeyStartedByServerBetweenCommands() {
			WithOwnSession((client, session) => {
				ManualResetEventSlim rekeyed = new ManualResetEventSlim();
				client.HostKeyReceived += delegate { rekeyed.Set(); };
				Assert.Equal("rekey.txt\n", client.RunCommand("ls").Result);
				session.StartKeyExchange();
				Assert.True(rekeyed.Wait(20000));
				Assert.Equal("rekey.txt\n", client.RunCommand("ls").Result);
			});
		}

		// The timer's rekey on a connection that can no longer send ends the session, and nothing escapes.
		[Fact]
		public void TimerOnBrokenConnectionEndsTheSession() {
			WithOwnSession((client, session) => {
				Assert.Equal("rekey.txt\n", client.RunCommand("ls").Result);
				ManualResetEventSlim closed = new ManualResetEventSlim();
				session.Closed += delegate { closed.Set(); };
				session.RekeyByteLimit = 1;
				MethodInfo onTimer = typeof(SessionBase).GetMethod("OnTimer", BindingFlags.NonPublic | BindingFlags.Instance);
				Socket socket = (Socket)typeof(LoopbackSocket).GetField("m_socket", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(session.Socket);
				socket.Shutdown(SocketShutdown.Send);
				onTimer.Invoke(session, new object[] { null });
				Assert.True(closed.Wait(10000));
			});
		}
	}

	public class KeyFileTests {
		// A fixed key whose D mod (P-1) and D mod both need the last reduction step.
		private const string RsaKey = "<RSAKeyValue><Modulus>rQfz2lMQBQJrlrsWLFZ61Ahotz64UtVFJ8FzBCoUfP9BDH5a31yDIBJq0+r7DUx0/ooNhTPBlNi+DvBXDsTosQ==</Modulus><Exponent>AQAB</Exponent>" +
			"<P>xfV+ygSTcXztO+wwTcuQig0XN7VvVTWVlPu5TIyBZ7U=</P><Q>38Nn/CtaOuKQflKRjD9qSWaYBdvpxyJCQnVn7xrN4o0=</Q><DP>LeXEltxGv0piysDxVig7g/aTCoSToqMA4oEWrmvpWP0=</DP>" +
			"<DQ>n2WWhHbpbrsITURKNErUTvdLYhkW/mi0JJ137Ub91N0=</DQ><InverseQ>Yr9A7TNp2OfQSYB6wJVEuBNBhSNB0j7DktvVi+mLgk4=</InverseQ>" +
			"<D>nPXL1U7oB0NMyazozkucnF8Mbr3sgueIFio75ZkugLulfUzRydpn4MaA8K4gjXPzcHxRi8nZft8kVB8dotplYQ==</D></RSAKeyValue>";

		[Theory]
		[InlineData(true)]
		[InlineData(false)]
		public void PuttyFileSavedAndLoadedBack(bool rsa) {
			KeyPair key = rsa ? KeyPair.FromXml(RsaKey) : KeyPair.GenerateKey(KeyAlgorithm.Dsa, 1024);
			byte[] data = { 1, 2, 3 };
			foreach (string passphrase in new[] { null, "pass" }) {
				KeyPair loaded = Load(Save(key, passphrase), passphrase);
				Assert.False(loaded.IsPublicOnly);
				Assert.True(key.Verify(data, HashKind.Sha1, loaded.Sign(data, HashKind.Sha1)), "signature of the loaded key");
			}
			KeyPair wrong = Load(Save(key, "pass"), "wrong");
			Assert.True(wrong.IsPublicOnly);
			Assert.Equal(key.GetPublicBlob(), wrong.GetPublicBlob());
		}

		private static byte[] Save(KeyPair key, string passphrase) {
			MemoryStream file = new MemoryStream();
			key.Save(file, "test", passphrase);
			return file.ToArray();
		}

		private static KeyPair Load(byte[] file, string passphrase) {
			return KeyPair.Load(new MemoryStream(file), passphrase);
		}
	}
}
