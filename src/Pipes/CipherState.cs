using System.Security.Cryptography;

namespace Pipes {
	/// <summary>
	/// One direction's cipher, MAC and packet sequence number. The sequence number carries on from the
	/// previous state when new keys are taken into use.
	/// </summary>
	internal abstract class CipherState {
		private readonly ICryptoTransform m_cipher;
		private readonly KeyedHashAlgorithm m_mac;
		private uint m_sequence;
		private readonly byte[] m_sequenceBytes = new byte[4];

		protected CipherState() {
		}

		protected CipherState(CipherState previous, KeyedHashAlgorithm mac, ICryptoTransform cipher) {
			m_mac = mac;
			m_cipher = cipher;
			m_sequence = previous.m_sequence - 1;
			NextSequence();
			PaddingBuffer = new byte[0];
		}

		public ICryptoTransform Cipher {
			get { return m_cipher; }
		}

		public KeyedHashAlgorithm Mac {
			get { return m_mac; }
		}

		/// <summary>
		/// The cipher's block size, or 8 when there is no cipher.
		/// </summary>
		public int BlockSize {
			get { return m_cipher == null ? 8 : m_cipher.InputBlockSize; }
		}

		public int MacLength {
			get { return m_mac == null ? 0 : m_mac.HashSize / 8; }
		}

		/// <summary>
		/// Bytes needed before the packet length can be read: the first block.
		/// </summary>
		public int HeaderLength {
			get { return BlockSize; }
		}

		public uint SequenceNumber {
			get { return m_sequence; }
		}

		public byte[] SequenceBytes {
			get { return m_sequenceBytes; }
		}

		public byte[] PaddingBuffer { get; set; }

		public int PaddingOffset { get; set; }

		public void NextSequence() {
			m_sequence++;
			m_sequenceBytes[0] = (byte)(m_sequence >> 24);
			m_sequenceBytes[1] = (byte)(m_sequence >> 16);
			m_sequenceBytes[2] = (byte)(m_sequence >> 8);
			m_sequenceBytes[3] = (byte)m_sequence;
		}
	}
}
