/*
 * Reads and writes a group-size request in one of two layouts, chosen by the packet type. The old
 * layout carries only the preferred size, so the minimum and maximum are derived from it. This
 * lets Minimum, Preferred and Maximum be read the same way for either form.
 */
using System; 

 
namespace Pipes 

{ 

	/// <summary>
	/// KEX_DH_GEX_REQUEST. The old form carries only the preferred size. The other form carries
	/// minimum, preferred and maximum, in that order.
	/// </summary>
	internal class GroupSizeRequest: Packet 

	{ 

		private readonly int _min; 

		private readonly int _preferred; 

		private readonly int _max; 

 

		#region Properties 

 
		public int Minimum 

		{ 

			get 

			{ 

				return _min; 

			} 

		} 

 

		public int Preferred 

		{ 

			get 

			{ 

				return _preferred; 

			} 

		} 

 

		public int Maximum 

		{ 

			get 

			{ 

				return _max; 

			} 

		} 

 

		public bool IsOld 

		{ 

			get 

			{ 

				return _packetType == ReturnCode.KexGexRequestOld; 

			} 

		} 

 
		#endregion 

 
		public GroupSizeRequest(PacketBuffer packet, ReturnCode type) : 

			base(type) 

		{ 

			try 

			{ 

				if (_packetType != ReturnCode.KexGexRequestOld) 

				{ 

					_min          = packet.ReadInt32(); 

					_preferred    = packet.ReadInt32(); 

					_max          = packet.ReadInt32(); 

				} 

				else 

				{ 

					_preferred    = packet.ReadInt32(); 
					// The old form has no bounds, so they are widened around the preferred size.
					// For example, 1024 gives 512 and 2048, 4096 gives 512 and 4096, and 256 gives
					// 256 and 2048.
					_min          = Math.Min(512,  _preferred); 

					_max          = Math.Max(2048, _preferred); 

				} 

			} 

			catch (Exception ex) 

			{ 

				throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

 

		/// <summary>
		/// Always builds the old form.
		/// </summary>
		public GroupSizeRequest(int n) : 

			base(ReturnCode.KexGexRequestOld) 

		{ 

			_preferred = n; 

			_min       = Math.Min(512, _preferred); 

			_max       = Math.Max(2048, _preferred); 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			// These two checks surround the preferred value, so the full form is written as
			// minimum, preferred, maximum, the order the constructor reads. The old form writes
			// only the preferred value.
			if (_packetType != ReturnCode.KexGexRequestOld) 

				result.WriteInt32(_min); 

 

			result.WriteInt32(_preferred); 

 

			if (_packetType != ReturnCode.KexGexRequestOld) 

				result.WriteInt32(_max); 

		} 

	} 

} 
