/*
 * Declares the numeric codes and bit flags that the Pipes types exchange: file access and open
 * flags, session and exit states, protocol message and reply numbers, file attribute and status
 * codes, and the key and IV buffers for a connection. Several enums give two names the same value.
 * Those names are interchangeable, and converting such a value to text may yield either name.
 */
using System;

namespace Pipes
{
  [Flags]
  internal enum AccessModes
  {
    Read = 1,
    Write = 2,
    Append = 4,
    Create = 8,
    Truncate = 16,
    Exclusive = 32,
    Text = 64,
    /// <summary>
    /// 111 is Read|Write|Append|Create|Exclusive|Text (1+2+4+8+32+64). Truncate (16) is the one
    /// defined flag left out, so masking with Supported drops it.
    /// </summary>
    Supported = 111,
  }

  internal enum HashKind
  {
    None = 0,
    SHA256 = 1,
    Sha1 = 2,
    MD5 = 3,
  }

  internal enum SessionState
  {
    None = 0,
    Success = 1,
    Failure = 2,
    Partial = 3,
    Continue = 4,
    Cancelled = 5,
    AwaitingVersion = 6,
    Negotiating = 7,
    Secure = 8,
    Disconnecting = 9,
    Closed = 10,
    PlainText = 11,
  }

  /// <summary>
  /// Request codes run from 1 to 23 and reply codes start at 101, so the two groups never overlap.
  /// </summary>
  internal enum MessageType
  {
    Init = 1,
    Version = 2,
    Open = 3,
    Close = 4,
    Read = 5,
    Write = 6,
    LStat = 7,
    FStat = 8,
    SetStat = 9,
    FSetStat = 10,
    OpenDir = 11,
    ReadDir = 12,
    Remove = 13,
    MakeDir = 14,
    RemoveDir = 15,
    RealPath = 16,
    Stat = 17,
    Rename = 18,
    ReadLink = 19,
    SymLink = 20,
    Link = 21,
    Block = 22,
    Unblock = 23,
    Status = 101,
    Handle = 102,
    Data = 103,
    Name = 104,
    Attrs = 105,
  }

  internal enum DisconnectReason
  {
    HostNotAllowedToConnect = 1,
    ProtocolError = 2,
    KeyExchangeFailed = 3,
    Reserved = 4,
    MacError = 5,
    CompressionError = 6,
    ServiceNotAvailable = 7,
    ProtocolVersionNotSupported = 8,
    HostKeyNotVerifiable = 9,
    ConnectionLost = 10,
    ByApplication = 11,
    TooManyConnections = 12,
    AuthCancelledByUser = 13,
    NoMoreAuthMethodsAvailable = 14,
    IllegalUserName = 15,
  }

  [Flags]
  internal enum ListMode
  {
    Read = 1,
    Write = 2,
    /// <summary>
    /// ReadWrite is Read|Write (1|2).
    /// </summary>
    ReadWrite = 3,
  }

  /// <summary>
  /// Despite the enum's name, its members are result codes; InvalidHandle and BadHandle both equal
  /// 9.
  /// </summary>
  internal enum FileMode : uint
  {
    Ok = 0u,
    Eof = 1u,
    NoSuchFile = 2u,
    PermissionDenied = 3u,
    Failure = 4u,
    BadMessage = 5u,
    NoConnection = 6u,
    ConnectionLost = 7u,
    OperationUnsupported = 8u,
    InvalidHandle = 9u,
    BadHandle = 9u,
    NoSuchPath = 10u,
    FileAlreadyExists = 11u,
    WriteProtect = 12u,
    NoMedia = 13u,
  }

  [Flags]
  internal enum FileFlags
  {
    ReadOnly = 1,
    Hidden = 2,
    System = 4,
    Archive = 32,
    Sparse = 512,
    ReparsePoint = 1024,
    /// <summary>
    /// 1575 is the sum of every flag above (1+2+4+32+512+1024), so masking with All keeps only
    /// these attribute bits.
    /// </summary>
    All = 1575,
  }

  internal enum KeyAlgorithm
  {
    None = 0,
    Rsa = 1,
    Dsa = 2,
  }

  internal enum SeekOrigin
  {
    Begin = 0,
    Current = 1,
    End = 2,
  }

  /// <summary>
  /// Each member is a single bit. The exception is the alias pair AccessTime and AccessModifyTime,
  /// which share 8. Extended is the top bit (2^31) of the uint.
  /// </summary>
  internal enum Permissions : uint
  {
    Size = 1u,
    UidGid = 2u,
    Mode = 4u,
    AccessTime = 8u,
    AccessModifyTime = 8u,
    CreateTime = 16u,
    ModifyTime = 32u,
    Acl = 64u,
    OwnerGroup = 128u,
    SubsecondTimes = 256u,
    Extended = 2147483648u,
  }

