// Stand-in for the Windows named pipe (Pipes.NamedPipeConnection), which needs kernel32 pipes and
// cannot run off Windows: an ISocket over a TCP socket on a loopback address and port taken from the
// settings file. It does the real reads and writes, counts the bytes, and reports socket errors as
// ConnectionException (Reset for a reset connection, Closed for any other).
using System;
using System.Net;
using System.Net.Sockets;

namespace Pipes {
	internal class LoopbackSocket : ISocket {
		private readonly Socket m_socket;
		private bool m_closed;
		private long m_bytesRead;
		private long m_bytesWritten;

		public LoopbackSocket() : this(new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)) {
		}

		private LoopbackSocket(Socket socket) {
			m_socket = socket;
		}

		public EndPoint RemoteEndPoint {
			get { return m_socket.RemoteEndPoint; }
		}

		public EndPoint LocalEndPoint {
			get { return m_socket.LocalEndPoint; }
		}

		public long BytesRead {
			get { return m_bytesRead; }
		}

		public long BytesWritten {
			get { return m_bytesWritten; }
		}

		public bool IsOpen {
			get { return !m_closed; }
		}

		public void Listen(EndPoint localEndPoint) {
			m_socket.Bind(localEndPoint);
			m_socket.Listen(100);
		}

		public void Connect(EndPoint endPoint) {
			m_socket.Connect(endPoint);
		}

		public void Disconnect() {
			m_closed = true;
			m_socket.Close();
		}

		public void Write(byte[] buffer, int offset, int count) {
			Arguments.VerifyBounds(buffer, offset, count);
			try {
				m_socket.Send(buffer, offset, count, SocketFlags.None);
				m_bytesWritten += count;
			} catch (Exception ex) {
				throw Error("Error while writing to socket.", ex);
			}
		}

		public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			Arguments.VerifyBounds(buffer, offset, count);
			try {
				return m_socket.BeginReceive(buffer, offset, count, SocketFlags.None, callback, state);
			} catch (Exception ex) {
				throw Error("Error while reading from socket.", ex);
			}
		}

		public int EndRead(IAsyncResult result) {
			try {
				int read = m_socket.EndReceive(result);
				m_bytesRead += read;
				return read;
			} catch (Exception ex) {
				throw Error("Error while reading from socket.", ex);
			}
		}

		public ISocket Accept() {
			return new LoopbackSocket(m_socket.Accept());
		}

		public IAsyncResult BeginAccept(AsyncCallback callback, object state) {
			return m_socket.BeginAccept(callback, state);
		}

		public ISocket EndAccept(IAsyncResult result) {
			return new LoopbackSocket(m_socket.EndAccept(result));
		}

		private ConnectionException Error(string message, Exception error) {
			m_closed = true;
			SocketException socketError = error as SocketException;
			bool reset = socketError != null && socketError.SocketErrorCode == SocketError.ConnectionReset;
			return new ConnectionException(message, reset ? ExitKind.Reset : ExitKind.Closed, error);
		}
	}
}
