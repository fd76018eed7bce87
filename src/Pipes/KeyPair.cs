/*
 * Wraps an RSA or DSA key held by a .NET crypto service provider and converts it between forms:
 * XML, parameter structures, SSH public and private blobs, named CAPI key containers and the PuTTY
 * version 2 key file. Every constructor sets exactly one provider field and copies the algorithm,
 * key size and public-only flag from it. FromKeyValue rebuilds keys from SSH blobs, using
 * byte-array long-division helpers to recreate parameters the blobs omit. Save and Load write and
 * read the PuTTY text format, encrypting the private blob with a passphrase-derived AES-256 key
 * and checking an HMAC.
 */
using System;
using System.Security.Cryptography;

namespace Pipes
{
	/// <summary>
	/// Represents a public/private key pair.
	/// </summary>
	class KeyPair : IDisposable
	{
		#region Constructors

		/// <summary>
		/// Fixed at construction. The export, blob and container methods switch on it, while
		/// ToXmlString, Sign and Verify instead test which provider is non-null.
		/// </summary>
		readonly KeyAlgorithm _algorithm;
		readonly int _keySize;
	    /// <summary>
	    /// Copied from the provider when constructed and not refreshed afterwards.
	    /// </summary>
	    readonly bool _publicOnly;
        /// <summary>
        /// Only the provider matching _algorithm is set; the other stays null.
        /// </summary>
        RSACryptoServiceProvider _rsaProvider;
        DSACryptoServiceProvider _dsaProvider;

        /// <summary>
        /// Initializes a key pair that is a copy of an RSA key formatted an <see cref="RSAParameters"/> structure.
        /// </summary>
		/// <param name="p"></param>
		public KeyPair(RSAParameters p)
		{
			_algorithm = KeyAlgorithm.Rsa;
			this._rsaProvider = new RSACryptoServiceProvider();
			// A structure holding only exponent and modulus imports as a public-only key, which
			// PublicOnly then reports.
			this._rsaProvider.ImportParameters(p);
			_publicOnly = this._rsaProvider.PublicOnly;
			_keySize = this._rsaProvider.KeySize;
		}

        /// <summary>
        /// Initializes a key pair that is a copy of an RSA key.
        /// </summary>
		/// <param name="provider"></param>
		public KeyPair(RSACryptoServiceProvider provider)
		{
			_algorithm = KeyAlgorithm.Rsa;
			// Keeps the caller's provider instance itself, so Dispose and SaveKeyContainer will
			// clear that same object.
			this._rsaProvider = provider;
			_publicOnly = this._rsaProvider.PublicOnly;
			_keySize = this._rsaProvider.KeySize;
		}

        /// <summary>
        /// Initializes a key pair that is a copy of a DSA key formatted an <see cref="DSAParameters"/> structure.
        /// </summary>
		/// <param name="p"></param>
		public KeyPair(DSAParameters p)
		{
            _algorithm = KeyAlgorithm.Dsa;
            this._dsaProvider = new DSACryptoServiceProvider();
            this._dsaProvider.ImportParameters(p);
            _publicOnly = this._dsaProvider.PublicOnly;
            _keySize = this._dsaProvider.KeySize;
		}

        /// <summary>
        /// Initializes a key pair that is a copy of an DSA key.
        /// </summary>
        /// <param name="provider"></param>
        public KeyPair(DSACryptoServiceProvider provider)
		{
            _algorithm = KeyAlgorithm.Dsa;
            this._dsaProvider = provider;
            _publicOnly = this._dsaProvider.PublicOnly;
            _keySize = this._dsaProvider.KeySize;
		}

        private KeyPair(string xml)
        {
            // Detection is by substring, with RSA checked first; XML containing neither marker
            // throws NotSupportedException.
            if (xml.IndexOf("RSAKeyValue") >= 0)
            {
                _algorithm = KeyAlgorithm.Rsa;
                this._rsaProvider = new RSACryptoServiceProvider();
                this._rsaProvider.FromXmlString(xml);
                this._keySize = this._rsaProvider.KeySize;
                _publicOnly = this._rsaProvider.PublicOnly;
                return;
            }
			
            if (xml.IndexOf("DSAKeyValue") >=0)
            {
                _algorithm = KeyAlgorithm.Dsa;
                _dsaProvider = new DSACryptoServiceProvider();
                _dsaProvider.FromXmlString(xml);
                _keySize = _dsaProvider.KeySize;
                _publicOnly = _dsaProvider.PublicOnly;
                return;
            }

            throw new NotSupportedException("Unsupported algorithm.");
        }

        #endregion
		
		#region Public Properties

