using System;
using System.Linq;
using Microsoft.Win32.SafeHandles;
using System.Security.Principal;

namespace Pipes
{
    internal class DataPacket : Packet
    {
        private string m_StartLocation;
        private byte[] m_Chunk;

        /// <summary>
        /// Reads the fields in the same order WriteBody writes them, path then data; any parse
        /// failure is reported as a protocol error.
        /// </summary>
        public DataPacket(PacketBuffer buffer)
            : base(ReturnCode.UserAuthPkOk)
        {
            try
            {
                this.m_StartLocation = buffer.ReadString();
                this.m_Chunk = buffer.ReadBinaryString();
            }
            catch (Exception x)
            {
                throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", x);
            }
        }

        public DataPacket(string remotePath, byte[] chunk)
            : base(ReturnCode.UserAuthPkOk)
        {
            this.m_StartLocation = remotePath;
            this.m_Chunk = chunk;
        }

        /// <summary>
        /// Field order here must match the parsing constructor.
        /// </summary>
        protected override void WriteBody(PacketBuffer buffer)
        {
            buffer.WriteString(this.m_StartLocation);
            buffer.WriteString(this.m_Chunk);
        }
    }
}
