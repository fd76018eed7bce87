using System;
using System.Security.Cryptography;

namespace Pipes
{
	/// <summary>
	/// Represents an SSH public key together with its algorithm name.
	/// </summary>
	class SshPublicKey
	{
		/// <summary>
		/// Set only for RSA and DSA keys; any other algorithm fails in the constructor.
		/// </summary>
		private readonly string _sshKeyName;
        private readonly KeyPair _key;

        /// <summary>
        /// Create a new instance wrapping the specified key.
        /// </summary>
        /// <param name="key"></param>
        public SshPublicKey(KeyPair key)
        {
            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            switch (key.Algorithm)
            {
                case KeyAlgorithm.Rsa:
                    this._sshKeyName = "ssh-rsa";
                    break;

                case KeyAlgorithm.Dsa:
                    this._sshKeyName = "ssh-dss";
                    break;

                default:
                    throw new NotSupportedException(string.Format("Unsupported key algorithm {0}.", key.Algorithm));
            }

            this._key = key;
        }

        /// <summary>
        /// Create a new instance based on the value read from a public key file.
        /// </summary>
        /// <param name="sshPublicKey"></param>
        public SshPublicKey(byte[] sshPublicKey)
        {
            if (sshPublicKey == null)
            {
                throw new ArgumentNullException("sshPublicKey");
            }

            // Built from a public blob only, so this key has no private part.
            this._key = KeyPair.FromSshPublicKey(sshPublicKey);

            switch (this._key.Algorithm)
            {
                case KeyAlgorithm.Rsa:
                    this._sshKeyName = "ssh-rsa";
                    break;

                case KeyAlgorithm.Dsa:
                    this._sshKeyName = "ssh-dss";
                    break;

                default:
                    throw new NotSupportedException(string.Format("Unsupported key algorithm {0}.", this._key.Algorithm));
            }
        }

        /// <summary>
        /// Get the name of the algorithm associated with this keypair.
        /// </summary>
        /// <value>
        /// A <see cref="string"/> matching an OpenSSH key algorithm.
        /// </value>
        public string AlgorithmName
        {
            get { return this._sshKeyName; }
        }

        /// <summary>
        /// Gets the value of the underlying key.
        /// </summary>
        /// <value>
        /// An <see cref="KeyPair"/> object.
        /// </value>
        public KeyPair Key
        {
            get { return this._key; }
        }

        /// <summary>
        /// Return the value of the public key in OpenSSH compatible format.
        /// </summary>
        /// <returns></returns>
        public byte[] GetBlob()
        {
            return this._key.GetPublicBlob();
        }

        /// <summary>
        /// Create a fingerprint representation of the public key.
        /// </summary>
        /// <returns></returns>
        public string GetFingerprint()
        {
            var fingerprint = this._key.GetFingerprint(HashKind.Sha1);
            // Format: the key name, the key size in bits, then the SHA-1 of the public blob as
            // lowercase hex pairs joined by colons.
            return string.Format("{0} {1} {2}", this._sshKeyName, this._key.KeySize, BitConverter.ToString(fingerprint).ToLowerInvariant().Replace('-', ':'));
        }

        /// <summary>
        /// Use the private key (if available) to create a signature for the specified buffer.
        /// </summary>
        /// <param name="data"></param>
        public byte[] Sign(byte[] data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Always SHA-1. The result is wrapped as two length-prefixed strings, the key name
            // then the raw signature, which is the layout Verify reads.
            byte[] signature = this._key.Sign(data, HashKind.Sha1);
            var buf = new PacketBuffer();
            buf.WriteString(this._sshKeyName);
            buf.WriteString(signature);
            return buf.ToByteArray();
        }

        /// <summary>
        /// Validate that an SSH compatible signature matches the specified data.
        /// </summary>
        /// <param name="signature"></param>
        /// <param name="data"></param>
        public bool Verify(byte[] signature, byte[] data)
        {
            if (signature == null)
            {
                throw new ArgumentNullException("signature");
            }

            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            var buf = new PacketBuffer(signature);
            string algorithmName = buf.ReadString();

            // A signature made with another algorithm returns false instead of throwing.
            if (this._sshKeyName != algorithmName)
            {
                return false;
            }

            signature = buf.ReadBinaryString();

            return this._key.Verify(data, HashKind.Sha1, signature);
        }
    }
}