        /// <summary>
        /// Gets the encryption algorithm of the key.
        /// </summary>
        /// <value>
        /// An <see cref="KeyAlgorithm"/> value.
        /// </value>
		public KeyAlgorithm Algorithm
		{
			get { return _algorithm; }
		}

        /// <summary>
        /// Gets the key size.
        /// </summary>
        /// <value>
        /// An integer corresponding to the key size.
        /// </value>
		public int KeySize
		{
			get { return _keySize; }
		}

		/// <summary>
		/// Gets a boolean value specifying whether the key only contains the public part or not.
		/// </summary>
		/// <value>
		/// True if the key only contains the public part, False if the
		/// key contains the private part.
		/// </value>
		public bool IsPublicOnly
		{
			get { return _publicOnly; }
		}

        #endregion
		
		#region Public Methods

        /// <summary>
        /// Releases the resources used by this instance.
        /// </summary>
        public void Dispose()
        {
            if (this._rsaProvider != null)
            {
                // Clear releases the provider's resources; removing a named container from storage
                // is done separately by DeleteKeyContainer.
                this._rsaProvider.Clear();
            }

            if (this._dsaProvider != null)
            {
                this._dsaProvider.Clear();
            }

			GC.SuppressFinalize(this);
		}

        /// <summary>
        /// Create a new instance from the specified XML key string.
        /// </summary>
        /// <param name="xml"></param>
        /// <returns></returns>
        public static KeyPair FromXml(string xml)
        {
            return new KeyPair(xml);
        }

        /// <summary>
        /// Load a new instance from the specified public key value.
        /// </summary>
        /// <param name="publicKey"></param>
        /// <returns></returns>
        public static KeyPair FromSshPublicKey(byte[] publicKey)
        {
            // A null private buffer makes FromKeyValue build a public-only key.
            return FromKeyValue(publicKey, null);
        }

        /// <summary>
        /// The public buffer is an SSH blob: a name string, then multiple-precision integers, which
        /// are exponent and modulus for ssh-rsa and P, Q, G, Y for ssh-dss. The optional private
        /// buffer holds only the private integers, in the order GetPrivateBlob writes them.
        /// </summary>
        static KeyPair FromKeyValue(byte[] publicBuffer, byte[] privateBuffer)
        {
            var buf = new PacketBuffer(publicBuffer);
            string alg = buf.ReadString();

            switch (alg)
            {
                case "ssh-rsa":
                    {
                        RSAParameters p = new RSAParameters();
                        p.Exponent = buf.ReadMPIntAsByteArray();
                        p.Modulus = buf.ReadMPIntAsByteArray();

                        if (privateBuffer != null)
                        {
                            // The private integers are read from the start of their own buffer,
                            // independently of the public one.
                            buf = new PacketBuffer(privateBuffer);
                            p.D = buf.ReadMPIntAsByteArray();
                            p.P = buf.ReadMPIntAsByteArray();
                            p.Q = buf.ReadMPIntAsByteArray();
                            p.InverseQ = buf.ReadMPIntAsByteArray();
                            // The private blob carries no CRT exponents, so they are rebuilt as D
                            // reduced modulo P−1 and Q−1 so that RSAParameters describes a full
                            // private key.
                            p.DP = GenerateDParameter(p.D, p.P);
                            p.DQ = GenerateDParameter(p.D, p.Q);
                        }

                        return new KeyPair(p);
                    }

                case "ssh-dss":
                    {
                        DSAParameters p = new DSAParameters();
                        p.P = buf.ReadMPIntAsByteArray();
                        p.Q = buf.ReadMPIntAsByteArray();
                        p.G = buf.ReadMPIntAsByteArray();
                        p.Y = buf.ReadMPIntAsByteArray();
                        // J is not part of the SSH blob; it is derived from P and Q before import.
                        p.J = GenerateJParameter(p.P, p.Q);

                        if (privateBuffer != null)
                        {
                            buf = new PacketBuffer(privateBuffer);
                            p.X = buf.ReadMPIntAsByteArray();
                        }

                        return new KeyPair(p);
                    }

                default:
                    throw new NotSupportedException("Unexpected key algorithm.");
            }
        }

        /// <summary>
        /// Bits are numbered from the least significant end of a big-endian array: n = 10 sets bit
        /// 2 of the second-to-last byte.
        /// </summary>
        static void ArraySetBit(byte[] buffer, int n)
        {
            int i = n & 7;
            n >>= 3;
            buffer[buffer.Length - 1 - n] |= (byte)(1 << i);
        }

