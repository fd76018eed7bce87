// Пакет SSH_MSG_IGNORE, данные которого получатель пропускает.
using System;
using System.Text;

namespace Pipes {
internal class IgnoreMessage : Packet {
// Байты данных пакета.
private readonly byte[] data;

// Конструктор, использующий байты, начинающиеся с указанной позиции буфера.
public IgnoreMessage(PacketBuffer buffer) : base(ReturnCode.Ignore) {
// Parse errors are reported as a non-fatal protocol error.
try {
// прочитать из входного буфера строку байтов
this.data = buffer.ReadBinaryString();
} catch (Exception x) {
// ошибка
throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", x);
}
}

// Конструктор, заполняющий поля пакета из указанных параметров.
public IgnoreMessage(byte[] data) : base(ReturnCode.Ignore) {
this.data = data;
}

// Конструктор, заполняющий поля пакета из указанных параметров.
public IgnoreMessage(string text) : base(ReturnCode.Ignore) {
this.data = Encoding.UTF8.GetBytes(text);
}

// Заполнить выходной буфер данными пакета
protected override void WriteBody(PacketBuffer buffer) {
// Null data is written as a zero uint32, which is an empty string.
if (this.data != null) {
buffer.WriteString(this.data);
return;
}
buffer.WriteInt32(0);
}
}
}
