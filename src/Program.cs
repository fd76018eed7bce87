/*
 * Reads the settings file line by line into a user store, session settings and listener options,
 * then opens the two host key containers, builds the server and starts it listening on the
 * endpoint that suits the platform. Main picks the settings path, turns a FormatException from
 * Start into a message on standard error and exit code 1, and otherwise keeps the process alive.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using Prilario.Logging;
using Prilario.Net;

namespace Pipes {
	/// <summary>
	/// Starts the server from the settings file: host keys, users, session limits, the listener. On
	/// Windows it listens on the named pipe; elsewhere on the loopback stand-in in stubs/.
	/// </summary>
	internal static class Program {
		private static int Main(string[] args) {
			// With no argument, the settings file is pipes.conf next to the executable.
			string file = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "pipes.conf");
			try {
				Start(file);
			} catch (FormatException ex) {
				Console.Error.WriteLine(ex.Message);
				return 1;
			}
			// Blocks the main thread forever so the process stays up; the return below is not
			// reached after a successful start.
			Thread.Sleep(Timeout.Infinite);
			return 0;
		}

		/// <summary>
		/// Reads the settings file ("key = value" lines, # comments) and starts listening. A broken line
		/// or a duplicate user stops the start with a FormatException naming the line.
		/// </summary>
		public static SshServer Start(string file) {
			SessionSettings settings = new SessionSettings();
			SshUserCollection users = new SshUserCollection();
			string pipe = @"\\.\pipe\pipes-ssh", listen = "127.0.0.1:2222", rsaKey = "PipesSshRsa", dsaKey = "PipesSshDsa";
			// User folders named in the file are resolved against this folder, so relative roots
			// work from any working directory.
			string folder = Path.GetDirectoryName(Path.GetFullPath(file));
			string[] lines = File.ReadAllLines(file);
			for (int i = 0; i < lines.Length; i++) {
				string line = lines[i].Trim();
				// Only whole-line comments are skipped; a '#' after a value stays part of the
				// value.
				if (line.Length == 0 || line.StartsWith("#")) {
					continue;
				}
				try {
					int equals = line.IndexOf('=');
					if (equals < 0) {
						throw new FormatException("'key = value' expected.");
					}
					string key = line.Substring(0, equals).Trim(), value = line.Substring(equals + 1).Trim();
					// For "user" the value splits into at most three words, and for other keys
					// into at most two, with the last word keeping any inner spaces: "alice pw my
					// files" gives "alice", "pw", "my files". A folder path may therefore hold
					// spaces.
					string[] words = value.Split(new char[] { ' ' }, key == "user" ? 3 : 2, StringSplitOptions.RemoveEmptyEntries);
					switch (key) {
						case "pipe": pipe = value; break;
						case "listen": listen = value; break;
						case "rsa-key-container": rsaKey = value; break;
						case "dsa-key-container": dsaKey = value; break;
						case "log-level": Logger.Default.Level = (LogLevel)Enum.Parse(typeof(LogLevel), value, true); break;
						// A missing word raises IndexOutOfRangeException, which the catch below
						// rewraps with the line number.
						case "user": users.Add(new SshUser(words[0], words[1], Path.Combine(folder, words[2]))); break;
						case "windows-user": users.Add(new SshUser(words[0], AuthenticationMethod.Windows, Path.Combine(folder, words[1]))); break;
						default:
							if (!settings.Set(key, value)) {
								throw new FormatException("Unknown key '" + key + "'.");
							}
							break;
					}
				} catch (Exception ex) {
					// Every error on a line is rewrapped as file(line): message with a one-based
					// line number, so the third line gives e.g. "pipes.conf(3): 'key = value'
					// expected."; the original stays as the inner exception.
					throw new FormatException(string.Format("{0}({1}): {2}", file, i + 1, ex.Message), ex);
				}
			}
			KeyPair rsa = KeyPair.OpenContainer(KeyAlgorithm.Rsa, rsaKey), dsa = KeyPair.OpenContainer(KeyAlgorithm.Dsa, dsaKey);
			Console.WriteLine("Host key {0}", new SshPublicKey(rsa).GetFingerprint());
			Console.WriteLine("Host key {0}", new SshPublicKey(dsa).GetFingerprint());
			SshServer server = new SshServer(new HostInfo(rsa, dsa), users, settings);
			if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
				NamedPipeConnection listener = new NamedPipeConnection();
				listener.Listen(new PipeEndPoint(pipe));
				server.Listen(listener);
				Console.WriteLine("Listening on {0}", pipe);
			} else {
				LoopbackSocket listener = new LoopbackSocket();
				int colon = listen.LastIndexOf(':');
				listener.Listen(new IPEndPoint(IPAddress.Parse(listen.Substring(0, colon)), int.Parse(listen.Substring(colon + 1))));
				server.Listen(listener);
				Console.WriteLine("Listening on {0}", listener.LocalEndPoint);
			}
			return server;
		}
	}
}
