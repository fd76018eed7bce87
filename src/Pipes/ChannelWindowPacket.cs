using System; 

 
namespace Pipes 

{ 

	/// <summary>
	/// The Request form carries only the preferred size. Other forms carry minimum, preferred and
	/// maximum, in that order.
	/// </summary>
	internal class ChannelWindowPacket: Packet 

	{ 

		private readonly int _min; 

		private readonly int _preferred; 

		private readonly int _max; 

 

		#region Properties 

 
		public int InitialWindow 

		{ 

			get 

			{ 

				return _min; 

			} 

		} 

 

		public int WindowSize 

		{ 

			get 

			{ 

				return _preferred; 

			} 

		} 

 

		public int MaximumWindow 

		{ 

			get 

			{ 

				return _max; 

			} 

		} 

 

		public bool IsCompact 

		{ 

			get 

			{ 

				return _packetType == ReturnCode.KexGexRequestOld; 

			} 

		} 

 
		#endregion 

 
		public ChannelWindowPacket(PacketBuffer packet, ReturnCode type) : 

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
					// Bounds are derived from the preferred size: 1024 gives 512..2048, 256 gives
					// 256..2048, and 4096 gives 512..4096.
					_min          = Math.Min(512,  _preferred); 

					_max          = Math.Max(2048, _preferred); 

				} 

			} 

			catch (Exception ex) 

			{ 

				throw new SshException(false, PacketType.ProtocolError, "Error while parsing packet.", ex); 

			} 

		} 

 

 

		/// <summary>
		/// Always builds the compact Request form.
		/// </summary>
		public ChannelWindowPacket(int n) : 

			base(ReturnCode.KexGexRequestOld) 

		{ 

			_preferred = n; 

			_min       = Math.Min(512, _preferred); 

			_max       = Math.Max(2048, _preferred); 

		} 

 

		protected override void WriteBody(PacketBuffer result) 

		{ 

			if (_packetType != ReturnCode.KexGexRequestOld) 

				result.WriteInt32(_min); 

 

			result.WriteInt32(_preferred); 

 

			if (_packetType != ReturnCode.KexGexRequestOld) 

				result.WriteInt32(_max); 

		} 

	} 

} 
