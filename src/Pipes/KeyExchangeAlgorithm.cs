using System.Security.Cryptography;

namespace Pipes {
	/// <summary>
	/// One key exchange method. The negotiation sets the versions, both KEXINIT payloads and the hash;
	/// ProcessMessage returns false when the exchange hash and shared secret are ready.
	/// </summary>
	internal abstract class KeyExchangeAlgorithm {
		public byte[] ClientVersion;
		public byte[] ServerVersion;
		public byte[] ClientKexInit;
		public byte[] ServerKexInit;
		public HashAlgorithm Hash;

		/// <summary>
		/// The shared secret K, unsigned big-endian.
		/// </summary>
		public abstract byte[] SharedSecret { get; }

		public abstract byte[] ExchangeHash { get; }

		public abstract bool ProcessMessage(ReturnCode type, PacketBuffer packet);
	}
}
