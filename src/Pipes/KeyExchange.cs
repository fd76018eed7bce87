using System;
using System.Security.Cryptography;

namespace Pipes {
	/// <summary>
	/// The server side of one algorithm negotiation: picks the algorithms from both KEXINITs, runs the
	/// key exchange method, derives the keys (RFC 4253 section 7.2) and takes them into use at NEWKEYS.
	/// </summary>
	internal class KeyExchange {
		private readonly SessionBase m_session;
		private readonly IHostInfo m_hostInfo;
		private KeyExchangeAlgorithm m_algorithm;
		private string[] m_chosen;
		private byte[] m_exchangeHash;

		public KeyExchange(SessionBase session, IHostInfo hostInfo) {
			m_session = session;
			m_hostInfo = hostInfo;
		}

		public byte[] ExchangeHash {
			get { return m_exchangeHash; }
		}

		public KeyExchangeInit CreateInit() {
			return new KeyExchangeInit(m_hostInfo.GetKeyExchangeAlgorithms(), m_hostInfo.GetHostKeyAlgorithms(), m_hostInfo.GetCipherAlgorithms(), m_hostInfo.GetMacAlgorithms(), m_hostInfo.GetCompressionAlgorithms());
		}

		/// <summary>
		/// For each name-list the first of the client's algorithms that the server also offers.
		/// </summary>
		public void Begin(byte[] localVersion, byte[] remoteVersion, KeyExchangeInit localInit, KeyExchangeInit remoteInit) {
			m_chosen = new string[8];
			for (int i = 0; i < m_chosen.Length; i++) {
				m_chosen[i] = Array.Find(remoteInit.NameLists[i], name => Array.IndexOf(localInit.NameLists[i], name) >= 0);
				if (m_chosen[i] == null) {
					throw new SshException(true, DisconnectReason.KeyExchangeFailed, "No common algorithm.");
				}
			}
			m_algorithm = m_session.CreateKeyExchange(m_chosen[0], m_chosen[1]);
			m_algorithm.ClientVersion = remoteVersion;
			m_algorithm.ServerVersion = localVersion;
			m_algorithm.ClientKexInit = remoteInit.Payload;
			m_algorithm.ServerKexInit = localInit.Payload;
			m_algorithm.Hash = m_chosen[0].EndsWith("sha256") ? (HashAlgorithm)SHA256.Create() : SHA1.Create();
		}

		public void HandlePacket(ReturnCode code, PacketBuffer data) {
			if (code == ReturnCode.NewKeys) {
				// The client's NEWKEYS: client-to-server keys are A (IV), C (key) and E (MAC).
				m_session.SetInboundCipher(CreateMac(m_chosen[4], 'E'), CreateCipher(m_chosen[2], 'A', 'C', false), m_hostInfo.CreateCompression(m_chosen[6], false));
				return;
			}
			if (m_algorithm.ProcessMessage(code, data)) {
				return;
			}
			m_exchangeHash = m_algorithm.ExchangeHash;
			m_session.SendPacket(new NewKeysMessage());
			m_session.SetOutboundCipher(CreateMac(m_chosen[5], 'F'), CreateCipher(m_chosen[3], 'B', 'D', true), m_hostInfo.CreateCompression(m_chosen[7], true));
		}

		private ICryptoTransform CreateCipher(string name, char iv, char key, bool encrypt) {
			SymmetricAlgorithm cipher = m_hostInfo.CreateCipher(name);
			cipher.IV = DeriveKey(iv, cipher.BlockSize / 8);
			cipher.Key = DeriveKey(key, cipher.KeySize / 8);
			return encrypt ? cipher.CreateEncryptor() : cipher.CreateDecryptor();
		}

		private KeyedHashAlgorithm CreateMac(string name, char letter) {
			int length;
			KeyedHashAlgorithm mac = m_hostInfo.CreateMac(name, out length);
			mac.Key = DeriveKey(letter, length);
			return mac;
		}

		/// <summary>
		/// HASH(K || H || letter || session_id), extended by HASH(K || H || key so far) until long enough.
		/// </summary>
		private byte[] DeriveKey(char letter, int length) {
			PacketBuffer data = new PacketBuffer();
			data.WriteMPInt(m_algorithm.SharedSecret);
			data.WriteBytes(m_exchangeHash);
			int prefix = data.Length;
			data.WriteByte((byte)letter);
			data.WriteBytes(m_session.SessionIdentifier ?? m_exchangeHash);
			byte[] key = m_algorithm.Hash.ComputeHash(data.ToByteArray());
			while (key.Length < length) {
				data.Position = data.Length = prefix;
				data.WriteBytes(key);
				byte[] more = m_algorithm.Hash.ComputeHash(data.ToByteArray());
				int count = key.Length;
				Array.Resize(ref key, count + more.Length);
				more.CopyTo(key, count);
			}
			Array.Resize(ref key, length);
			return key;
		}
	}
}
