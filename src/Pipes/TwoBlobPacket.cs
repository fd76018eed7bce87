/*
 * Holds a group's prime and generator as two mpints, parsed from a buffer or built from arrays,
 * and writes them back prime first.
 */
using System; 

namespace Pipes 

{ 

	/// <summary>
	/// KEX_DH_GEX_GROUP: the body is the group's prime and generator, two mpints.
	/// </summary>
	internal class GexGroupPacket: Packet 

	{ 

		private readonly byte[] _prime; 

		private readonly byte[] _generator; 

 
		public GexGroupPacket(PacketBuffer packet) : 

			base(ReturnCode.KexGexGroup) 
		{ 
			try 

			{ 

				_prime           = packet.ReadMPIntAsByteArray(); 

				_generator       = packet.ReadMPIntAsByteArray(); 

			} 

			catch (Exception ex) 

			{ 

				// Any exception raised while reading is rethrown as a protocol-error SshException,
				// with the original as its inner exception.
				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

		public GexGroupPacket(byte[] prime, byte[] generator ) : 

			base(ReturnCode.KexGexGroup) 

		{ 

			// The arrays are kept without a copy, so later changes to them show in the properties
			// and in the written body.
			_prime           = prime; 

			_generator       = generator; 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			result.WriteMPInt(_prime); 

			result.WriteMPInt(_generator); 

		} 

 

		public byte[] Prime 

		{ 

			get 

			{ 

				return _prime; 

			} 

		} 

 

		public byte[] Generator 

		{ 

			get 

			{ 

				return _generator; 

			} 

		} 

	} 

} 