        /// <summary>
        /// Shifts the whole big-endian array left one bit. Each byte takes the top bit of the byte
        /// after it, the top bit of buffer[0] is dropped and the last byte gains a zero.
        /// </summary>
        static void ArrayRotateLeft(byte[] buffer)
        {
            for (int i = 0; i < buffer.Length - 1; i++)
                buffer[i] = (byte)((buffer[i] << 1) | (buffer[i + 1] >> 7));
            buffer[buffer.Length - 1] = (byte)(buffer[buffer.Length - 1] << 1);
        }

        /// <summary>
        /// Shifts right one bit. The low bit of each byte moves into the top of the following byte,
        /// buffer[0] gets a zero top bit and the final low bit is dropped.
        /// </summary>
        static void ArrayRotateRight(byte[] buffer)
        {
            for (int i = buffer.Length - 1; i > 0; i--)
                buffer[i] = (byte)((buffer[i] >> 1) | ((buffer[i - 1]) << 7));
            buffer[0] = (byte)(buffer[0] >> 1);
        }

        /// <summary>
        /// Compares equal-length big-endian values from the most significant byte and returns true
        /// only when a is strictly larger. Equal values give false, so a caller's
        /// !ArrayGreaterEqual(b, x) means b &lt;= x.
        /// </summary>
        static bool ArrayGreaterEqual(byte[] a, byte[] b)
        {
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] > b[i])
                    return true;
                if (a[i] < b[i])
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Subtracts b from a in place, both big-endian and indexed over a's length. A borrow shows
        /// up as a negative c, and c &gt;&gt; 8 of a negative int is -1: 0x00 minus 0x01 stores
        /// 0xff and carries -1 into the next byte.
        /// </summary>
        static void ArraySub(byte[] a, byte[] b)
        {
            int val = 0;
            for (int i = a.Length - 1; i >= 0; i--)
            {
                int c;

                c = a[i];
                c += val;
                c -= b[i];
                a[i] = (byte)(c & 0xff);
                val = c >> 8;
            }
        }

        /// <summary>
        /// Subtracts one with borrow. Trailing 0x00 bytes become 0xff until a nonzero byte is
        /// lowered, so 0x01 0x00 becomes 0x00 0xff; an all-zero array becomes all 0xff.
        /// </summary>
        static void ArrayDecrement(byte[] buffer)
        {
            for (int i = buffer.Length - 1; i >= 0; i--)
            {
                if (buffer[i] > 0)
                {
                    buffer[i]--;
                    return;
                }

                buffer[i] = 0xff;
            }
        }

        /// <summary>
        /// Divides P−1 by Q using shift-and-subtract. Q is aligned to the top of a P-sized array
        /// and shifted right each step. Each step where it fits is subtracted, and a result bit is
        /// marked for it.
        /// </summary>
        static byte[] GenerateJParameter(byte[] p, byte[] q)
        {
            // Works on a copy so the caller's P is not decremented.
            p = (byte[])p.Clone();
            ArrayDecrement(p);

            byte[] b = new byte[p.Length];
            q.CopyTo(b, 0);

            int b_msb = (p.Length - q.Length) * 8;

            // The alignment needs Q's first byte to have its high bit set; otherwise this throws
            // instead of dividing.
            if (b[0] < 0x80)
                throw new InvalidOperationException("Unable to calculate the J parameter.");

            // Holds the quotient bits with spare bytes; ArraySetBit indexes it from the end.
            byte[] result = new byte[p.Length - q.Length + 4];

            for (int i = 0; i < b_msb; i++)
            {
                if (!ArrayGreaterEqual(b, p))
                {
                    ArraySub(p, b);
                    ArraySetBit(result, b_msb - i);
                }

                ArrayRotateRight(b);
            }

            return result;
        }

        /// <summary>
        /// Returns x reduced modulo p−1 by binary long division, working on copies so neither input
        /// is changed.
        /// </summary>
        static byte[] GenerateDParameter(byte[] x, byte[] p)
        {
            p = (byte[])p.Clone();
            x = (byte[])x.Clone();

            ArrayDecrement(p);

            byte[] b = new byte[x.Length];

            p.CopyTo(b, 0);

            // Counts the shifts that place the top set bit of p−1 at the top of x's width: the
            // byte difference times eight, plus one per leading zero bit removed below. For
            // example, a 128-byte x and a 64-byte p whose decremented top byte is 0x7f give 512 +
            // 1 = 513.
            int a_msb = (x.Length - p.Length) * 8;
            while (b[0] < 0x80)
            {
                a_msb++;
                ArrayRotateLeft(b);
            }

            int i;
            // Runs a_msb + 1 steps, one per shift position from the aligned divisor down to the
            // unshifted one, subtracting whenever the divisor is not larger than the remainder.
            for (i = 0; i <= a_msb; i++)
            {
                if (!ArrayGreaterEqual(b, x))
                    ArraySub(x, b);

                ArrayRotateRight(b);
            }

            byte[] result = new byte[p.Length];
            // The remainder sits in the low bytes of x, so the last p.Length bytes are returned.
            Array.Copy(x, x.Length - result.Length, result, 0, result.Length);

            return result;
        }

