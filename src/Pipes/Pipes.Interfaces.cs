/*
 * Defines the contracts that join the Pipes server pieces. Sockets carry bytes, and a host-info
 * source supplies algorithm lists plus factories for ciphers, MACs and compression. A user store
 * authenticates a user and hands back a connector, whose Connect yields the session events that
 * channels drive. Sessions own channels, and shell-style commands reach files through
 * ISessionContext and IFileSystem.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using Prilario.Logging;

namespace Pipes
{
  /// <summary>
  /// Gives a name together with the password and key pair that go with it.
  /// </summary>
  internal interface IChannelHandler
  {
    string Name { get; }
    SecretString GetPassword();
    KeyPair GetKey();
  }

  /// <summary>
  /// Callback shape that pairs the socket with a state object chosen by the caller.
  /// </summary>
  internal delegate void SocketCallback(ISocket socket, object state);

  [ByValue(Name = "Channel")]
  internal interface IChannel
  {
    int Id { get; }
    string Name { get; }
    DateTime LastActivity { get; }
    long BytesSent { get; }
    long BytesReceived { get; }
    ISession Session { get; }
    int Read(byte[] buffer, int offset, int count);
    int ReadAt(int stream, byte[] buffer, int offset, int count);
    void Open(ISessionEvents events, string type);
    void Close();
    void Start();
    void Flush();
    void FlushTo(int count);
  }

  internal interface IPathContext
  {
    string HomeDirectory { get; }
    IFileSystem GetFileSystem();
    string GetWorkingPath();
  }

  internal interface IAuthenticator
  {
    void GetPrompts(out string name, out string instruction, out string[] prompts, out bool[] echo);
    IConnector Complete();
    bool SetResponses(string[] responses);
    void Cancel();
  }

  internal interface IFileSystem
  {
    /// <summary>
    /// Returned handles feed ReadEntry, ReadBytes, WriteBytes, Seek, SetLength and SetEntry.
    /// ShellCommand disposes each directory handle once ReadEntry returns null, which marks the end
    /// of the listing.
    /// </summary>
    FileTransferHandle OpenDirectory(string path, string pattern);
    FileTransferHandle OpenFile(string path, TransferMode mode, ListMode access);
    FileInformation ReadEntry(FileTransferHandle handle);
    int ReadBytes(FileTransferHandle handle, byte[] buffer, int offset, int count);
    void WriteBytes(FileTransferHandle handle, byte[] buffer, int offset, int count);
    long Seek(FileTransferHandle handle, SeekOrigin origin, long offset);
    void SetLength(FileTransferHandle handle, long length);
    void CreateDirectory(string path);
    void DeleteDirectory(string path);
    void RemoveFile(string path);
    /// <summary>
    /// ShellCommand treats a null result as a missing path rather than expecting an exception.
    /// </summary>
    FileInformation GetEntry(string path);
    void SetEntry(FileTransferHandle handle, FileInformation information);
    void SetEntryAt(string path, FileInformation information);
    void Rename(string source, string destination);
    IPathInfo GetRoot();
    string GetFullPath(string path);
    string CombinePath(string basePath, string path);
  }

  internal interface IServer
  {
    IHostInfo GetHostInfo();
    IUserStore GetUsers();
  }

  internal interface IPacket
  {
    void WriteTo(PacketBuffer packet);
  }

  internal interface IPathHolder
  {
    ObjectReference Reference { get; }
  }

  /// <summary>
  /// Compress writes an outgoing packet into a buffer supplied by the caller, while Decompress
  /// returns the buffer from which an incoming packet is read.
  /// </summary>
  internal interface ICompressor
  {
    PacketBuffer Decompress(PacketBuffer packet);
    void Compress(IPacket packet, PacketBuffer buffer);
  }

  internal interface IStreamChannel
  {
    int BufferSize { get; }
    bool CanWrite { get; }
    void Pump(System.IO.Stream input, System.IO.Stream output, System.IO.Stream error);
    bool Wait(int timeout, bool exitContext);
    void Reset();
    event EventHandler DataReceived;
  }

  internal interface ISessionContext
  {
    IPathContext Paths { get; }
    IFileSystem FileSystem { get; }
    /// <summary>
    /// CurrentPath is settable, but ShellCommand copies it, along with Paths and FileSystem, when
    /// it is built. A later change to CurrentPath therefore does not reach a command that already
    /// exists.
    /// </summary>
    string CurrentPath { get; set; }
    string UserName { get; }
    Dictionary<string, string> Environment { get; }
    SessionSettings Settings { get; }
    int Attach(IStreamChannel channel);
  }

  internal interface IConnector
  {
    ISessionEvents Connect(string user, string service);
    IPathContext Paths { get; }
  }

  internal interface IUserStore
  {
    bool IsAllowed(string user, string service);
    bool CanAuthenticate(string user, string service, KeyPair key);
    /// <summary>
    /// There is one Authenticate overload per kind of proof (socket, key pair, password), and each
    /// returns the connector that opens the session.
    /// </summary>
    IConnector Authenticate(string user, string service, ISocket socket);
    IConnector Authenticate(string user, string service, KeyPair key);
    IConnector Authenticate(string user, string service, PasswordCredential credential);
    IAuthenticator CreateAuthenticator(string user, string service);
    bool ChangePassword(string user, PasswordCredential oldCredential, PasswordCredential newCredential);
  }

  internal interface ISocket
  {
    EndPoint RemoteEndPoint { get; }
    EndPoint LocalEndPoint { get; }
    long BytesRead { get; }
    long BytesWritten { get; }
    bool IsOpen { get; }
    void Disconnect();
    void Connect(EndPoint endPoint);
    void Write(byte[] buffer, int offset, int count);
    /// <summary>
    /// Reads and accepts follow the Begin/End async pattern: each EndRead or EndAccept takes the
    /// IAsyncResult that its Begin call returned.
    /// </summary>
    IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state);
    int EndRead(IAsyncResult result);
    ISocket Accept();
    IAsyncResult BeginAccept(AsyncCallback callback, object state);
    ISocket EndAccept(IAsyncResult result);
  }

  [ByValue(Name = "Session")]
  internal interface ISession
  {
    [ByValue]
    ConnectionInfo GetChannel();
    int ChannelCount { get; }
    string Host { get; }
    Logger Status { get; set; }
    [ByValue]
    IChannel[] GetChannels();
    /// <summary>
    /// Closed delivers an Exception wrapped in ValueEventArgs to its handlers.
    /// </summary>
    event EventHandler<ValueEventArgs<Exception>> Closed;
    void Connect();
    void Disconnect();
  }

  internal interface ISessionEvents
  {
    string Name { get; }
    int ExitCode { get; }
    void OnTerminal(string terminal, int width, int height);
    void OnOpen(IChannel channel, string type);
    void OnClose();
    void OnData(byte[] buffer, int offset, int count);
    void OnEof();
    void OnExit();
  }

  internal interface IHostInfo
  {
    /// <summary>
    /// Each Get…Algorithms list names what the matching Create… or GetHostKey call accepts.
    /// CreateMac also reports a length through its out parameter.
    /// </summary>
    string[] GetKeyExchangeAlgorithms();
    Buffers GetGroup(int size);
    string[] GetHostKeyAlgorithms();
    KeyPair GetHostKey(string algorithm);
    string[] GetCipherAlgorithms();
    SymmetricAlgorithm CreateCipher(string algorithm);
    string[] GetMacAlgorithms();
    KeyedHashAlgorithm CreateMac(string algorithm, out int length);
    string[] GetCompressionAlgorithms();
    /// <summary>
    /// outbound picks the sending or the receiving side.
    /// </summary>
    ICompressor CreateCompression(string algorithm, bool outbound);
  }
}
