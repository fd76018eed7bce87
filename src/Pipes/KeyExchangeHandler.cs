/*
 * Runs the server half of a Diffie-Hellman key exchange, over either a group given at construction
 * or one chosen from the client's size request. In group-exchange mode, the first ProcessMessage
 * call reads the size request, picks a size, fetches a group from the host info, sends it and
 * advances _state. The next call must then bring the client's init packet. In fixed mode, the
 * first call must already be that init packet. The init step computes the shared secret, hashes
 * the transcript into the exchange hash, signs it with the host key and sends the reply.
 * SharedSecret and ExchangeHash stay null until then.
 */
namespace Pipes
{
    /// <summary>
    /// Server side of a Diffie-Hellman key exchange, with a fixed group or with group exchange.
    /// </summary>
    class KeyExchangeHandler : KeyExchangeAlgorithm
    {
        readonly bool _groupExchange;
        readonly IHostInfo _hostInfo;
        readonly SshSession _session;
        readonly SshPublicKey _hostKey;
        /// <summary>
        /// Zero before the group has been sent and nonzero afterwards, which sends the next
        /// group-exchange message down the init path.
        /// </summary>
        int _state;
        /// <summary>
        /// Prime and generator handed to the exchange builder and, in group-exchange mode, written
        /// into the hash; in that mode it stays empty until the size request is handled.
        /// </summary>
        Buffers _group;
        byte[] _sharedSecret;
        byte[] _exchangeHash;
        /// <summary>
        /// Kept from the first message because its sizes are written into the exchange hash while
        /// handling the second.
        /// </summary>
        GroupSizeRequest _request;

        /// <summary>
        /// Create a key exchange that uses the specified fixed group.
        /// </summary>
        public KeyExchangeHandler(SshSession session, IHostInfo hostInfo, SshPublicKey hostKey, byte[] prime, byte[] generator)
            : this(session, hostInfo, hostKey)
        {
            // The chained constructor runs first and sets this to true, so this assignment must
            // stay in the body to select fixed-group mode.
            _groupExchange = false;
            _group = default(Buffers);
            _group.Prime = prime;
            _group.Generator = generator;
        }

        /// <summary>
        /// Create a key exchange where the client requests the group size.
        /// </summary>
        public KeyExchangeHandler(SshSession session, IHostInfo hostInfo, SshPublicKey hostKey)
        {
            _groupExchange = true;
            _session = session;
            _hostInfo = hostInfo;
            _hostKey = hostKey;
        }

        public override byte[] SharedSecret
        {
            get { return _sharedSecret; }
        }

        public override byte[] ExchangeHash
        {
            get { return _exchangeHash; }
        }

        /// <summary>
        /// Process a key exchange packet and send the appropriate reply.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="packet"></param>
        /// <returns>True if further packets are expected.</returns>
        public override bool ProcessMessage(ReturnCode type, PacketBuffer packet)
        {
            if (_state == 0 && _groupExchange)
            {
                switch (type)
                {
                    case ReturnCode.KexDhInit:
                    case ReturnCode.KexGexRequest:
                        // A KexDhInit arriving in this state is also parsed as a size request, and
                        // its type is passed along so the request can tell the two forms apart.
                        _request = new GroupSizeRequest(packet, type);

                        // Pick the smallest supported size that satisfies the preferred size.
                        int keySize = 0;
                        // Only 512 and 1024 are tried. With minimum 512, preferred 1024 and
                        // maximum 8192, 512 is taken first but is below preferred, then 1024 stops
                        // the loop. Preferred 2048 with the same bounds also ends at 1024, because
                        // the loop runs out.
                        for (int size = 512; size <= 1024; size *= 2)
                        {
                            if (_request.Minimum <= size && size <= _request.Maximum)
                            {
                                keySize = size;
                                if (keySize >= _request.Preferred)
                                {
                                    break;
                                }
                            }
                        }

                        // Zero means no tried size fell inside the client's bounds, for example a
                        // minimum of 2048.
                        if (keySize == 0)
                        {
                            throw new SshException(true, DisconnectReason.ProtocolError, "Requested key size is not supported.");
                        }

                        _group = _hostInfo.GetGroup(keySize);
                        var groupPacket = new GexGroupPacket(_group.Prime, _group.Generator);
                        _session.SendPacket(groupPacket);
                        // Leaving state 0 makes the next call skip this block and expect the
                        // group-exchange init packet.
                        _state++;
                        return true;
                }

                throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
            }

            ExchangePacket init;

            if (_groupExchange)
            {
                if (type != ReturnCode.KexGexInit)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
                }

                init = new GexInitPacket(packet);
            }
            else
            {
                if (type != ReturnCode.KexDhInit)
                {
                    throw new SshException(true, DisconnectReason.ProtocolError, "Unexpected packet received.");
                }

                init = new DhInitPacket(packet);
            }

            // The shared secret and the server's public value below both come from this builder,
            // so it must get the same group that was sent to the client.
            var builder = new ExchangeBuilder();
            builder.SetGroup(_group);

            byte[] clientValue = init.PublicValue;
            _sharedSecret = builder.ComputeSharedSecret(clientValue);
            byte[] serverValue = builder.GetPublicValue();
            byte[] hostKeyBlob = _hostKey.GetBlob();

            // The exchange hash covers versions, KEXINIT payloads, host key, group parameters and exchange values.
            var hashData = new PacketBuffer();
            // Both sides hash these bytes independently, so field order and encoding must match
            // the client's computation exactly or the signature check fails.
            hashData.WriteString(ClientVersion);
            hashData.WriteString(ServerVersion);
            hashData.WriteString(ClientKexInit);
            hashData.WriteString(ServerKexInit);
            hashData.WriteString(hostKeyBlob);

            if (_groupExchange)
            {
                // A request flagged IsOld contributes only the preferred size; otherwise the
                // minimum, preferred and maximum go in that order.
                if (!_request.IsOld)
                {
                    hashData.WriteInt32(_request.Minimum);
                }

                hashData.WriteInt32(_request.Preferred);

                if (!_request.IsOld)
                {
                    hashData.WriteInt32(_request.Maximum);
                }

                hashData.WriteMPInt(_group.Prime);
                hashData.WriteMPInt(_group.Generator);
            }

            hashData.WriteMPInt(clientValue);
            hashData.WriteMPInt(serverValue);
            hashData.WriteMPInt(_sharedSecret);

            _exchangeHash = Hash.ComputeHash(hashData.ToByteArray());

            // The signature covers the hash just stored, tying this exchange to the host key sent
            // alongside it.
            byte[] signature = _hostKey.Sign(ExchangeHash);

            ExchangeOutcome reply;
            if (_groupExchange)
            {
                reply = new GexReplyPacket(hostKeyBlob, serverValue, signature);
            }
            else
            {
                reply = new DhReplyPacket(hostKeyBlob, serverValue, signature);
            }

            _session.SendPacket(reply);
            // False tells the caller that this handler expects no further key-exchange packets.
            return false;
        }
    }
}