        #endregion

		#region Generation

        /// <summary>
        /// Generate a new public/private key pair.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="keySize"></param>
        public static KeyPair GenerateKey(KeyAlgorithm algorithm, int keySize)
        {
            switch (algorithm)
            {
                case KeyAlgorithm.Rsa:
                    // The size constructor creates a fresh random key of that many bits, and the
                    // provider object itself is wrapped.
                    var rsa = new RSACryptoServiceProvider(keySize);
                    return new KeyPair(rsa);

                case KeyAlgorithm.Dsa:
                    var dsa = new DSACryptoServiceProvider(keySize);
                    return new KeyPair(dsa);
            }

            throw new ArgumentException("Unsupported algorithm", "algorithm");
        }

        /// <summary>
        /// Load an existing key from a compatible provider (CAPI), creating it when it does not exist.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="keyName"></param>
        public static KeyPair OpenContainer(KeyAlgorithm algorithm, string keyName)
        {
            var cspParams = new CspParameters();
            // With UseExistingKey, the first attempt throws CryptographicException when the named
            // container does not exist; NoPrompt stops the provider from showing any UI.
            cspParams.Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
            cspParams.KeyContainerName = keyName;

            switch (algorithm)
            {
                case KeyAlgorithm.Rsa:
                    cspParams.ProviderType = 0x01;

                    RSACryptoServiceProvider rsa;
                    try
                    {
                        rsa = new RSACryptoServiceProvider(cspParams);
                    }
                    catch (CryptographicException)
                    {
                        // Dropping UseExistingKey lets the retry create the container, holding a
                        // new 1024-bit key.
                        cspParams.Flags &= ~CspProviderFlags.UseExistingKey;
                        rsa = new RSACryptoServiceProvider(1024, cspParams);
                    }

                    return new KeyPair(rsa);

                case KeyAlgorithm.Dsa:
                    cspParams.ProviderType = 13;

                    DSACryptoServiceProvider dsa;
                    try
                    {
                        dsa = new DSACryptoServiceProvider(cspParams);
                    }
                    catch (CryptographicException)
                    {
                        cspParams.Flags &= ~CspProviderFlags.UseExistingKey;
                        dsa = new DSACryptoServiceProvider(1024, cspParams);
                    }

                    return new KeyPair(dsa);

                default:
                    throw new ArgumentException("Unsupported algorithm", "algorithm");
            }
        }

        /// <summary>
        /// Store the CSP key with the specified name on persistent storage.
        /// </summary>
        /// <param name="keyName"></param>
        public void SaveKeyContainer(string keyName)
        {
            // Copies the current private key into a provider bound to the named container, then
            // replaces the current provider with that copy.
            var cspParams = new CspParameters();

            cspParams.Flags = CspProviderFlags.NoPrompt;
            cspParams.KeyContainerName = keyName;

            switch (_algorithm)
            {
                case KeyAlgorithm.Rsa:
                    {
                        // Exporting with true needs the private part, so a public-only key cannot
                        // be stored this way.
                        var p = this._rsaProvider.ExportParameters(true);

                        cspParams.ProviderType = 0x01;

                        var rsaCopy = new RSACryptoServiceProvider(cspParams);
                        rsaCopy.ImportParameters(p);

                        lock (this._rsaProvider)
                        {
                            this._rsaProvider.Clear();
                            this._rsaProvider = rsaCopy;
                        }
                        break;
                    }

                case KeyAlgorithm.Dsa:
                    {
                        cspParams.ProviderType = 13;
                        var p = _dsaProvider.ExportParameters(true);
                        var dsaCopy = new DSACryptoServiceProvider(cspParams);
                        dsaCopy.ImportParameters(p);

                        lock (this._dsaProvider)
                        {
                            this._dsaProvider.Clear();
                            this._dsaProvider = dsaCopy;
                        }
                        break;
                    }

                default:
                    throw new ArgumentException("Unsupported algorithm", "algorithm");
            }
        }