  internal enum Toggle
  {
    Off = 0,
    On = 1,
  }

  internal enum ChannelOpenFailureReason
  {
    AdministrativelyProhibited = 1,
    ConnectFailed = 2,
    UnknownChannelType = 3,
    ResourceShortage = 4,
  }

  /// <summary>
  /// The numbers match the Win32 system error codes of the same names, such as 5 for access denied.
  /// </summary>
  internal enum ErrorNumber
  {
    FileNotFound = 2,
    PathNotFound = 3,
    AccessDenied = 5,
    InvalidHandle = 6,
    NoMoreFiles = 18,
    Seek = 25,
    WriteFault = 29,
    ReadFault = 30,
    SharingViolation = 32,
    HandleDiskFull = 39,
    FileExists = 80,
    InvalidParameter = 87,
    OpenFailed = 110,
    DiskFull = 112,
    InvalidName = 123,
    AlreadyExists = 183,
    FileNameTooLong = 206,
    InvalidDirectoryName = 267,
  }

  internal enum FieldKind
  {
    None = 0,
    Name = 1,
    Size = 2,
    Owner = 3,
    Group = 4,
    Mode = 5,
    AccessTime = 6,
    ModifyTime = 7,
    CreateTime = 8,
    Attributes = 9,
    LinkTarget = 10,
    Extended = 11,
    InvalidPath = 12,
  }

  internal enum EntryType
  {
    File = 0,
    Directory = 1,
    Device = 2,
    Offline = 3,
  }

  internal enum TransferMode
  {
    CreateNew = 1,
    CreateTruncate = 2,
    OpenExisting = 3,
    OpenOrCreate = 4,
    TruncateExisting = 5,
  }

  [Flags]
  internal enum OpenFlags
  {
    Read = 1,
    Write = 2,
    Append = 16,
    /// <summary>
    /// AppendAtomic (48) is Append (16) plus bit 32, and BlockAll (768) is BlockRead (256) plus bit
    /// 512, so each one includes the smaller flag.
    /// </summary>
    AppendAtomic = 48,
    BlockRead = 256,
    BlockAll = 768,
  }

  internal enum ExitKind
  {
    Normal = 0,
    Error = 1,
    Signal = 2,
    Timeout = 3,
    Aborted = 4,
    Closed = 5,
    Reset = 6,
  }

  [Flags]
  internal enum ConnectFlags : uint
  {
    Shell = 1u,
    Exec = 2u,
    Subsystem = 4u,
    Pty = 8u,
    X11 = 16u,
    Agent = 32u,
  }

  internal enum SessionKind
  {
    Closed = 0,
    Open = 1,
    Server = 2,
    Client = 3,
  }

  /// <summary>
  /// KexDhInit and KexGexRequestOld share 30, KexDhReply and KexGexGroup share 31, and three
  /// user-auth names share 60, so a received number alone cannot tell those names apart.
  /// </summary>
  internal enum ReturnCode
  {
    Disconnect = 1,
    Ignore = 2,
    Unimplemented = 3,
    Debug = 4,
    ServiceRequest = 5,
    ServiceAccept = 6,
    KexInit = 20,
    NewKeys = 21,
    KexDhInit = 30,
    KexDhReply = 31,
    KexGexRequestOld = 30,
    KexGexGroup = 31,
    KexGexInit = 32,
    KexGexReply = 33,
    KexGexRequest = 34,
    UserAuthRequest = 50,
    UserAuthFailure = 51,
    UserAuthSuccess = 52,
    UserAuthBanner = 53,
    UserAuthPasswordChangeRequest = 60,
    UserAuthInfoRequest = 60,
    UserAuthPkOk = 60,
    UserAuthInfoResponse = 61,
    GlobalRequest = 80,
    RequestSuccess = 81,
    RequestFailure = 82,
    ChannelOpen = 90,
    ChannelOpenConfirmation = 91,
    ChannelOpenFailure = 92,
    ChannelWindowAdjust = 93,
    ChannelData = 94,
    ChannelExtendedData = 95,
    ChannelEof = 96,
    ChannelClose = 97,
    ChannelRequest = 98,
    ChannelSuccess = 99,
    ChannelFailure = 100,
  }

  internal enum PacketFlag : byte
  {
    First = 1,
    Middle = 2,
    Last = 3,
    Single = 4,
    Abort = 5,
  }

  /// <summary>
  /// Key and IV bytes for each direction; IHostInfo.GetGroup fills in the Diffie-Hellman group.
  /// </summary>
  internal struct Buffers
  {
    public byte[] ClientKey;
    public byte[] ServerKey;
    public byte[] ClientIV;
    public byte[] ServerIV;
    public byte[] Prime;
    public byte[] Generator;
  }
}
