/*
 * Runs the SSH transport layer over one socket. Connect writes the local version line and starts a
 * receive loop. The loop reads the peer's version, then packets: each header is decrypted first,
 * the rest is awaited, verified and dispatched by message number to transport handling, key
 * exchange, authentication or the connection service. Any thread may send through SendPacket,
 * which serializes on syncRoot and holds back non-transport packets while a key exchange runs,
 * using keyExchangeDone. A timer drives timeouts, rekeying and keep-alives, and Terminate ends
 * everything and raises Closed.
 */
using System;
using System.Threading;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Prilario.Logging;

namespace Pipes {
// Тип, предоставляющий реализацию протокольного уровня SSH.
internal abstract class SessionBase : ISession {
/// <summary>
/// Timer tick period in milliseconds; the timeouts below are compared in seconds, so they take
/// effect only at the next tick.
/// </summary>
private const int TimerPeriod = 60000;
private const int InitializationTimeout = 30000;
/// <summary>
/// Also bounds how long SendPacket waits for a running key exchange before giving up.
/// </summary>
private const int KeyExchangeTimeout = 120000;

/// <summary>
/// Guards state, keyExchange, cipher switches and socket writes; Monitor locks are reentrant, so
/// code holding it can still call SendPacket.
/// </summary>
private readonly object syncRoot;
private readonly ManualResetEvent keyExchangeDone;
private readonly ISocket socket;
private readonly SessionKind kind;
private readonly Timer timer;
private readonly int id;
private readonly DateTime created;
private readonly EndPoint remoteEndPoint;
private readonly EndPoint localEndPoint;
private Thread workerThread;
/// <summary>
/// Total byte count of the packet whose header is already decrypted, or 0 when the next header has
/// not been read yet.
/// </summary>
private int pendingLength;
/// <summary>
/// Receive buffer; Position marks the start of unprocessed data and Length the end of received
/// data.
/// </summary>
private readonly PacketBuffer inBuffer;
private InboundCipher inboundCipher;
private ICompressor decompressor;
/// <summary>
/// Empty Ignore packet written ahead of channel data once the session is secure.
/// </summary>
private readonly IgnoreMessage ignorePacket;
private readonly PacketBuffer outBuffer;
private OutboundCipher outboundCipher;
private ICompressor compressor;
private SessionState state;
private string remoteVersion;
private byte[] remoteVersionBytes;
private byte[] localVersionBytes;
/// <summary>
/// Exchange hash of the first key exchange; later rekeys keep it.
/// </summary>
private byte[] sessionId;
private KeyExchangeInit localInit;
/// <summary>
/// Non-null from the peer's KexInit until NewKeys, and used to reject authentication and connection
/// packets in that window.
/// </summary>
private KeyExchangeInit remoteInit;
private KeyExchange keyExchange;
private Authentication authentication;
private ConnectionService service;
/// <summary>
/// Tick counts in milliseconds from Environment.TickCount, compared by subtraction.
/// </summary>
private int lastKeyExchange;
private int lastActivity;
private long bytesSinceKeyExchange;
private Logger logger;
private int inactivityTimeout;
private int keepAliveInterval;
private int authenticationTimeout;
private int rekeyInterval;
private long rekeyByteLimit;
private bool rekeyRequested;

internal abstract KeyExchange CreateNegotiation();
internal abstract KeyExchangeAlgorithm CreateKeyExchange(string kexAlgorithm, string hostKeyAlgorithm);
internal abstract Authentication CreateAuthentication();

/// <summary>
/// Creates the session without starting any I/O; Connect must be called once afterwards.
/// </summary>
public SessionBase(ISocket socket, int id, SessionKind kind) {
if (socket == null) {
throw new ArgumentNullException("socket");
}
if (kind != SessionKind.Server && kind != SessionKind.Client) {
throw new ArgumentOutOfRangeException("kind");
}
this.syncRoot = new object();
// Starts signaled, so senders do not block before the first key exchange begins.
this.keyExchangeDone = new ManualResetEvent(true);
this.created = DateTime.Now.ToUniversalTime();
this.lastActivity = Environment.TickCount;
this.socket = socket;
this.kind = kind;
this.remoteEndPoint = socket.RemoteEndPoint;
this.localEndPoint = socket.LocalEndPoint;
this.id = id;
this.inBuffer = new PacketBuffer();
this.inboundCipher = new InboundCipher();
this.outBuffer = new PacketBuffer();
this.outboundCipher = new OutboundCipher();
// Null data makes the packet encode as a zero-length string.
this.ignorePacket = new IgnoreMessage((byte[])null);
this.logger = Logger.Default;
// The timer is created stopped. Connect starts it after the version line has been
// written.
this.timer = new Timer(new TimerCallback(this.OnTimer), null, Timeout.Infinite, TimerPeriod);
}

public event EventHandler KeyExchanged;

public event EventHandler Authenticated;

public event EventHandler<ValueEventArgs<Exception>> Closed;

/// <summary>
/// Returns a new array each call, in order of preference with the SHA-256 group exchange first.
/// </summary>
public static string[] GetKeyExchangeAlgorithms() {
return new string[] {
"diffie-hellman-group-exchange-sha256",
"diffie-hellman-group-exchange-sha1",
"diffie-hellman-group14-sha1",
"diffie-hellman-group1-sha1"
};
}

public static string[] GetHostKeyAlgorithms() {
return new string[] { "ssh-rsa", "ssh-dss" };
}

internal ISocket Socket {
get { return this.socket; }
}

public int ChannelCount {
get { return this.id; }
}

public string Host {
get { return this.remoteVersion; }
}

public byte[] SessionIdentifier {
get { return this.sessionId; }
}

/// <summary>
/// Returns an empty array until authentication has produced a service.
/// </summary>
IChannel[] ISession.GetChannels() {
if (this.service == null) {
return new IChannel[0];
}
return this.service.GetChannels();
}

/// <summary>
/// Builds a snapshot of identity, peer version, endpoints and socket byte counters; User stays null
/// before authentication.
/// </summary>
public ConnectionInfo GetChannel() {
ConnectionInfo info = new ConnectionInfo();
info.Id = this.id;
if (this.service != null && this.service.User != null) {
info.User = this.service.User.Name;
} else {
info.User = null;
}
info.Client = this.remoteVersion;
info.Created = this.created;
info.RemoteEndPoint = this.remoteEndPoint.ToString();
info.LocalEndPoint = this.localEndPoint.ToString();
info.BytesRead = this.socket.BytesRead;
info.BytesWritten = this.socket.BytesWritten;
return info;
}

public Logger Status {
get { return this.logger; }
// A null value falls back to Logger.Default, so Log never reads a null logger.
set { this.logger = value ?? Logger.Default; }
}

public int InactivityTimeout {
get { return this.inactivityTimeout; }
set { this.inactivityTimeout = value; }
}

public int KeepAliveInterval {
get { return this.keepAliveInterval; }
set { this.keepAliveInterval = value; }
}

public int AuthenticationTimeout {
get { return this.authenticationTimeout; }
set { this.authenticationTimeout = value; }
}

public int RekeyInterval {
get { return this.rekeyInterval; }
set { this.rekeyInterval = value; }
}

public long RekeyByteLimit {
get { return this.rekeyByteLimit; }
set { this.rekeyByteLimit = value; }
}

public bool RekeyRequested {
get { return this.rekeyRequested; }
set { this.rekeyRequested = value; }
}

/// <summary>
/// The level check comes first, so filtered messages cost no formatting.
/// </summary>
public void Log(LogLevel level, string message) {
if (level < this.logger.Level) {
return;
}
this.logger.Write(level, string.Format("Session {0}: {1}", this.id, message));
}

public void Log(LogLevel level, string format, params object[] args) {
if (level < this.logger.Level) {
return;
}
this.Log(level, string.Format(format, args));
}

/// <summary>
/// The current cipher state is handed to the new one's constructor; the new cipher and compressor
/// apply to packets encoded after this call.
/// </summary>
internal void SetOutboundCipher(KeyedHashAlgorithm mac, ICryptoTransform cipher, ICompressor compressor) {
this.outboundCipher = new OutboundCipher(this.outboundCipher, mac, cipher);
this.compressor = compressor;
}

internal void SetInboundCipher(KeyedHashAlgorithm mac, ICryptoTransform cipher, ICompressor decompressor) {
this.inboundCipher = new InboundCipher(this.inboundCipher, mac, cipher);
this.decompressor = decompressor;
}

/// <summary>
/// Encodes and writes one packet. If it may not be sent during a running key exchange, waits for
/// keyExchangeDone and retries the loop.
/// </summary>
internal void SendPacket(Packet packet) {
try {
ReturnCode code = packet.Code;
while (true) {
lock (this.syncRoot) {
// After Closed everything is dropped; while Disconnecting only the Disconnect message may still go
// out.
if (this.state == SessionState.Closed || (this.state == SessionState.Disconnecting && code != ReturnCode.Disconnect)) {
this.Log(LogLevel.Info, "Ignoring outgoing packet {0}.", code);
return;
}
// Transport and key exchange codes, numbered below UserAuthRequest, are always sent; higher codes
// only when no exchange is running.
if (code < ReturnCode.UserAuthRequest || this.keyExchange == null) {
this.outBuffer.Clear();
int ignoreLength;
LogLevel level;
switch (code) {
case ReturnCode.ChannelData:
case ReturnCode.ChannelExtendedData:
// Both packets are encoded back to back in outBuffer and written in one call: ignoreLength bytes
// of Ignore, then length bytes of the data packet.
if (this.state == SessionState.Secure) {
ignoreLength = this.outboundCipher.EncodePacket(this.ignorePacket, this.outBuffer, this.compressor);
} else {
ignoreLength = 0;
}
level = LogLevel.Detailed;
break;
case ReturnCode.Ignore:
case ReturnCode.ChannelWindowAdjust:
level = LogLevel.Detailed;
ignoreLength = 0;
break;
default:
level = LogLevel.Verbose;
ignoreLength = 0;
break;
}
int length = this.outboundCipher.EncodePacket(packet, this.outBuffer, this.compressor);
this.socket.Write(this.outBuffer.GetBuffer(), 0, ignoreLength + length);
this.bytesSinceKeyExchange += ignoreLength + length;
// Keep-alives are sent as Ignore packets, so they do not reset the idle clock used for the inactivity
// timeout.
if (code != ReturnCode.Ignore) {
this.lastActivity = Environment.TickCount;
}
if (ignoreLength > 0) {
this.Log(level, "Sent packet {0} ({1} bytes).", "SSH_PACKET_IGNORE", ignoreLength);
}
this.Log(level, "Sent packet {0} ({1} bytes).", code, length);
return;
}
}
// The worker thread is the only one that processes the peer's NewKeys, so waiting here on it would
// just run into the timeout.
if (this.workerThread == Thread.CurrentThread) {
throw new SshException(false, DisconnectReason.ByApplication, "Worker thread tried sending a packet not allowed in the current state.");
}
if (!this.keyExchangeDone.WaitOne(KeyExchangeTimeout, true)) {
throw new SshException(false, DisconnectReason.ByApplication, "Timed out while waiting for a key exchange to complete.");
}
}
} catch (SshException ex) {
// Errors on the worker thread are not logged here because ProcessPacket wraps them and Terminate
// handles them.
if (this.workerThread != Thread.CurrentThread) {
this.Log(LogLevel.Error, "Error while sending packet: {0}", ex);
}
throw new SshException(ex);
} catch (ConnectionException ex) {
if (this.workerThread != Thread.CurrentThread) {
if (ex.Kind == ExitKind.Closed || ex.Kind == ExitKind.Reset) {
this.Log(LogLevel.Error, "Error while sending data: {0}", ex);
} else {
this.Log(LogLevel.Warning, ex.Message);
}
// Other threads get an SshException; the worker keeps a ConnectionException so Terminate closes
// without trying to send a disconnect over the broken socket.
throw new SshException(false, DisconnectReason.ConnectionLost, "Error while sending data.");
}
throw new ConnectionException(ex);
} catch (Exception ex) {
if (this.workerThread != Thread.CurrentThread) {
this.Log(LogLevel.Error, "Error while sending packet: {0}", ex);
}
throw new SshException(false, DisconnectReason.ByApplication, "Error while sending packet.", ex);
}
}

/// <summary>
/// The line without CR LF is kept in localVersionBytes for the key exchange; the wire form ends
/// with CR LF.
/// </summary>
private void SendVersion() {
byte[] data;
Version version = GetType().Assembly.GetName().Version;
string text = "SSH-2.0-PrilarioSSH_" + version;
this.Log(LogLevel.Info, "Local SSH version: {0}", text);
this.localVersionBytes = Encoding.UTF8.GetBytes(text);
data = Encoding.UTF8.GetBytes(text + "\r\n");
this.socket.Write(data, 0, data.Length);
// With RekeyRequested set, our KexInit goes out right after the version line, before the peer's
// version arrives.
if (this.rekeyRequested) {
StartKeyExchange();
}
}

/// <summary>
/// Ensures at least count unprocessed bytes from Position before ProcessInput runs. If they are
/// already buffered, processing is queued on the thread pool instead of being called directly.
/// </summary>
private void BeginReceive(int count) {
int length = this.inBuffer.Length;
int position = this.inBuffer.Position;
if (length - position >= count) {
ThreadPool.QueueUserWorkItem(new WaitCallback(this.ProcessQueued));
return;
}
// Compacts the buffer: fully consumed data is cleared, and a consumed prefix over 36000 bytes is
// discarded so the buffer does not grow forever.
if (position > 0) {
if (length == position) {
this.inBuffer.Clear();
length = 0;
position = 0;
} else if (position > 36000) {
this.inBuffer.Discard(position);
length = this.inBuffer.Length;
position = 0;
}
}
this.inBuffer.EnsureCapacity(position + count);
byte[] data = this.inBuffer.GetBuffer();
// Reads into the free space after the received data; position, length and count travel in the
// state array to OnReceived.
this.socket.BeginRead(data, length, data.Length - length, new AsyncCallback(this.OnReceived), new int[] { position, length, count });
}

private void OnReceived(IAsyncResult result) {
try {
int[] args = (int[])result.AsyncState;
int position = args[0];
int length = args[1];
int count = args[2];
int read;
try {
read = this.socket.EndRead(result);
} catch (ConnectionException ex) {
// A closed or reset connection ends the session quietly; other connection errors propagate to
// Terminate.
if (ex.Kind != ExitKind.Closed && ex.Kind != ExitKind.Reset) {
throw new ConnectionException(ex);
}
this.Log(LogLevel.Warning, ex.Message);
this.Terminate(null);
return;
}
if (read == 0) {
this.Log(LogLevel.Info, "Connection closed by the remote host.");
this.Terminate(null);
return;
}
// Only encrypted traffic counts toward the rekey byte limit.
if (this.state == SessionState.Secure) {
this.bytesSinceKeyExchange += read;
}
length += read;
this.inBuffer.Length = length;
// Example: position 0, length 10, count 16 and 4 bytes read give length 14, still short, so
// another read is started.
if (length - position < count) {
this.BeginReceive(count);
return;
}
this.ProcessInput();
} catch (Exception ex) {
this.Terminate(ex);
}
}

private void ProcessQueued(object state) {
try {
this.ProcessInput();
} catch (Exception ex) {
this.Terminate(ex);
}
}

/// <summary>
/// Looks for a LF in the buffered bytes; lines before the version line that do not start with SSH-
/// are dropped.
/// </summary>
private void ReadVersion() {
int index = 0;
bool found = false;
for (; index < this.inBuffer.Length; index++) {
if (this.inBuffer[index] == 10) {
found = true;
break;
}
}
// No complete line yet, so wait for at least one byte more than is buffered now.
if (!found) {
this.BeginReceive(this.inBuffer.Length + 1);
return;
}
string line = null;
byte[] bytes = null;
found = false;
// A line must have more than 3 bytes before the LF to hold SSH-. A trailing CR is left out of the
// text.
if (index > 3) {
int end = index;
if (this.inBuffer[end - 1] == 13) {
end--;
}
bytes = this.inBuffer.ReadBytes(end);
line = TextDecoder.GetString(Encoding.UTF8, bytes, 0, end);
if (line.StartsWith("SSH-")) {
// Skips the line ending after the text: for SSH-2.0-x CR LF, index is 10, end is 9, and 2 bytes
// are skipped.
this.inBuffer.Skip(index + 1 - end);
found = true;
}
}
if (!found) {
this.inBuffer.Discard(index + 1);
// The next line may already be buffered, so one byte is enough to look at it again.
this.BeginReceive(1);
return;
}
this.remoteVersionBytes = bytes;
this.Log(LogLevel.Info, "Remote SSH version: {0}", line);
this.state = SessionState.Negotiating;
// Only SSH-2. and the compatibility form SSH-1.99 are accepted.
if (!line.StartsWith("SSH-1.99") && !line.StartsWith("SSH-2.")) {
throw new SshException(true, DisconnectReason.ProtocolVersionNotSupported, "Unsupported protocol version.");
}
// Finds the dash after the protocol version; without one IndexOf gives -1, start becomes 0 and the
// line is rejected.
int start = line.IndexOf('-', 4) + 1;
if (start < 4 || start >= line.Length) {
throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");
}
int stop = line.IndexOf(' ', start);
if (stop < 0) {
stop = line.Length;
}
if (stop == start) {
throw new SshException(true, DisconnectReason.ProtocolError, "Invalid welcome message.");
}
// The software version runs to the first space: SSH-2.0-Foo_1.0 bar gives Foo_1.0.
this.remoteVersion = line.Substring(start, stop - start);
// Sends our KexInit if none was sent, then starts reading packet headers.
StartKeyExchange();
this.BeginReceive(this.inboundCipher.HeaderLength);
}

/// <summary>
/// Starts the session; a second call throws. On any failure the socket is closed and the timer
/// disposed.
/// </summary>
public void Connect() {
lock (this.syncRoot) {
if (this.state != SessionState.None) {
throw new InvalidOperationException("Session has already been started.");
}
}
try {
this.SendVersion();
this.state = SessionState.AwaitingVersion;
// The first tick comes one period after the version line has been written.
this.timer.Change(TimerPeriod, TimerPeriod);
this.BeginReceive(1);
} catch (Exception ex) {
this.state = SessionState.Closed;
this.socket.Disconnect();
this.timer.Dispose();
throw new SshException(false, DisconnectReason.ByApplication, "Session initialization failure.", ex);
}
}

private void ProcessInput() {
switch (this.state) {
case SessionState.AwaitingVersion:
this.ReadVersion();
return;
case SessionState.Closed:
throw new SshException(false, DisconnectReason.ByApplication, "Invalid session state.");
default:
// The header is decrypted only once per packet, since ReadHeader decrypts in place and advances
// the sequence number; pendingLength keeps its result across partial reads.
if (this.pendingLength == 0) {
this.pendingLength = this.inboundCipher.ReadHeader(this.inBuffer);
// Example: a header announcing 131073 bytes or more, MAC included, is rejected before any buffer
// grows.
if (this.pendingLength > 131072) {
throw new SshException(true, DisconnectReason.ProtocolError, string.Format("Packet is too long ({0} bytes).", this.pendingLength));
}
if (this.pendingLength < this.inboundCipher.HeaderLength) {
throw new SshException(true, DisconnectReason.ProtocolError, string.Format("Packet is too short ({0} bytes).", this.pendingLength));
}
}
if (this.pendingLength > this.inBuffer.Length - this.inBuffer.Position) {
this.BeginReceive(this.pendingLength);
return;
}
// Decrypts the rest, checks the MAC and gets the payload size without padding and MAC.
int payloadLength = this.inboundCipher.VerifyPacket(this.inBuffer, this.pendingLength);
bool keepOpen = this.ProcessPacket(this.pendingLength, payloadLength);
this.pendingLength = 0;
if (!keepOpen) {
this.Log(LogLevel.Info, "Connection close requested by the remote host.");
this.Terminate(null);
return;
}
// The next round starts by waiting for a full header of the new packet.
this.BeginReceive(this.inboundCipher.HeaderLength);
return;
}
}

/// <summary>
/// Parses and dispatches one verified packet of length bytes; returns false when the peer asked to
/// disconnect.
/// </summary>
private bool ProcessPacket(int length, int payloadLength) {
this.lastActivity = Environment.TickCount;
int savedLength = this.inBuffer.Length;
int next = this.inBuffer.Position + length;
// Skips the 4-byte packet length and the padding length byte.
this.inBuffer.Skip(5);
// Limits the buffer to the payload so handlers cannot read padding or MAC; the finally block
// restores it.
this.inBuffer.Length = this.inBuffer.Position + payloadLength;
PacketBuffer data;
if (this.decompressor != null) {
try {
data = this.decompressor.Decompress(this.inBuffer);
} catch (Exception ex) {
throw new SshException(true, DisconnectReason.CompressionError, "Error while decompressing data packet.", ex);
}
} else {
data = this.inBuffer;
}
ReturnCode code = (ReturnCode)data.ReadByte();
LogLevel level;
switch (code) {
case ReturnCode.Disconnect:
this.state = SessionState.Disconnecting;
level = LogLevel.Verbose;
break;
case ReturnCode.Ignore:
case ReturnCode.ChannelWindowAdjust:
case ReturnCode.ChannelData:
case ReturnCode.ChannelExtendedData:
level = LogLevel.Detailed;
break;
default:
level = LogLevel.Verbose;
break;
}
this.Log(level, "Received packet {0} ({1} bytes).", code, length);
// Message numbers go by tens: 0 to 29 transport, 30 to 49 key exchange, 50 to 79 authentication,
// the rest the connection service; a code of 52 gives group 5.
int group = (int)code / 10;
// Marks the worker thread so SendPacket can detect sends made from inside handlers.
this.workerThread = Thread.CurrentThread;
try {
switch (group) {
case 0:
case 1:
case 2:
return this.HandleTransportPacket(code, data);
case 3:
case 4:
if (this.keyExchange == null) {
throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress.");
}
this.keyExchange.HandlePacket(code, data);
return true;
case 5:
case 6:
case 7:
if (this.authentication == null) {
throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress.");
}
if (this.remoteInit != null) {
throw new SshException(true, DisconnectReason.ProtocolError, "Authentication protocol packet received while negotiation was in progress.");
}
// ProcessPacket returning false means authentication has finished.
if (!this.authentication.ProcessPacket(code, data)) {
this.OnAuthenticated();
}
return true;
default:
if (this.service == null) {
throw new SshException(true, DisconnectReason.ProtocolError, "No service started yet.");
}
if (this.remoteInit != null) {
throw new SshException(true, DisconnectReason.ProtocolError, "Connection protocol packet received while negotiation was in progress.");
}
this.service.DispatchPacket(code, data);
return true;
}
} catch (Exception ex) {
string message = string.Format("Error while processing packet {0}.", code);
SshException sshException = ex as SshException;
if (sshException == null) {
throw new SshException(false, DisconnectReason.ProtocolError, message, ex);
}
// Fatal errors keep their disconnect reason and message; others get the packet code prepended.
if (sshException.IsFatal) {
throw new SshException(sshException);
}
throw new SshException(false, sshException.Reason, message + " " + sshException.Message, sshException);
} finally {
this.workerThread = null;
this.inBuffer.Length = savedLength;
// Moves to the start of the next packet whatever the handler consumed.
this.inBuffer.Position = next;
}
}

/// <summary>
/// Handles transport-layer messages; returns false only for Disconnect.
/// </summary>
private bool HandleTransportPacket(ReturnCode code, PacketBuffer data) {
ServiceRequest request;
ServiceAccept accept;
switch (code) {
case ReturnCode.Disconnect:
this.state = SessionState.Disconnecting;
new DisconnectMessage(data);
this.Shutdown("Disconnect requested by the remote side.", DisconnectReason.ByApplication);
return false;
case ReturnCode.Unimplemented:
new UnimplementedMessage(data);
throw new SshException(false, DisconnectReason.ByApplication, "Not implemented by the remote end.");
case ReturnCode.Debug:
new DebugMessage(data);
break;
case ReturnCode.ServiceRequest:
// Only a server session accepts a service request, and only when secure and with no authentication
// running.
if (this.kind != SessionKind.Server) {
throw new SshException(true, DisconnectReason.ProtocolError, "Only the client can initiate an authentication.");
}
if (this.state != SessionState.Secure) {
throw new SshException(true, DisconnectReason.ByApplication, "Authentication is only allowed over a secure channel.");
}
if (this.authentication != null) {
throw new SshException(true, DisconnectReason.ProtocolError, "Authentication is already in progress.");
}
request = new ServiceRequest(data);
if (request.ServiceName != "ssh-userauth") {
throw new SshException(true, DisconnectReason.ServiceNotAvailable, "Requested service not supported.");
}
this.Log(LogLevel.Debug, "Performing authentication.");
this.authentication = this.CreateAuthentication();
this.authentication.Start();
accept = new ServiceAccept(request.ServiceName);
this.SendPacket(accept);
break;
case ReturnCode.RequestSuccess:
if (this.authentication == null) {
throw new SshException(true, DisconnectReason.ProtocolError, "No authentication in progress.");
}
this.authentication.ProcessPacket(code, data);
break;
case ReturnCode.KexInit:
if (this.remoteInit != null) {
throw new SshException(true, DisconnectReason.ProtocolError, "Key exchange is already in progress.");
}
// A second KexInit before the running exchange finishes is a protocol error.
this.remoteInit = new KeyExchangeInit(data);
OnKeyExchangeInit();
break;
case ReturnCode.NewKeys:
if (this.keyExchange == null) {
throw new SshException(true, DisconnectReason.ProtocolError, "No negotiation in progress.");
}
this.keyExchange.HandlePacket(code, data);
// Switches session state only after the key exchange object has processed NewKeys.
this.OnNewKeys();
break;
case ReturnCode.Ignore:
break;
default:
// Unknown messages are answered with Unimplemented carrying the sequence number of the packet just
// read.
this.SendPacket(new UnimplementedMessage(this.inboundCipher.SequenceNumber - 1u));
break;
}
return true;
}

/// <summary>
/// Sends our KexInit and marks an exchange as running; does nothing if one already runs, so local
/// and peer triggers lead to a single exchange.
/// </summary>
public void StartKeyExchange() {
lock (this.syncRoot) {
if (this.keyExchange != null) {
return;
}
this.Log(LogLevel.Debug, "Performing algorithm negotiation.");
KeyExchange exchange = this.CreateNegotiation();
this.localInit = exchange.CreateInit();
this.SendPacket(this.localInit);
this.bytesSinceKeyExchange = 0L;
this.keyExchange = exchange;
// From here on senders of non-transport packets block until OnNewKeys signals.
this.keyExchangeDone.Reset();
}
}

private void OnKeyExchangeInit() {
StartKeyExchange();
// Both version lines and both KexInit messages are passed to the exchange.
this.keyExchange.Begin(this.localVersionBytes, this.remoteVersionBytes, this.localInit, this.remoteInit);
}

/// <summary>
/// Ends a key exchange, releases blocked senders, and after the first exchange starts client
/// authentication.
/// </summary>
private void OnNewKeys() {
lock (this.syncRoot) {
if (this.sessionId == null) {
this.sessionId = this.keyExchange.ExchangeHash;
}
this.keyExchange = null;
this.remoteInit = null;
this.localInit = null;
this.state = SessionState.Secure;
this.lastKeyExchange = Environment.TickCount;
this.bytesSinceKeyExchange = 0L;
this.keyExchangeDone.Set();
}
this.Log(LogLevel.Debug, "Key exchange finished.");
// On a rekey after authentication no event is raised and authentication is not restarted.
if (this.service != null) {
return;
}
// Handler exceptions are swallowed so they cannot break the receive loop.
try {
if (KeyExchanged != null) {
KeyExchanged(this, EventArgs.Empty);
}
} catch {
}
if (this.kind == SessionKind.Client && this.authentication == null) {
this.authentication = this.CreateAuthentication();
this.authentication.Start();
}
}

/// <summary>
/// Replaces the finished authentication with the service it created, then links the service to this
/// transport.
/// </summary>
private void OnAuthenticated() {
lock (this.syncRoot) {
this.service = this.authentication.CreateSession();
this.authentication = null;
}
if (this.kind == SessionKind.Server) {
this.Log(LogLevel.Info, "Authenticated as '{0}' for '{1}'.", this.service.User.Name, this.service.ServiceName);
}
this.service.SetTransport(this);
try {
if (Authenticated != null) {
Authenticated(this, EventArgs.Empty);
}
} catch {
}
}

/// <summary>
/// Runs on a timer thread every period; each setting below 10 seconds is disabled.
/// </summary>
private void OnTimer(object state) {
try {
int now = Environment.TickCount;
int idle = (now - this.lastActivity) / 1000;
int sinceKeyExchange;
if (this.state == SessionState.AwaitingVersion) {
// 30 s limit; with a 60 s period, the first tick already sees about 60 s of idle time and closes a
// session still without a version.
if (idle >= InitializationTimeout / 1000) {
this.Log(LogLevel.Warning, "Session initialization timed out after {0} seconds of inactivity.", idle);
this.Shutdown("Session initialization timed out.", DisconnectReason.ByApplication);
}
return;
}
// While an exchange runs only its timeout is checked; rekeying and keep-alives wait.
if (this.keyExchange != null) {
if (idle >= KeyExchangeTimeout / 1000) {
this.Log(LogLevel.Warning, "Key exchange timed out after {0} seconds of inactivity.", idle);
this.Shutdown("Key exchange timed out.", DisconnectReason.KeyExchangeFailed);
}
return;
}
sinceKeyExchange = (now - this.lastKeyExchange) / 1000;
if (this.service == null) {
// The authentication limit counts from the end of the last key exchange, not from the last packet.
if (this.authentication != null && this.authenticationTimeout >= 10 && sinceKeyExchange >= this.authenticationTimeout) {
this.Log(LogLevel.Warning, "Closing session because of incomplete authentication after {0} seconds.", sinceKeyExchange);
this.Shutdown("Closing session because of incomplete authentication.", DisconnectReason.ByApplication);
return;
}
} else {
if (this.inactivityTimeout >= 10 && idle >= this.inactivityTimeout) {
this.Log(LogLevel.Warning, "Closing session because of inactivity after {0} seconds.", idle);
this.Shutdown("Closing session because of inactivity.", DisconnectReason.ByApplication);
return;
}
// Rekeys when either the time or the byte limit is reached.
if (this.rekeyInterval >= 10 && sinceKeyExchange >= this.rekeyInterval || this.rekeyByteLimit > 0L && this.bytesSinceKeyExchange >= this.rekeyByteLimit) {
StartKeyExchange();
return;
}
// Since Ignore packets leave lastActivity unchanged, a keep-alive goes out at every tick once idle
// passes the interval.
if (this.keepAliveInterval >= 10 && idle >= this.keepAliveInterval) {
this.Log(LogLevel.Detailed, "Sending keep-alive packet.");
// The keep-alive is an Ignore packet carrying 4 random bytes.
this.SendPacket(new IgnoreMessage(CryptoRandom.GetBytes(4)));
}
}
} catch (Exception ex) {
// A failed send, as on a broken connection, ends the session; left to the timer thread, the
// exception would end the process.
this.Terminate(ex);
}
}

public void Disconnect() {
this.Shutdown("Session closed.", DisconnectReason.ByApplication);
}

/// <summary>
/// Sends a Disconnect message where the state allows one, then marks the session Closed and closes
/// the socket; it does not dispose the timer.
/// </summary>
private void Shutdown(string message, DisconnectReason reason) {
DisconnectMessage disconnect;
byte[] data;
if (this.state != SessionState.Closed) {
try {
switch (this.state) {
case SessionState.Negotiating:
case SessionState.Secure:
case SessionState.Disconnecting:
disconnect = new DisconnectMessage(reason, message);
this.SendPacket(disconnect);
break;
case SessionState.PlainText:
data = Encoding.ASCII.GetBytes(message);
this.socket.Write(data, 0, data.Length);
break;
}
} catch (ConnectionException ex) {
// A socket already closed is tolerated; other connection errors propagate.
if (ex.Kind != ExitKind.Closed) {
throw new ConnectionException(ex);
}
this.Log(LogLevel.Debug, "Disconnect message not sent, session already closed.");
}
}
lock (this.syncRoot) {
this.state = SessionState.Closed;
this.socket.Disconnect();
}
}

/// <summary>
/// Final cleanup on error or remote close. Each step has its own try so a failure does not skip
/// later steps, and nothing escapes the callback thread.
/// </summary>
private void Terminate(Exception error) {
try {
try {
if (error != null) {
SshException sshException = error as SshException;
// Fatal errors send Disconnect with their own reason; connection errors send nothing, as the
// socket is unusable.
if (sshException != null && sshException.IsFatal) {
this.Shutdown(sshException.Message, sshException.Reason);
} else if (!(error is ConnectionException)) {
this.Shutdown("Internal server error.", DisconnectReason.ByApplication);
}
}
} catch {
}
try {
lock (this.syncRoot) {
this.state = SessionState.Closed;
this.socket.Disconnect();
this.timer.Dispose();
if (this.service != null) {
this.service.CloseAllChannels();
}
}
} catch (Exception ex) {
this.Log(LogLevel.Error, ex.Message);
}
// Closed is raised with the error, which is null for a normal close.
try {
if (Closed != null) {
Closed(this, new ValueEventArgs<Exception>(error));
}
} catch (Exception ex) {
this.Log(LogLevel.Error, "Error while calling close event: {0}", ex);
}
} catch {
}
}
}
}