        /// <summary>
        /// Remove the CSP key with the specified name from persistent storage.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <param name="keyName"></param>
        public static void DeleteKeyContainer(KeyAlgorithm algorithm, string keyName)
        {
            var cspParams = new CspParameters();
            cspParams.Flags = CspProviderFlags.UseExistingKey | CspProviderFlags.NoPrompt;
            cspParams.KeyContainerName = keyName;

            switch (algorithm)
            {
                case KeyAlgorithm.Rsa:
                    {
                        cspParams.ProviderType = 0x01;

                        // Setting PersistKeyInCsp to false makes disposal at the end of the using
                        // block remove the key from storage. A missing container makes the
                        // constructor throw CryptographicException, which is swallowed, so
                        // deleting an absent key does nothing.
                        try
                        {
                            using (var rsaCopy = new RSACryptoServiceProvider(cspParams))
                            {
                                rsaCopy.PersistKeyInCsp = false;
                            }
                        }
                        catch (CryptographicException)
                        {
                        }

                        break;
                    }

                case KeyAlgorithm.Dsa:
                    {
                        cspParams.ProviderType = 13;

                        try
                        {
                            using (var dsaCopy = new DSACryptoServiceProvider(cspParams))
                            {
                                dsaCopy.PersistKeyInCsp = false;
                            }
                        }
                        catch (CryptographicException)
                        {
                        }

                        break;
                    }

                default:
                    throw new ArgumentException("Unsupported algorithm", "algorithm");
            }
        }

        #endregion
        
        #region Import/Export

        /// <summary>
        /// Export the key as an XML string.
        /// </summary>
        /// <param name="includePrivate"></param>
        /// <returns></returns>
        public string ToXmlString(bool includePrivate)
        {
            // The non-null provider decides the output, since every constructor sets one of the
            // two.
            if (this._rsaProvider != null)
            {
                return this._rsaProvider.ToXmlString(includePrivate);
            }
			
            return this._dsaProvider.ToXmlString(includePrivate);
        }

        /// <summary>
        /// Export the RSA key as an <see cref="RSAParameters"/> structure.
        /// </summary>
        /// <param name="includePrivate"></param>
        /// <returns></returns>
        public RSAParameters ExportRsaParameters(bool includePrivate)
        {
            // Returns an empty structure for a DSA key rather than throwing.
            if (this._rsaProvider == null)
            {
                return new RSAParameters();
            }

            return this._rsaProvider.ExportParameters(includePrivate);
        }

        /// <summary>
        /// Export the DSA key as an <see cref="DSAParameters"/> structure.
        /// </summary>
        /// <param name="includePrivate"></param>
        /// <returns></returns>
        public DSAParameters ExportDsaParameters(bool includePrivate)
        {
            if (this._dsaProvider == null)
            {
                return new DSAParameters();
            }
			
            return this._dsaProvider.ExportParameters(includePrivate);
        }

        /// <summary>
        /// Sign the specified data using the currently loaded asymmetric algorithm.
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="algorithm"></param>
        public byte[] Sign(byte[] buffer, HashKind algorithm)
        {
            if (this._rsaProvider != null)
            {
                // The HashKind member name is passed as the hash name string, so it has to be a
                // name the provider accepts.
                return this._rsaProvider.SignData(buffer, algorithm.ToString());
            }

            // DSA signing here supports SHA-1 only; any other kind throws.
            if (algorithm != HashKind.Sha1)
            {
                throw new InvalidOperationException("Hash algorithm not supported.");
            }

            return this._dsaProvider.SignData(buffer);
        }

        /// <summary>
        /// Verifies that a digital signature is valid by determining the hash value in the signature using the provided key and comparing it to the hash value of the provided data.
        /// </summary>
        /// <param name="data"></param>
        /// <param name="algorithm"></param>
        /// <param name="signature"></param>
        public bool Verify(byte[] data, HashKind algorithm, byte[] signature)
        {
            if (this._rsaProvider != null)
            {
                return this._rsaProvider.VerifyData(data, algorithm.ToString(), signature);
            }

            if (algorithm != HashKind.Sha1)
            {
                throw new InvalidOperationException("Hash algorithm not supported.");
            }

            return this._dsaProvider.VerifyData(data, signature);
        }

        /// <summary>
        /// Get the name used in SSH public key representations for the specified key.
        /// </summary>
        /// <returns></returns>
        public string GetAlgorithmName()
        {
            switch (this._algorithm)
            {
                case KeyAlgorithm.Rsa:
                    return "ssh-rsa";

                case KeyAlgorithm.Dsa:
                    return "ssh-dss";

                default:
                    // For any other algorithm this text is returned, and GetPublicBlob writes it
                    // before throwing in its own default case.
                    return "none";
            }
        }

