/*
 * Wraps a Windows named pipe as an ISocket, calling kernel32 and advapi32 through P/Invoke and
 * doing I/O through an asynchronous FileStream over the pipe handle. A server calls Listen to
 * create a pipe instance. Accept, called directly or through BeginAccept/EndAccept, then waits for
 * a client, hands that instance to a new connection object and creates a fresh instance for the
 * next client. A client calls Connect to open an existing pipe. Reads go through BeginRead/EndRead
 * and writes through a blocking Write; both count the bytes moved and mark the object closed after
 * an I/O error.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.IO;
using System.Security.Permissions;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace Pipes
{
    /// <summary>
    /// An instance acts either as a listener holding the waiting pipe instance in m_SafeFileHandle,
    /// or as a connected end holding both the handle and a FileStream over it.
    /// </summary>
    internal class NamedPipeConnection : ISocket
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", SetLastError = true)]
        public static extern SafeFileHandle CreateFile(String pipeName, UInt32 desiredAccess, UInt32 shareMode, IntPtr securityAttributes, UInt32 creationDisposition, UInt32 flagsAttributes, IntPtr templateFile);

        [DllImport("kernel32.dll", EntryPoint = "CreateNamedPipe", SetLastError = true)]
        public static extern SafeFileHandle CreateNamedPipe(String pipeName, UInt32 openMode, UInt32 pipeMode, UInt32 maxInstance, UInt32 outBufferSize, UInt32 inBufferSize, UInt32 defaultTimeOut, IntPtr securityAttributes);

        [DllImport("kernel32.dll", EntryPoint = "ConnectNamedPipe", SetLastError = true)]
        public static extern int ConnectNamedPipe(SafeFileHandle hNamedPipe, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
        public static extern int CloseHandle(SafeFileHandle hObject);

        [DllImport("kernel32.dll", EntryPoint = "PeekNamedPipe", SetLastError = true)]
        public static extern int PeekNamedPipe(SafeFileHandle hNamedPipe, [Out] byte[] lpBuffer, int nBufferSize, IntPtr lpBytesRead, out int totalBytesAvail, IntPtr lpBytesLeftThisMessage);

        [DllImport("advapi32.dll", EntryPoint = "ImpersonateNamedPipeClient", SetLastError = true)]
        public static extern int ImpersonateNamedPipeClient(SafeFileHandle hNamedPipe);

        [DllImport("advapi32.dll", EntryPoint = "RevertToSelf", SetLastError = true)]
        public static extern int RevertToSelf();

        public const int BufferSize = 4096;
        public const UInt32 WriteDacAccess = 262144u;
        public const UInt32 FirstPipeInstanceFlag = 524288u;
        public const UInt32 AccessSystemSecurity = 16777216u;
        public const UInt32 DeleteAccess = 65536u;
        public const UInt32 ReadControlAccess = 131072u;
        public const UInt32 SynchronizeAccess = 1048576u;
        public const UInt32 ShareReadWrite = 3u;
        public const UInt32 GenericWriteAccess = 1073741824u;
        public const UInt32 GenericReadAccess = 2147483648u;
        public const UInt32 FileFlagOverlapped = 1073741824u;
        public const UInt32 OpenExisting = 3u;
        public const int ErrorPipeConnected = 535;

        /// <summary>
        /// Bound to Accept in the constructor, so BeginAccept and EndAccept can run it
        /// asynchronously through the delegate's BeginInvoke and EndInvoke.
        /// </summary>
        private readonly AcceptHandler m_AcceptHandler;
        private SafeFileHandle m_SafeFileHandle;
        /// <summary>
        /// Created with isAsync true over the handle, and it closes that handle when it is closed,
        /// so Disconnect closes the stream rather than the handle when the stream exists. It is
        /// null on a listener.
        /// </summary>
        private FileStream m_FileStream;
        private PipeEndPoint m_EndPoint;
        /// <summary>
        /// Set only on objects returned by Accept, so GetClientIdentity works only on accepted
        /// server connections.
        /// </summary>
        private bool m_Connected;
        private bool m_IsServer;
        private bool m_Closed;
        private long m_BytesReceived;
        private long m_BytesSent;

        private delegate ISocket AcceptHandler();

        public NamedPipeConnection()
        {
            m_AcceptHandler = new AcceptHandler(this.Accept);
            m_IsServer = true;
        }

        /// <summary>
        /// A pipe has one endpoint object, so RemoteEndPoint and LocalEndPoint both return the
        /// endpoint given to Connect or Listen.
        /// </summary>
        public System.Net.EndPoint RemoteEndPoint
        {
            get { return m_EndPoint; }
        }

        public System.Net.EndPoint LocalEndPoint
        {
            get { return m_EndPoint; }
        }

        public long BytesRead
        {
            get { return m_BytesReceived; }
        }

        public long BytesWritten
        {
            get { return m_BytesSent; }
        }

        public bool IsOpen
        {
            get { return !m_Closed; }
        }

        /// <summary>
        /// Returns null before a client is connected, and also on objects set up by Connect.
        /// Otherwise the calling thread takes on the client's identity, captures it with GetCurrent
        /// and reverts in the finally block so the thread does not keep the client's token. If
        /// RevertToSelf fails, its exception replaces the identity result.
        /// </summary>
        public WindowsIdentity GetClientIdentity()
        {
            if (!m_Connected) 
            {
                return null;
            }

            if (ImpersonateNamedPipeClient(m_SafeFileHandle) == 0)
            {
                throw new ConnectionException("Error while impersonating named pipe client.", Marshal.GetLastWin32Error(), null);
            }

            try
            {
                return WindowsIdentity.GetCurrent();
            }
            finally
            {
                if (RevertToSelf() == 0)
                {
                    throw new ConnectionException("Error while referting to self.", Marshal.GetLastWin32Error(), null);
                }
            }
        }

        /// <summary>
        /// Closing the FileStream also releases the handle it wraps. Only a listener, which has no
        /// stream, closes the handle directly.
        /// </summary>
        public void Disconnect()
        {
            if (m_FileStream != null)
            {
                m_FileStream.Close();
            }
            else
            {
                if (m_SafeFileHandle != null)
                {
                    m_SafeFileHandle.Close();
                }
            }
            m_Closed = true;
        }

        public void Connect(EndPoint remoteEndPoint)
        {
            // The endpoint must be a PipeEndPoint. Any other type becomes null here, and the
            // CreateFile call then fails on PipeName.
            m_EndPoint = remoteEndPoint as PipeEndPoint;
            // Opens the existing pipe for read and write with no sharing. The overlapped flag
            // matches the FileStream created below with isAsync true.
            SafeFileHandle h = CreateFile(
                    m_EndPoint.PipeName,
                    GenericReadAccess | GenericWriteAccess,
                    0,
                    IntPtr.Zero,
                    OpenExisting,
                    FileFlagOverlapped,
                    IntPtr.Zero);
            if (h.IsInvalid)
            {
                throw new ConnectionException("Error while connecting to pipe.", Marshal.GetLastWin32Error(), null);
            }
            m_SafeFileHandle = h;
            m_FileStream = new FileStream(h, FileAccess.ReadWrite, BufferSize, true);
        }

        public void Listen(EndPoint localEndPoint)
        {
            m_EndPoint = localEndPoint as PipeEndPoint;
            // Cleared first so that a failed create leaves no reference to a handle that an
            // accepted connection now owns.
            m_SafeFileHandle = null;
            // Each call creates another instance of the same pipe name with BufferSize-byte in and
            // out buffers. Accept calls this again after every attempt, so a new instance waits
            // for the next client.
            SafeFileHandle h = CreateNamedPipe(
                    m_EndPoint.PipeName,
                    0x40000003,
                    0,
                    255,
                    BufferSize,
                    BufferSize,
                    0,
                    IntPtr.Zero);
            if (h.IsInvalid)
            {
                throw new ConnectionException("Error while creating pipe.", Marshal.GetLastWin32Error(), null);
            }
            m_SafeFileHandle = h;
        }

        /// <summary>
        /// Loops until a client connects. The finally block runs on return and on continue alike,
        /// so in both cases Listen replaces m_SafeFileHandle with a new instance, while a returned
        /// connection keeps the old handle.
        /// </summary>
        public ISocket Accept()
        {
            int p;
            while (true)
            {
                try
                {
                    // ConnectNamedPipe blocks until a client connects. A client that connected
                    // before the call makes it fail with ERROR_PIPE_CONNECTED and is accepted. On
                    // any other failure the instance is closed and the loop waits again on the fresh
                    // instance that the finally block creates.
                    p = ConnectNamedPipe(m_SafeFileHandle, IntPtr.Zero);
                    if (p == 0 && Marshal.GetLastWin32Error() != ErrorPipeConnected)
                    {
                        m_SafeFileHandle.Close();
                        continue;
                    }
                    // The new connection takes over the connected handle and wraps it in its own
                    // stream. The listener's copy of the handle is replaced by the finally block
                    // before Accept returns.
                    NamedPipeConnection s = new NamedPipeConnection();
                    s.m_EndPoint = m_EndPoint;
                    s.m_SafeFileHandle = m_SafeFileHandle;
                    s.m_FileStream = new FileStream(m_SafeFileHandle, FileAccess.ReadWrite, BufferSize, true);
                    s.m_Connected = true;
                    s.m_IsServer = m_IsServer;
                    return s;
                }
                finally
                {
                    Listen(m_EndPoint);
                }
            }
        }

        public IAsyncResult BeginAccept(AsyncCallback callback, object state)
        {
            return m_AcceptHandler.BeginInvoke(callback, state);
        }

        public ISocket EndAccept(IAsyncResult asyncResult)
        {
            return m_AcceptHandler.EndInvoke(asyncResult);
        }


        /// <summary>
        /// Blocks until the whole write finishes by waiting on the async result's handle before
        /// EndWrite. A zero-length write returns after the bounds check without touching the
        /// stream.
        /// </summary>
        public void Write(byte[] buffer, int offset, int count)
        {
            Arguments.VerifyBounds(buffer, offset, count);

            if (count == 0) return;

            try
            {
                IAsyncResult r = m_FileStream.BeginWrite(buffer, offset, count, null, null);
                r.AsyncWaitHandle.WaitOne();
                m_FileStream.EndWrite(r);
                // Counted only after EndWrite succeeds, so a failed write leaves BytesWritten
                // unchanged.
                this.m_BytesSent += count;
            }
            catch (IOException e)
            {
                // Any I/O error ends the connection: the stream is closed and IsOpen turns false
                // before the wrapped exception is thrown.
                m_FileStream.Close();
                m_Closed = true;
                throw new ConnectionException("Error while writing to pipe.", ConnectionException.GetErrorKind(e), e);
            }
        }


        public IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state)
        {
            Arguments.VerifyBounds(buffer, offset, count);


            if (m_Closed) 
            {
                throw new ConnectionException("Socket is closed.", ExitKind.Closed, null);
            }

            // A zero-byte request completes at once with 0 and never reaches the stream.
            if (count == 0)
            {
                return CompletedAsyncResult.Create(0, callback, state);
            }

            try
            {
                return m_FileStream.BeginRead(buffer, offset, count, callback, state);
            }
            catch (ObjectDisposedException)
            {
                return CompletedAsyncResult.Create(0, callback, state);
            }
            catch (IOException x)
            {
                // The exception is stored in the completed result so that EndRead raises it.
                // Errors therefore surface on the EndRead path whether they arise when the read
                // starts or when it finishes.
                return CompletedAsyncResult.Create(x, callback, state);
            }
        }

        /// <summary>
        /// Accepts both the CompletedAsyncResult made by BeginRead and the stream's own result.
        /// CompletedAsyncResult.Result holds either an IOException or the boxed byte count, so it
        /// is tested for the exception before being unboxed.
        /// </summary>
        public int EndRead(IAsyncResult asyncResult)
        {
            IOException error;
            int bytes;
            CompletedAsyncResult ar = asyncResult as CompletedAsyncResult;
            if (ar != null)
            {
                error = ar.Result as IOException;
                if (error == null)
                {
                    bytes = (int)ar.Result;
                }
                else
                {
                    bytes = 0;
                }
            }
            else
            {
                try
                {
                    bytes = m_FileStream.EndRead(asyncResult);
                    error = null;
                }
                catch (ObjectDisposedException)
                {
                    bytes = 0;
                    error = null;
                }
                catch (IOException x)
                {
                    bytes = 0;
                    error = x;
                }
            }
            // An error closes the connection before the exception is thrown. On success the count
            // is added: two reads of 4096 and 100 bytes leave BytesRead at 4196.
            if (error != null)
            {
                m_Closed = true;
                m_FileStream.Dispose();
                throw new ConnectionException("Error while reading from pipe.", ConnectionException.GetErrorKind(error), error);
            }
            m_BytesReceived += bytes;
            return bytes;
        }
    }
}
