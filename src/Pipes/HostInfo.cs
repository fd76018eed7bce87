/*
 * Keeps the host keys by their algorithm name and offers only the host-key algorithms that
 * SessionBase supports and that have a key. Builds Diffie-Hellman groups from hex primes. Creates
 * CBC ciphers and HMAC-SHA1, and offers no compression.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace Pipes {
	/// <summary>
	/// The server's host keys and the algorithms and Diffie-Hellman groups it offers.
	/// </summary>
	internal class HostInfo : IHostInfo {
		/// <summary>
		/// Generator 2 for each. 512 and 1024 bits serve group exchange, 1024 diffie-hellman-group1-sha1
		/// (the Second Oakley Group, RFC 2409 section 6.2) and 2048 diffie-hellman-group14-sha1 (RFC 3526
		/// section 3); the 512-bit prime is a safe prime.
		/// </summary>
		private static readonly Dictionary<int, string> s_groups = new Dictionary<int, string> {
			{ 512, "AD22029FB7DEBBABA957DF37327198B6A98F05A7733FEF9C11DDB74D5BF16C40C22BF6CE36051776233D4F57560C9489EE51DA1C0F21C8CCA322FE3C3E431617" },
			{ 1024, "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF" },
			{ 2048, "FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF" },
		};

		/// <summary>
		/// A later key with the same algorithm name replaces an earlier one.
		/// </summary>
		private readonly Dictionary<string, KeyPair> m_hostKeys = new Dictionary<string, KeyPair>();

		public HostInfo(params KeyPair[] hostKeys) {
			foreach (KeyPair key in hostKeys) {
				m_hostKeys[key.GetAlgorithmName()] = key;
			}
		}

		public string[] GetKeyExchangeAlgorithms() {
			return SessionBase.GetKeyExchangeAlgorithms();
		}

		/// <summary>
		/// Returns the Diffie-Hellman group of the given size in bits.
		/// </summary>
		public Buffers GetGroup(int size) {
			// Sizes other than 512, 1024 and 2048 throw KeyNotFoundException. Each pair of hex
			// digits becomes one byte: "ABCD" gives 171 and 205.
			Buffers group = default(Buffers);
			string hex = s_groups[size];
			group.Prime = new byte[hex.Length / 2];
			for (int i = 0; i < group.Prime.Length; i++) {
				group.Prime[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			}
			group.Generator = new byte[] { 2 };
			return group;
		}

		public string[] GetHostKeyAlgorithms() {
			// Keeps SessionBase's order and drops the algorithms that have no key.
			return Array.FindAll(SessionBase.GetHostKeyAlgorithms(), m_hostKeys.ContainsKey);
		}

		public KeyPair GetHostKey(string algorithm) {
			// An algorithm without a key throws KeyNotFoundException.
			return m_hostKeys[algorithm];
		}

		public string[] GetCipherAlgorithms() {
			return new string[] { "aes128-cbc", "aes256-cbc", "3des-cbc" };
		}

		/// <summary>
		/// Unknown names throw NotSupportedException. With PaddingMode.None, every input must be a
		/// whole number of cipher blocks.
		/// </summary>
		public SymmetricAlgorithm CreateCipher(string algorithm) {
			SymmetricAlgorithm cipher;
			switch (algorithm) {
				case "aes128-cbc":
					cipher = Aes.Create();
					cipher.KeySize = 128;
					break;
				case "aes256-cbc":
					cipher = Aes.Create();
					cipher.KeySize = 256;
					break;
				case "3des-cbc":
					cipher = TripleDES.Create();
					cipher.KeySize = 192;
					break;
				default:
					throw new NotSupportedException(algorithm);
			}
			cipher.Mode = CipherMode.CBC;
			cipher.Padding = PaddingMode.None;
			return cipher;
		}

		public string[] GetMacAlgorithms() {
			return new string[] { "hmac-sha1" };
		}

		public KeyedHashAlgorithm CreateMac(string algorithm, out int length) {
			// The algorithm name is ignored. The length of 20 bytes is HMAC-SHA1's 160-bit output.
			length = 20;
			return new HMACSHA1();
		}

		public string[] GetCompressionAlgorithms() {
			return new string[] { "none" };
		}

		public ICompressor CreateCompression(string algorithm, bool outbound) {
			// Returns null for every algorithm, and "none" is the only one offered.
			return null;
		}
	}
}