        /// <summary>
        /// Return the private key in the format used by PuTTY.
        /// </summary>
        /// <returns></returns>
        public byte[] GetPrivateBlob()
        {
            // The RSA blob omits exponent, modulus, DP and DQ. FromKeyValue takes the first two
            // from the public blob and recomputes the others.
            var buffer = new PacketBuffer();

            switch (this._algorithm)
            {
                case KeyAlgorithm.Rsa:
                    var r = ExportRsaParameters(true);
                    buffer.WriteMPInt(r.D);
                    buffer.WriteMPInt(r.P);
                    buffer.WriteMPInt(r.Q);
                    buffer.WriteMPInt(r.InverseQ);
                    break;

                case KeyAlgorithm.Dsa:
                    var d = ExportDsaParameters(true);
                    buffer.WriteMPInt(d.X);
                    break;

                default:
                    throw new NotSupportedException("Unsupported algorithm.");
            }

            return buffer.ToByteArray();
        }

        /// <summary>
        /// Return the public key in the format used by OpenSSH.
        /// </summary>
        /// <returns></returns>
        public byte[] GetPublicBlob()
        {
            var buffer = new PacketBuffer();
            // The name string comes first so that FromKeyValue can switch on it when reading the
            // blob back.
            buffer.WriteString(GetAlgorithmName());

            switch (this._algorithm)
            {
                case KeyAlgorithm.Rsa:
                    var r = ExportRsaParameters(false);
                    buffer.WriteMPInt(r.Exponent);
                    buffer.WriteMPInt(r.Modulus);
                    break;

                case KeyAlgorithm.Dsa:
                    var d = ExportDsaParameters(false);
                    buffer.WriteMPInt(d.P);
                    buffer.WriteMPInt(d.Q);
                    buffer.WriteMPInt(d.G);
                    buffer.WriteMPInt(d.Y);
                    break;

                default:
                    throw new NotSupportedException("Unsupported algorithm.");
            }

            return buffer.ToByteArray();
        }

        /// <summary>
        /// Return an OpenSSH compatible fingerprint for the specified algorithm.
        /// </summary>
        /// <param name="algorithm"></param>
        /// <returns></returns>
        public byte[] GetFingerprint(HashKind algorithm)
        {
            // Hashes exactly the bytes GetPublicBlob returns, so the fingerprint depends only on
            // the public values.
            var buffer = GetPublicBlob();
            return CryptoRandom.ComputeHash(algorithm, buffer);
        }

        static SymmetricAlgorithm CreateCipher(string passphrase)
        {
            // To guarantee a good key length (256bits), we use two calls to SHA1 to get 256 bits.
            SHA1 sha1 = SHA1.Create();

            byte[] passtext = System.Text.Encoding.UTF8.GetBytes(passphrase);
            byte[] hash = new byte[32];

            // Each digest hashes a four-byte big-endian counter, 0 then 1, followed by the UTF-8
            // passphrase. The key is all 20 bytes of the first digest plus the first 12 of the
            // second.
            byte[] sequence = new byte[4];
            sequence[3] = 0;
            sha1.Initialize();
            sha1.TransformBlock(sequence, 0, sequence.Length, sequence, 0);
            sha1.TransformFinalBlock(passtext, 0, passtext.Length);
            Array.Copy(sha1.Hash, 0, hash, 0, 20);

            sequence[3] = 1;
            sha1.Initialize();
            sha1.TransformBlock(sequence, 0, sequence.Length, sequence, 0);
            sha1.TransformFinalBlock(passtext, 0, passtext.Length);
            Array.Copy(sha1.Hash, 0, hash, 20, 12);

            var ret = new RijndaelManaged();
            // With no padding mode, input must be a multiple of 16 bytes; Save pads to that size
            // and Load checks for it.
            ret.Padding = PaddingMode.None;
            ret.Mode = CipherMode.CBC;
            ret.IV = new byte[16];
            ret.Key = hash;

            return ret;
        }

