using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Renci.SshNet;

namespace Pipes.Tests {
	/// <summary>
	/// Starts the server as the program does, through Program.Start, with settings of its own: a free
	/// loopback port, user alice (password "secret") whose root is a new temporary folder, and a banner.
	/// </summary>
	public class ServerFixture : IDisposable {
		public readonly string Folder = Path.Combine(Path.GetTempPath(), "pipes-" + Guid.NewGuid().ToString("N"));
		public readonly string Root;
		public readonly int Port;
		internal readonly SshServer Server;

		public ServerFixture() : this("") {
		}

		protected ServerFixture(string extraSettings) {
			Root = Path.Combine(Folder, "alice");
			Directory.CreateDirectory(Root);
			TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
			probe.Start();
			Port = ((IPEndPoint)probe.LocalEndpoint).Port;
			probe.Stop();
			string settings = Path.Combine(Folder, "pipes.conf");
			File.WriteAllText(settings, "listen = 127.0.0.1:" + Port + "\nlog-level = Warning\nuser = alice secret alice\n" +
				"banner = Test banner\nattempts = 3\n" + extraSettings);
			Server = Program.Start(settings);
		}

		public SshClient Connect(string user = "alice", string password = "secret") {
			SshClient client = new SshClient("127.0.0.1", Port, user, password);
			client.Connect();
			return client;
		}

		/// <summary>
		/// Runs one command line on a new connection: its output, its error output and its exit status.
		/// </summary>
		public Tuple<string, string, int> Run(string commandLine) {
			using (SshClient client = Connect()) {
				SshCommand command = client.RunCommand(commandLine);
				return Tuple.Create(command.Result, command.Error, command.ExitStatus);
			}
		}

		public void Dispose() {
			Server.Stop();
			Directory.Delete(Folder, true);
		}
	}
}
