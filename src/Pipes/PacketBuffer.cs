using System;
using System.Text;

namespace Pipes {
	/// <summary>
	/// Growable byte buffer with one cursor, Position, for reading and writing. Length is the absolute
	/// end of the data and the indexer reads relative to Position. Integers are big-endian; strings
	/// and mpints are encoded as in RFC 4251 section 5.
	/// </summary>
	internal class PacketBuffer {
		private byte[] m_data;
		private int m_position;
		private int m_length;

		public PacketBuffer() {
			m_data = new byte[256];
		}

		public PacketBuffer(byte[] data) {
			m_data = data;
			m_length = data.Length;
		}

		public int Position {
			get { return m_position; }
			set { m_position = value; }
		}

		public int Length {
			get { return m_length; }
			set { m_length = value; }
		}

		public byte this[int index] {
			get { return m_data[m_position + index]; }
		}

		public byte[] GetBuffer() {
			return m_data;
		}

		public void Clear() {
			m_position = 0;
			m_length = 0;
		}

		/// <summary>
		/// Drops count bytes from the start; Position moves back by as many, not below 0.
		/// </summary>
		public void Discard(int count) {
			Buffer.BlockCopy(m_data, count, m_data, 0, m_length - count);
			m_length -= count;
			m_position = Math.Max(0, m_position - count);
		}

		public void EnsureCapacity(int capacity) {
			if (capacity > m_data.Length) {
				Array.Resize(ref m_data, Math.Max(capacity, m_data.Length * 2));
			}
		}

		public void Skip(int count) {
			m_position += count;
		}

		private int Take(int count) {
			if (count < 0 || m_length - m_position < count) {
				throw new InvalidOperationException("Unexpected end of data.");
			}
			int start = m_position;
			m_position += count;
			return start;
		}

		public byte ReadByte() {
			return m_data[Take(1)];
		}

		public bool ReadBoolean() {
			return ReadByte() != 0;
		}

		public byte[] ReadBytes(int count) {
			byte[] result = new byte[count];
			Buffer.BlockCopy(m_data, Take(count), result, 0, count);
			return result;
		}

		public int ReadInt32() {
			int i = Take(4);
			return (m_data[i] << 24) | (m_data[i + 1] << 16) | (m_data[i + 2] << 8) | m_data[i + 3];
		}

		public long ReadInt64() {
			long high = (uint)ReadInt32();
			return (high << 32) | (uint)ReadInt32();
		}

		public byte[] ReadBinaryString() {
			return ReadBytes(ReadInt32());
		}

		public string ReadString() {
			int count = ReadInt32();
			return Encoding.UTF8.GetString(m_data, Take(count), count);
		}

		/// <summary>
		/// Reads an mpint as an unsigned big-endian value without leading zero bytes.
		/// </summary>
		public byte[] ReadMPIntAsByteArray() {
			byte[] value = ReadBinaryString();
			int zeros = 0;
			while (zeros < value.Length && value[zeros] == 0) {
				zeros++;
			}
			byte[] result = new byte[value.Length - zeros];
			Buffer.BlockCopy(value, zeros, result, 0, result.Length);
			return result;
		}

		private int Reserve(int count) {
			EnsureCapacity(m_position + count);
			int start = m_position;
			m_position += count;
			if (m_position > m_length) {
				m_length = m_position;
			}
			return start;
		}

		public void WriteByte(byte value) {
			int start = Reserve(1);
			m_data[start] = value;
		}

		public void WriteBoolean(bool value) {
			WriteByte(value ? (byte)1 : (byte)0);
		}

		public void WriteInt32(int value) {
			int i = Reserve(4);
			m_data[i] = (byte)(value >> 24);
			m_data[i + 1] = (byte)(value >> 16);
			m_data[i + 2] = (byte)(value >> 8);
			m_data[i + 3] = (byte)value;
		}

		public void WriteInt64(long value) {
			WriteInt32((int)(value >> 32));
			WriteInt32((int)value);
		}

		public void WriteString(string value) {
			WriteString(Encoding.UTF8.GetBytes(value ?? ""));
		}

		public void WriteString(byte[] value) {
			value = value ?? new byte[0];
			WriteInt32(value.Length);
			WriteBytes(value);
		}

		/// <summary>
		/// Writes an unsigned big-endian value as an mpint: leading zeros dropped, and a zero byte put
		/// in front when the high bit is set.
		/// </summary>
		public void WriteMPInt(byte[] value) {
			int zeros = 0;
			while (zeros < value.Length && value[zeros] == 0) {
				zeros++;
			}
			int count = value.Length - zeros;
			bool sign = count > 0 && value[zeros] >= 0x80;
			WriteInt32(count + (sign ? 1 : 0));
			if (sign) {
				WriteByte(0);
			}
			WriteBytes(value, zeros, count);
		}

		public void WriteBytes(byte[] value) {
			WriteBytes(value, 0, value.Length);
		}

		public void WriteBytes(byte[] value, int offset, int count) {
			int start = Reserve(count);
			Buffer.BlockCopy(value, offset, m_data, start, count);
		}

		public void WriteZeros(int count) {
			int start = Reserve(count);
			Array.Clear(m_data, start, count);
		}

		public byte[] ToByteArray() {
			byte[] result = new byte[m_length];
			Buffer.BlockCopy(m_data, 0, result, 0, m_length);
			return result;
		}
	}
}
