using System.Security.Cryptography;

namespace Pipes {
// Тип для чтения пакетов, входящих в сессию. Поддерживает дешифрование данных
// и проверку MAC.
internal class InboundCipher : CipherState {
// Конструктор для начального состояния (без шифрования и MAC).
public InboundCipher() : base() { }
// Конструктор, инициализирующий объект алгоритмами шифрования и вычисления MAC.
public InboundCipher(InboundCipher previous, KeyedHashAlgorithm mac, ICryptoTransform cipher) : base(previous, mac, cipher) {
}
// Чтение из указанного объекта заголовка пакета. Возвращает число байт, которые
// необходимо прочитать для окончания пакета.
public int ReadHeader(PacketBuffer buffer) {
// Decrypts only the first block, in place, and feeds it into a MAC that starts with the sequence
// number. VerifyPacket finishes that same MAC.
byte[] data;
int offset;
if (Cipher != null) {
Mac.Initialize();
Mac.TransformBlock(this.SequenceBytes, 0, 4, this.SequenceBytes, 0);
data = buffer.GetBuffer();
offset = buffer.Position;
Cipher.TransformBlock(data, offset, this.BlockSize, data, offset);
Mac.TransformBlock(data, offset, this.BlockSize, data, offset);
}
if (buffer[0] != 0) {
throw new SshException(true, DisconnectReason.ProtocolError, "Broken packet - bad length.");
}
int length = buffer[1] * 65536 + buffer[2] * 256 + buffer[3];
if (length == 0) {
throw new SshException(false, DisconnectReason.ProtocolError, "Broken packet - zero length.");
}
// Adds the 4 length bytes; the total must be a whole number of cipher blocks. Example: a length of
// 28 becomes 32, which is valid with 16-byte blocks.
length += 4;
if (length % this.BlockSize != 0) {
throw new SshException(false, DisconnectReason.ProtocolError, "Broken packet - not a multiple of block length");
}
int padding = buffer[4];
if (padding < 4) {
throw new SshException(false, DisconnectReason.ProtocolError, "Broken packet - insufficient padding.");
}
if (length <= padding) {
throw new SshException(false, DisconnectReason.ProtocolError, "Broken packet - padding too long.");
}
// The sequence number advances when the header is read, before the packet body is verified.
this.NextSequence();
// The result includes the MAC bytes.
return length + this.MacLength;
}
// В указанном объекте указана зашифрованная часть пакета. Необходимо
// дешифровать и перепроверить MAC.
// Возвращает число байт полезных данных в пакете.
public int VerifyPacket(PacketBuffer buffer, int length) {
byte[] data;
int offset, count;
byte[] hash;
int i;
// дешифровать остаток пакета и проверить MAC
if (Cipher != null) {
data = buffer.GetBuffer();
offset = buffer.Position + this.BlockSize;
// Leaves out the first block, which was already decrypted, and the trailing MAC.
count = length - this.BlockSize - this.MacLength;
if (count > 0) {
Cipher.TransformBlock(data, offset, count, data, offset);
}
Mac.TransformFinalBlock(data, offset, count);
hash = Mac.Hash;
for (i = 0; i < this.MacLength; i++) {
if (hash[i] != buffer[length - this.MacLength + i]) {
throw new SshException(false, DisconnectReason.MacError, "Message authentication code does not match.");
}
}
}
int padding = buffer[4];
// Payload is the total minus 4 length bytes, 1 padding byte, the padding and the MAC. Example: 48
// - 5 - 6 - 20 = 17.
return length - 5 - padding - this.MacLength;
}
}
}
