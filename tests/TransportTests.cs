using System;
using System.Security.Cryptography;
using Xunit;

namespace Pipes.Tests {
	public class TransportTests {
		private static byte[] Hex(string hex) {
			byte[] bytes = new byte[hex.Length / 2];
			for (int i = 0; i < bytes.Length; i++) {
				bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
			}
			return bytes;
		}

		[Fact]
		public void StringIsByteCountThenUtf8() {
			PacketBuffer buffer = new PacketBuffer();
			buffer.WriteString("hé");
			buffer.WriteString((string)null);
			Assert.Equal(Hex("0000000368C3A900000000"), buffer.ToByteArray());
			buffer.Position = 0;
			Assert.Equal("hé", buffer.ReadString());
			Assert.Equal("", buffer.ReadString());
		}

		[Theory]
		[InlineData("007F01", "000000027F01", "7F01")]
		[InlineData("8001", "00000003008001", "8001")]
		[InlineData("0000", "00000000", "")]
		public void MPIntDropsLeadingZerosAndSignsHighBit(string value, string encoded, string readBack) {
			PacketBuffer buffer = new PacketBuffer();
			buffer.WriteMPInt(Hex(value));
			Assert.Equal(Hex(encoded), buffer.ToByteArray());
			buffer.Position = 0;
			Assert.Equal(Hex(readBack), buffer.ReadMPIntAsByteArray());
		}

		[Fact]
		public void DiscardMovesPositionBackAndIndexerFollowsPosition() {
			PacketBuffer buffer = new PacketBuffer(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 });
			buffer.Position = 6;
			buffer.Discard(4);
			Assert.Equal(2, buffer.Position);
			Assert.Equal(6, buffer.Length);
			Assert.Equal(6, buffer[0]);
			buffer.Discard(4);
			Assert.Equal(0, buffer.Position);
			Assert.Equal(8, buffer[0]);
		}

		[Fact]
		public void GroupRequestWrittenAndParsedBack() {
			PacketBuffer full = new PacketBuffer(Hex("000004000000080000002000"));
			PacketBuffer written = new PacketBuffer();
			new GroupSizeRequest(full, ReturnCode.KexGexRequest).WriteTo(written);
			Assert.Equal(Hex("22000004000000080000002000"), written.ToByteArray());

			written.Clear();
			new GroupSizeRequest(4096).WriteTo(written);
			Assert.Equal(Hex("1E00001000"), written.ToByteArray());
			written.Position = 1;
			GroupSizeRequest parsed = new GroupSizeRequest(written, ReturnCode.KexGexRequestOld);
			Assert.Equal(new[] { 512, 4096, 4096 }, new[] { parsed.Minimum, parsed.Preferred, parsed.Maximum });
		}

		private static Tuple<OutboundCipher, InboundCipher> CipherPair() {
			Aes aes = Aes.Create();
			aes.Mode = CipherMode.CBC;
			aes.Padding = PaddingMode.None;
			byte[] macKey = Hex("0102030405060708090A0B0C0D0E0F1011121314");
			return Tuple.Create(new OutboundCipher(new OutboundCipher(), new HMACSHA1(macKey), aes.CreateEncryptor()),
				new InboundCipher(new InboundCipher(), new HMACSHA1(macKey), aes.CreateDecryptor()));
		}

		// Decodes one packet from bytes as the session does: the header first, then the rest.
		private static PacketBuffer Decode(InboundCipher inbound, byte[] bytes, out int payload) {
			PacketBuffer buffer = new PacketBuffer(bytes);
			int length = inbound.ReadHeader(buffer);
			Assert.Equal(bytes.Length, length);
			payload = inbound.VerifyPacket(buffer, length);
			return buffer;
		}

		// The second payload leaves 3 bytes to the block end, too few for padding. All three are encoded into
		// one buffer, as the session encodes an ignore packet and data together.
		[Fact]
		public void EncryptedPacketsDecodeInTurnAndBadMacIsRejected() {
			Tuple<OutboundCipher, InboundCipher> ciphers = CipherPair();
			Packet[] packets = { new GroupSizeRequest(1000), new DisconnectMessage(DisconnectReason.MacError, "hello world"), new GroupSizeRequest(1) };
			PacketBuffer encoded = new PacketBuffer();
			int[] lengths = Array.ConvertAll(packets, packet => ciphers.Item1.EncodePacket(packet, encoded, null));
			for (int i = 0, offset = 0; i < packets.Length; offset += lengths[i++]) {
				byte[] bytes = new byte[lengths[i]];
				Buffer.BlockCopy(encoded.GetBuffer(), offset, bytes, 0, bytes.Length);
				int payload;
				if (i == 2) {
					bytes[bytes.Length - 1] ^= 1;
					SshException error = Assert.Throws<SshException>(() => Decode(ciphers.Item2, bytes, out payload));
					Assert.Equal(DisconnectReason.MacError, error.Reason);
					Assert.Equal(encoded.Length, offset + bytes.Length);
					break;
				}
				PacketBuffer packet = Decode(ciphers.Item2, bytes, out payload);
				Assert.Equal(bytes.Length - 20 - 4, packet.ReadInt32());
				Assert.InRange(packet.ReadByte(), 4, 4 + 15);
				PacketBuffer expected = new PacketBuffer();
				packets[i].WriteTo(expected);
				Assert.Equal(expected.ToByteArray(), packet.ReadBytes(payload));
			}
		}
	}
}