        static string GetMac(string password, string algorithmName, string encryptionName, string comment, byte[] publicKey, byte[] encryptedPrivateKey)
        {
            SHA1 sha1 = SHA1.Create();

            // The MAC key is the SHA-1 of a fixed prefix joined with the password. A null password
            // concatenates as an empty string, so null and empty give the same key.
            byte[] hmacKey = sha1.ComputeHash(System.Text.Encoding.UTF8.GetBytes("putty-private-key-file-mac-key" + password));
            sha1.Clear();

            // Fields are written as length-prefixed strings in this order. Save and Load must pass
            // the same values, including the unencrypted private blob, for the MACs to match.
            var macPayload = new PacketBuffer();
            macPayload.WriteString(algorithmName);
            macPayload.WriteString(encryptionName);
            macPayload.WriteString(comment);
            macPayload.WriteString(publicKey);
            macPayload.WriteString(encryptedPrivateKey);

            HMACSHA1 hmac = new HMACSHA1(hmacKey);
            byte[] hashValue = hmac.ComputeHash(macPayload.ToByteArray());
            hmac.Clear();

            // Lowercase hex without separators, matching the lowercased Private-MAC value that
            // Load reads.
            return System.BitConverter.ToString(hashValue).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Save the key in the PuTTY v2 key format.
        /// </summary>
        /// <param name="output"></param>
        /// <param name="comment"></param>
        /// <param name="passphrase"></param>
        public void Save(System.IO.Stream output, string comment, string passphrase)
        {
            if (output == null)
            {
                throw new ArgumentNullException("output");
            }

            // UTF-8 without a byte order mark, so the file begins directly with the header name.
            var writer = new System.IO.StreamWriter(output, new System.Text.UTF8Encoding(false));

            string algorithmName = GetAlgorithmName();
            writer.WriteLine("PuTTY-User-Key-File-2: {0}", algorithmName);

            string encryption;

            if (passphrase == null || passphrase.Length == 0)
            {
                encryption = "none";
            }
            else
            {
                encryption = "aes256-cbc";
            }

            writer.WriteLine("Encryption: {0}", encryption);

            if (comment == null)
            {
                // Drops the four-character prefix: ssh-rsa gives rsa-key- followed by the current
                // date formatted as yyyyMMdd.
                comment = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}-key-{1:yyyyMMdd}", algorithmName.Substring(4), System.DateTime.Now);
            }

            writer.WriteLine("Comment: {0}", comment);

            byte[] buf = GetPublicBlob();
            WriteLines(writer, "Public", buf);

            byte[] privateKey = GetPrivateBlob();

            if (encryption == "none")
            {
                WriteLines(writer, "Private", privateKey);
            }
            else
            {
                SHA1 sha1 = SHA1.Create();

                // Rounds up to a multiple of 16 by masking off the low four bits. A 100-byte blob
                // gives 115 & 0xfff0 = 112, so 12 padding bytes; a blob already a multiple of 16
                // gets none.
                byte[] modifiedPrivateKey = new byte[(privateKey.Length + 15) & 0xfff0];

                int paddingSize = modifiedPrivateKey.Length - privateKey.Length;
                byte[] hash = sha1.ComputeHash(privateKey);
                privateKey.CopyTo(modifiedPrivateKey, 0);
                // Padding bytes are taken from the SHA-1 of the unpadded blob; at most 15 are
                // needed and the hash has 20.
                Array.Copy(hash, 0, modifiedPrivateKey, privateKey.Length, paddingSize);
                // From here privateKey is the padded plaintext, and the MAC below is computed over
                // it.
                privateKey = modifiedPrivateKey;

                sha1.Clear();

                using (SymmetricAlgorithm cipher = CreateCipher(passphrase))
                using (ICryptoTransform encryptor = cipher.CreateEncryptor())
                {
                    byte[] encryptedPrivateKey = encryptor.TransformFinalBlock(privateKey, 0, privateKey.Length);
                    WriteLines(writer, "Private", encryptedPrivateKey);
                }
            }

            // The MAC covers the public blob and the unencrypted private blob, so Load can only
            // check it after decrypting.
            string mac = GetMac(passphrase, algorithmName, encryption, comment, buf, privateKey);
            writer.WriteLine("Private-MAC: {0}", mac);

            // Closing the writer flushes it and also closes the output stream.
            writer.Close();
        }

