using System;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace Pipes
{
    internal class PublicKeyOkMessage : Packet
    {
        private string m_AlgorithmName;
        private byte[] m_KeyBlob;

        /// <summary>
        /// Reads the fields in the same order WriteBody writes them, algorithm name then key blob;
        /// any parse failure is reported as a protocol error.
        /// </summary>
        public PublicKeyOkMessage(PacketBuffer buffer)
            : base(ReturnCode.UserAuthPkOk)
        {
            try
            {
                this.m_AlgorithmName = buffer.ReadString();
                this.m_KeyBlob = buffer.ReadBinaryString();
            }
            catch (Exception x)
            {
                throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", x);
            }
        }

        public PublicKeyOkMessage(string algorithmName, byte[] keyBlob)
            : base(ReturnCode.UserAuthPkOk)
        {
            this.m_AlgorithmName = algorithmName;
            this.m_KeyBlob = keyBlob;
        }

        /// <summary>
        /// Field order here must match the parsing constructor.
        /// </summary>
        protected override void WriteBody(PacketBuffer buffer)
        {
            buffer.WriteString(this.m_AlgorithmName);
            buffer.WriteString(this.m_KeyBlob);
        }
    }
}
