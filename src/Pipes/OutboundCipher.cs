using System;
using System.Security.Cryptography;

namespace Pipes {
// Тип для создания исходящих пакетов. Поддерживает работу с компрессией, 
// шифрованием и добавлением MAC к создаваемым пакетам.
internal class OutboundCipher : CipherState {
// Конструктор для начального состояния (без шифрования и MAC).
public OutboundCipher() : base() { }

// Конструктор, инициализирующий объект алгоритмами шифрования и вычисления MAC.
public OutboundCipher(OutboundCipher previous, KeyedHashAlgorithm mac, ICryptoTransform cipher) : base(previous, mac, cipher) {
}

// Упаковка указанного пакета с записью упакованной версии в указанный буфер.
// Необходимо добавить длину пакета, дополнить ее до длины блока, выполнить
// компрессию, шифрование и подсчитать MAC.
public int EncodePacket(IPacket packet, PacketBuffer buffer, ICompressor compressor) {
// Reserves 4 length bytes and 1 padding-length byte; they are filled in after padding.
int start = buffer.Position;
buffer.WriteInt32(0);
buffer.WriteByte(0);
if (compressor != null) {
try {
compressor.Compress(packet, buffer);
} catch (Exception ex) {
throw new SshException(false, DisconnectReason.ByApplication, "Error while compressing data packet.", ex);
}
} else {
packet.WriteTo(buffer);
}
int t = buffer.Position - start;
// The packet length written below uses only 16 bits, and this cap keeps it within that range.
if (t >= 35000) {
throw new SshException(false, DisconnectReason.ByApplication, "Outgoing packet is too long.");
}
// код дополняет пакет до длины блока
int padding = this.BlockSize * ((t + this.BlockSize - 1) / this.BlockSize) - t;
if (padding < 4) {
padding += this.BlockSize;
}
// добавить байты "паддинга"
if (this.Cipher != null) {
if (this.PaddingOffset + padding > this.PaddingBuffer.Length) {
// Random padding is taken from a pooled buffer, which is refilled when it runs short.
this.PaddingBuffer = CryptoRandom.GetBytes(this.BlockSize * 256);
this.PaddingOffset = 0;
}
buffer.WriteBytes(this.PaddingBuffer, this.PaddingOffset, padding);
this.PaddingOffset += padding;
} else {
buffer.WriteZeros(padding);
}
t += padding;
// добавить байты длины пакета и паддинга
byte[] v = buffer.GetBuffer();
// Only the low two length bytes are written. The upper two stay zero from Write(0).
int packetLength = t - 4;
v[start + 2] = (byte)(packetLength >> 8);
v[start + 3] = (byte)(packetLength & 255);
v[start + 4] = (byte)padding;
// выполнить шифрование и подсчитать MAC
if (this.Cipher != null) { // если исходящий кодировщик не равен null
Mac.Initialize();
Mac.TransformBlock(this.SequenceBytes, 0, 4, this.SequenceBytes, 0);
// The MAC covers the sequence number and the plaintext, is computed before encryption, and is
// appended unencrypted.
Mac.TransformFinalBlock(v, start, t);
this.Cipher.TransformBlock(v, start, t, v, start);
buffer.WriteBytes(Mac.Hash);
t += this.MacLength;
}
// перейти к следующему номеру пакета
this.NextSequence();
// Возвращать итоговую длину
return t;
}
}
}
