using System;
using System.Collections.Generic;

namespace Pipes {
	/// <summary>
	/// What a signed-in user reaches: their paths. Connect gives each exec a context of its own, which
	/// runs the command line as a ShellCommand in the user's file system.
	/// </summary>
	internal class FileAccessContext : IConnector, ISessionEvents, ISessionContext {
		private readonly IPathContext m_paths;
		private readonly string m_userName;
		private readonly IFileSystem m_fileSystem;
		private readonly Dictionary<string, string> m_environment = new Dictionary<string, string>();
		private string m_currentPath;
		private string m_name;
		private int m_exitCode;

		public FileAccessContext(IPathContext paths) {
			m_paths = paths;
		}

		private FileAccessContext(IPathContext paths, string userName) {
			m_paths = paths;
			m_userName = userName;
			m_fileSystem = paths.GetFileSystem();
			m_currentPath = paths.GetWorkingPath();
		}

		public IPathContext Paths {
			get { return m_paths; }
		}

		public ISessionEvents Connect(string user, string service) {
			return new FileAccessContext(m_paths, user);
		}

		public string Name {
			get { return m_name; }
		}

		public int ExitCode {
			get { return m_exitCode; }
		}

		public IFileSystem FileSystem {
			get { return m_fileSystem; }
		}

		public string CurrentPath {
			get { return m_currentPath; }
			set { m_currentPath = value; }
		}

		public string UserName {
			get { return m_userName; }
		}

		public Dictionary<string, string> Environment {
			get { return m_environment; }
		}

		public SessionSettings Settings {
			get { throw new NotSupportedException(); }
		}

		public int Attach(IStreamChannel channel) {
			throw new NotSupportedException();
		}

		/// <summary>
		/// Runs the exec command line given as type; its output goes to the channel.
		/// </summary>
		public void OnOpen(IChannel channel, string type) {
			ProcessStartInfo psi = new ProcessStartInfo(type);
			m_name = psi.FileName;
			m_exitCode = new ShellCommand(this, psi.FileName, psi).Run((IStreamChannel)channel);
		}

		/// <summary>
		/// The commands read no input and take no terminal.
		/// </summary>
		public void OnTerminal(string terminal, int width, int height) {
		}

		public void OnData(byte[] buffer, int offset, int count) {
		}

		public void OnEof() {
		}

		public void OnClose() {
		}

		public void OnExit() {
		}
	}
}
