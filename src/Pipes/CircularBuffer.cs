/*
 * Fixed-size byte ring buffer: Write appends after the stored bytes, wrapping at the array end,
 * while Read and ReadByte consume from the head; one lock guards head and count across threads.
 */
using System;

namespace Pipes {
	class CircularBuffer {
		private readonly byte[] m_buffer;
		private readonly int m_capacity;
		private int m_head;
		private int m_available;
		private readonly object m_lock = new object();

		public CircularBuffer(int capacity) {
			m_buffer = new byte[capacity];
			m_capacity = capacity;
		}

		public int Capacity {
			get { return m_capacity; }
		}

		public int FreeSpace {
			get { return m_capacity - m_available; }
		}

		public int Count {
			get { return m_available; }
		}


		/// <summary>
		/// Reads at most Count bytes and returns how many. With capacity 8, head 6 and 4 stored,
		/// reading 4 copies bytes 6–7, wraps head to 0, copies bytes 0–1 and leaves head at 2.
		/// </summary>
		public int Read(byte[] array, int offset, int count) {
			Arguments.VerifyBounds(array, offset, count);

			if (count == 0) {
				return 0;
			}

			lock (m_lock) {
				int ret = count = Math.Min(count, m_available);
				while (count > 0) {
					int count2 = Math.Min(count, m_capacity - m_head);
					Array.Copy(m_buffer, m_head, array, offset, count2);
					offset += count2;
					count -= count2;
					m_head = (m_head + count2) % m_capacity;
					m_available -= count2;
				}
				return ret;
			}
		}

		public void Write(byte[] array, int offset, int count) {
			Arguments.VerifyBounds(array, offset, count);
			if (count == 0) {
				return;
			}

			lock (m_lock) {
				// A write larger than FreeSpace throws before copying anything, so nothing is ever
				// stored partially.
				if (count > FreeSpace) {
					throw new InvalidOperationException("Not enough space in the buffer.");
				}
				// The free region starts just past the last stored byte; for example, head 6 with
				// 4 stored gives tail 2.
				int tail = (m_head + m_available) % m_buffer.Length;
				while (count > 0) {
					int count2 = Math.Min(count, m_capacity - tail);
					Array.Copy(array, offset, m_buffer, tail, count2);
					offset += count2;
					count -= count2;
					tail = (tail + count2) % m_capacity;
					m_available += count2;
				}
			}
		}

		public int ReadByte() {
			byte ret;
			lock (m_lock) {
				if (m_available == 0) {
					return -1;
				}
				ret = m_buffer[m_head];
				m_head = (m_head + 1) % m_capacity;
				m_available--;
			}
			return ret;
		}
	}
}
