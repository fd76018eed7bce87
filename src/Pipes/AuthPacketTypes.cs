using System; 

 
namespace Pipes 

{ 

	#region Raw packets 

 
	/// <summary>
	/// Packet whose body is one length-prefixed string, sent with either the Request or the
	/// Response code.
	/// </summary>
	internal abstract class RawPacketBase: Packet 

	{ 

		private readonly byte[] _data; 

 

		public RawPacketBase(PacketBuffer packet, ReturnCode type) : 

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
				throw new SshException(false, PacketType.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public RawPacketBase(byte[] data, ReturnCode type) : 

			base(type) 

		{ 

			// Stored without a copy, so later changes to the array show in Payload and in the
			// written body.
			_data = data; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			result.WriteMPInt(_data); 

		} 

 

		#region Properties 

 
		public byte[] Payload 

		{ 

			get 

			{ 

				return _data; 

			} 

		} 

 
		#endregion 

	} 

 

	internal class RawPacket: RawPacketBase 

	{ 

		public RawPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexDhInit) 

		{ 

		} 

 

		public RawPacket(byte[] data) : 

			base(data, ReturnCode.KexDhInit) 

		{ 

		} 

	} 

 

	internal class RawPacketReply: RawPacketBase 

	{ 

		public RawPacketReply(PacketBuffer packet) : 

			base(packet, ReturnCode.KexGexInit) 

		{ 

		} 

 

		public RawPacketReply(byte[] data) : 

			base(data, ReturnCode.KexGexInit) 

		{ 

		} 

	} 

 
	#endregion 

 

	#region Three-blob packets 

 
	/// <summary>
	/// The body layout is blob, string, blob. WriteBody must write the fields in the same order the
	/// constructor reads them.
	/// </summary>
	internal abstract class ThreeBlobPacketBase: Packet 

	{ 

		private byte[] _first; 

		private byte[] _second; 

		private byte[] _third; 

 

		public ThreeBlobPacketBase(PacketBuffer packet, ReturnCode type) : 

			base(type) 

		{ 

			try 

			{ 

				_first  = packet.ReadBinaryString(); 

				// The middle field is read as a string, not a blob, so the two encodings must not
				// be swapped here or in WriteBody.
				_second = packet.ReadMPIntAsByteArray(); 

				_third  = packet.ReadBinaryString(); 

			} 

			catch (Exception ex) 

			{ 

				throw new SshException(false, PacketType.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public ThreeBlobPacketBase(byte[] first, byte[] second, byte[] third, ReturnCode type) : 

			base(type) 

		{ 

			_first  = first; 

			_second = second; 

			_third  = third; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			result.WriteString(_first); 

			result.WriteMPInt(_second); 

			result.WriteString(_third); 

		} 

 

		#region Properties 

 
		public byte[] FirstBlob 

		{ 

			get 

			{ 

				return _first; 

			} 

		} 

 

		public byte[] SecondBlob 

		{ 

			get 

			{ 

				return _second; 

			} 

		} 

 

		public byte[] ThirdBlob 

		{ 

			get 

			{ 

				return _third; 

			} 

		} 

 
		#endregion 

	} 

 

	/// <summary>
	/// Exchange and ExchangeReply share this layout and differ only in the return code.
	/// </summary>
	internal class ThreeBlobPacket: ThreeBlobPacketBase 

	{ 

		public ThreeBlobPacket(PacketBuffer packet) : 

			base(packet, ReturnCode.KexDhReply) 

		{ 

		} 

 

		public ThreeBlobPacket(byte[] first, byte[] second, byte[] third) : 

			base(first, second, third, ReturnCode.KexDhReply) 

		{ 

		} 

	} 

 

	internal class ThreeBlobPacketReply: ThreeBlobPacketBase 

	{ 

		public ThreeBlobPacketReply(PacketBuffer packet) : 

			base(packet, ReturnCode.KexGexReply) 

		{ 

		} 

 

		public ThreeBlobPacketReply(byte[] first, byte[] second, byte[] third) : 

			base(first, second, third, ReturnCode.KexGexReply) 

		{ 

		} 

	} 

 
	#endregion 

} 
