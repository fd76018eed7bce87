/*
 * Performs a Diffie-Hellman exchange. SetGroup must come first, because it sets the prime, the
 * generator and a random private exponent. GetPublicValue gives g^x mod p to send, and
 * ComputeSharedSecret raises the peer's value to x mod p.
 */
using System;
using System.Numerics;

namespace Pipes {
	/// <summary>
	/// Diffie-Hellman over a group's prime and generator. Values go in and out as unsigned big-endian
	/// bytes.
	/// </summary>
	internal class ExchangeBuilder {
		private BigInteger m_prime;
		private BigInteger m_generator;
		private BigInteger m_private;

		public void SetGroup(Buffers group) {
			m_prime = ToInteger(group.Prime);
			m_generator = ToInteger(group.Generator);
			// A random exponent x with 1 < x < p - 1.
			m_private = ToInteger(CryptoRandom.GetBytes(group.Prime.Length)) % (m_prime - 3) + 2;
		}

		public byte[] GetPublicValue() {
			return ToBytes(BigInteger.ModPow(m_generator, m_private, m_prime));
		}

		public byte[] ComputeSharedSecret(byte[] publicValue) {
			BigInteger value = ToInteger(publicValue);
			// Rejects 0, 1, p - 1 and anything at or above p.
			if (value <= 1 || value >= m_prime - 1) {
				throw new SshException(true, DisconnectReason.KeyExchangeFailed, "Invalid public value.");
			}
			return ToBytes(BigInteger.ModPow(value, m_private, m_prime));
		}

		/// <summary>
		/// Reverses the bytes into little-endian order and adds a zero top byte, so the value is
		/// never negative: {0x80} becomes 128, not -128.
		/// </summary>
		private static BigInteger ToInteger(byte[] value) {
			byte[] little = new byte[value.Length + 1];
			for (int i = 0; i < value.Length; i++) {
				little[i] = value[value.Length - 1 - i];
			}
			return new BigInteger(little);
		}

		/// <summary>
		/// ToByteArray can lead with 0x00 when the top bit is set: 128 gives {0x00, 0x80}.
		/// </summary>
		private static byte[] ToBytes(BigInteger value) {
			byte[] bytes = value.ToByteArray();
			Array.Reverse(bytes);
			return bytes;
		}
	}
}
