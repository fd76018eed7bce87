using System; 

 
namespace Pipes 

{ 

	#region Exchange values 

 
	/// <summary>
	/// Packet whose body is the client's public value e, an mpint: KEXDH_INIT or
	/// KEX_DH_GEX_INIT.
	/// </summary>
	internal abstract class ExchangePacket: Packet 

	{ 

		private readonly byte[] _data; 

 

		public ExchangePacket(PacketBuffer packet, ReturnCode type) : 

			base(type) 

		{ 

			try 

			{ 

				_data = packet.ReadMPIntAsByteArray(); 

			} 

			catch (Exception ex) 

			{ 

				// Any read failure becomes a ProtocolError SshException, so callers handle one
				// exception type.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public ExchangePacket(byte[] data, ReturnCode type) : 

			base(type) 

		{ 

			// Stored without a copy, so later changes to the array show in PublicValue and in the
			// written body.
			_data = data; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			result.WriteMPInt(_data); 

		} 

 

		#region Properties 

 
		public byte[] PublicValue 

		{ 

			get 

			{ 

				return _data; 

			} 

		} 

 
		#endregion 

	} 

 

	internal class DhInitPacket: ExchangePacket 

	{ 

		public DhInitPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexDhInit) 

		{ 

		} 

 

		public DhInitPacket(byte[] data) : 

			base(data, ReturnCode.KexDhInit) 

		{ 

		} 

	} 

 

	internal class GexInitPacket: ExchangePacket 

	{ 

		public GexInitPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexGexInit) 

		{ 

		} 

 

		public GexInitPacket(byte[] data) : 

			base(data, ReturnCode.KexGexInit) 

		{ 

		} 

	} 

 
	#endregion 

 

	#region Exchange outcomes 

 
	/// <summary>
	/// The body layout is string, mpint, string: host key, server value f, signature. WriteBody must
	/// write the fields in the same order the constructor reads them.
	/// </summary>
	internal abstract class ExchangeOutcome: Packet 

	{ 

		private byte[] _hostKey; 

		private byte[] _serverValue; 

		private byte[] _signature; 

 

		public ExchangeOutcome(PacketBuffer packet, ReturnCode type) : 

			base(type) 

		{ 

			try 

			{ 

				_hostKey = packet.ReadBinaryString(); 

				// The middle field is an mpint, not a string, so the two encodings must not
				// be swapped here or in WriteBody.
				_serverValue = packet.ReadMPIntAsByteArray(); 

				_signature = packet.ReadBinaryString(); 

			} 

			catch (Exception ex) 

			{ 

				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public ExchangeOutcome(byte[] hostKey, byte[] serverValue, byte[] signature, ReturnCode type) : 

			base(type) 

		{ 

			_hostKey = hostKey; 

			_serverValue = serverValue; 

			_signature = signature; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			result.WriteString(_hostKey); 

			result.WriteMPInt(_serverValue); 

			result.WriteString(_signature); 

		} 

 

		#region Properties 

 
		public byte[] HostKey 

		{ 

			get 

			{ 

				return _hostKey; 

			} 

		} 

 

		public byte[] ServerValue 

		{ 

			get 

			{ 

				return _serverValue; 

			} 

		} 

 

		public byte[] Signature 

		{ 

			get 

			{ 

				return _signature; 

			} 

		} 

 
		#endregion 

	} 

 

	/// <summary>
	/// KEXDH_REPLY and KEX_DH_GEX_REPLY share this layout and differ only in the return code.
	/// </summary>
	internal class DhReplyPacket: ExchangeOutcome 

	{ 

		public DhReplyPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexDhReply) 

		{ 

		} 

 

		public DhReplyPacket(byte[] hostKey, byte[] serverValue, byte[] signature) : 

			base(hostKey, serverValue, signature, ReturnCode.KexDhReply) 

		{ 

		} 

	} 

 

	internal class GexReplyPacket: ExchangeOutcome 

	{ 

		public GexReplyPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexGexReply) 

		{ 

		} 

 

		public GexReplyPacket(byte[] hostKey, byte[] serverValue, byte[] signature) : 

			base(hostKey, serverValue, signature, ReturnCode.KexGexReply) 

		{ 

		} 

	} 

 
	#endregion 

} 
