using System; 

namespace Pipes 

{ 

	/// <summary>
	/// The body is two length-prefixed strings, key then value, and is always sent with the
	/// Exchange code.
	/// </summary>
	internal class TwoBlobPacket: Packet 

	{ 

		private readonly byte[] _keyBlob; 

		private readonly byte[] _valueBlob; 

 
		public TwoBlobPacket(PacketBuffer packet) : 

			base(ReturnCode.KexGexGroup) 
		{ 
			try 

			{ 

				_keyBlob         = packet.ReadMPIntAsByteArray(); 

				_valueBlob       = packet.ReadMPIntAsByteArray(); 

			} 

			catch (Exception ex) 

			{ 

				throw new SshException(false, PacketType.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public TwoBlobPacket(byte[] key, byte[] value ) : 

			base(ReturnCode.KexGexGroup) 

		{ 

			_keyBlob         = key; 

			_valueBlob       = value; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			// The order must match the parsing constructor.
			result.WriteMPInt(_keyBlob); 

			result.WriteMPInt(_valueBlob); 

		} 

 

		public byte[] KeyBlob 

		{ 

			get 

			{ 

				return _keyBlob; 

			} 

		} 

 

		public byte[] ValueBlob 

		{ 

			get 

			{ 

				return _valueBlob; 

			} 

		} 

	} 

} 