        /// <summary>
        /// Read a PuTTY .ppk keypair.
        /// </summary>
        /// <param name="input"></param>
        /// <param name="passphrase"></param>
        /// <returns></returns>
        public static KeyPair Load(System.IO.Stream input, string passphrase)
        {
            if (input == null)
            {
                throw new ArgumentNullException("input");
            }

            string algorithmName = null;
            string encryption = null;
            string comment = null;
            byte[] publicKey = null;
            byte[] privateKey = null;
            string mac = null;

            var reader = new System.IO.StreamReader(input, System.Text.Encoding.UTF8);
            string line;

            // Every line must be a known "Name: value" header or part of a block consumed by
            // ReadLines; anything else throws.
            while ((line = reader.ReadLine()) != null)
            {
                int p = line.IndexOf(':');
                if (p < 0)
                {
                    throw new ApplicationException("Unsupported key format.");
                }

                // Header names match case-insensitively, and a single space after the colon is
                // removed from the value.
                string name = line.Substring(0, p).Trim().ToLowerInvariant();
                string value = line.Substring(p + 1);

                if (value.Length > 0 && value[0] == ' ')
                {
                    value = value.Substring(1);
                }

                int linesCount;

                // "Public-Lines: 4" becomes name public with linesCount 4. NumberStyles.None
                // rejects signs and spaces, and a failed parse leaves 0, which throws.
                if (name.EndsWith("-lines"))
                {
                    name = name.Substring(0, name.Length - 6);
                    int.TryParse(value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out linesCount);

                    if (linesCount == 0)
                    {
                        throw new ApplicationException("Unsupported key format.");
                    }
                }
                else
                {
                    linesCount = 0;
                }

                bool done = false;

                switch (name)
                {
                    case "putty-user-key-file-2":
                        algorithmName = value;
                        break;

                    case "encryption":
                        encryption = value;
                        break;

                    case "comment":
                        comment = value;
                        break;

                    case "public":
                        publicKey = ReadLines(reader, linesCount);
                        // ReadLines returns null on a short block. Setting done ends the loop, and
                        // the missing-key checks below then throw.
                        done = publicKey == null;
                        break;

                    case "private":
                        privateKey = ReadLines(reader, linesCount);
                        done = privateKey == null;
                        break;

                    case "private-mac":
                        mac = value.ToLowerInvariant();
                        break;

                    default:
                        throw new ApplicationException("Unsupported key format.");
                }

                if (done)
                {
                    break;
                }
            }

            reader.Close();

            if (algorithmName == null)
            {
                throw new ApplicationException("Unsupported key format.");
            }

            switch (algorithmName)
            {
                case "ssh-rsa":
                case "ssh-dss":
                    break;

                default:
                    throw new ApplicationException("Unsupported key algorithm.");
            }

            if (comment == null)
            {
                comment = "";
            }

            if (publicKey == null)
            {
                throw new ApplicationException("Missing public key");
            }

            if (privateKey == null)
            {
                throw new ApplicationException("Missing private key");
            }

            byte[] decryptedPrivateKey;

            // A file with no Encryption header leaves null here, which reaches the
            // unsupported-encryption branch.
            if (encryption == "none")
            {
                decryptedPrivateKey = privateKey;
            }
            else if (encryption == "aes256-cbc")
            {
                // The cipher uses no padding, so the ciphertext length must be a multiple of 16.
                if ((privateKey.Length & 15) != 0)
                {
                    throw new ApplicationException("Broken key data.");
                }

                // CreateCipher encodes the passphrase with UTF8.GetBytes, which rejects null, so
                // null is turned into an empty string first.
                if (passphrase == null)
                {
                    passphrase = "";
                }

                using (SymmetricAlgorithm cipher = CreateCipher(passphrase))
                using (ICryptoTransform decryptor = cipher.CreateDecryptor())
                {
                    // The result still carries the hash padding added by Save; FromKeyValue reads
                    // only the integers it needs from the front.
                    decryptedPrivateKey = decryptor.TransformFinalBlock(privateKey, 0, privateKey.Length);
                }
            }
            else
            {
                throw new ApplicationException("Unsupported encryption algorithm.");
            }

            string computedMac = GetMac(passphrase, algorithmName, encryption, comment, publicKey, decryptedPrivateKey);

            // A missing or mismatched MAC, including one produced by a wrong passphrase, loads
            // only the public part instead of failing, and callers see this through IsPublicOnly.
            if (computedMac != mac)
            {
                return FromKeyValue(publicKey, null);
            }

            return FromKeyValue(publicKey, decryptedPrivateKey);
        }

        private static void WriteLines(System.IO.StreamWriter writer, string name, byte[] data)
        {
            // Each 48-byte chunk encodes to 64 Base64 characters. A 100-byte blob gives 1 + 99 /
            // 48 = 3 lines, holding 48, 48 and 4 bytes.
            int linesCount = 1 + (data.Length - 1) / 48;

            writer.WriteLine("{0}-Lines: {1}", name, linesCount);

            for (int i = 0; i < data.Length; i += 48)
            {
                string lineValue = Convert.ToBase64String(data, i, Math.Min(48, data.Length - i));
                writer.WriteLine(lineValue);
            }
        }

        /// <summary>
        /// Joins exactly lineCount lines before decoding. A missing or blank line returns null
        /// instead of throwing, which Load reports as a missing key.
        /// </summary>
        static byte[] ReadLines(System.IO.StreamReader reader, int lineCount)
        {
            var lines = new System.Text.StringBuilder();

            for (int j = 0; j < lineCount; j++)
            {
                string line = reader.ReadLine();

                if (line == null || line.Length == 0)
                {
                    return null;
                }

                lines.Append(line);
            }

            try
            {
                return Convert.FromBase64String(lines.ToString());
            }
            catch
            {
                // Any decoding failure becomes the same ApplicationException used elsewhere for
                // damaged key data.
                throw new ApplicationException("Broken key data.");
            }
        }

        #endregion
    }
}
