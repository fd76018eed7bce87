/*
 * Small helpers shared across the namespace: a text decoding wrapper, a locked cryptographic
 * random source with one-shot hashing, a generic event argument, a bounds check for buffer ranges,
 * a named-pipe end point and an IAsyncResult that is already complete.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Pipes {
	internal static class TextDecoder {
		public static string GetString(Encoding encoding, byte[] bytes, int offset, int count) {
			return encoding.GetString(bytes, offset, count);
		}
	}

	internal static class CryptoRandom {
		private static readonly RandomNumberGenerator s_random = RandomNumberGenerator.Create();

		public static byte[] GetBytes(int count) {
			byte[] result = new byte[count];
			// The lock serializes use of the single shared generator across threads.
			lock (s_random) {
				s_random.GetBytes(result);
			}
			return result;
		}

		public static byte[] ComputeHash(HashKind kind, byte[] data) {
			// Sha1 maps to the name "SHA1", and any other kind passes its enum name to
			// HashAlgorithm.Create. The hash object is disposed after one use.
			using (HashAlgorithm hash = HashAlgorithm.Create(kind == HashKind.Sha1 ? "SHA1" : kind.ToString())) {
				return hash.ComputeHash(data);
			}
		}
	}

	internal class ValueEventArgs<T> : EventArgs {
		private readonly T m_value;

		public ValueEventArgs(T value) {
			m_value = value;
		}

		public T Value {
			get { return m_value; }
		}
	}

	internal static class Arguments {
		public static void VerifyBounds(byte[] buffer, int offset, int count) {
			if (buffer == null) {
				throw new ArgumentNullException("buffer");
			}
			// Comparing offset with Length minus count avoids overflow in offset plus count. For
			// example, Length 10, offset 8 and count 3 fails because 8 > 7. Every range failure
			// names count as the parameter.
			if (offset < 0 || count < 0 || offset > buffer.Length - count) {
				throw new ArgumentOutOfRangeException("count");
			}
		}
	}

	/// <summary>
	/// The end point of a named pipe, such as \\.\pipe\name.
	/// </summary>
	internal class PipeEndPoint : EndPoint {
		private readonly string m_pipeName;

		public PipeEndPoint(string pipeName) {
			m_pipeName = pipeName;
		}

		public string PipeName {
			get { return m_pipeName; }
		}

		public override string ToString() {
			return m_pipeName;
		}
	}

	/// <summary>
	/// An asynchronous result that is complete when it is made; it calls the callback at once.
	/// </summary>
	internal class CompletedAsyncResult : IAsyncResult {
		private readonly object m_result;
		private readonly object m_state;
		private ManualResetEvent m_handle;

		private CompletedAsyncResult(object result, object state) {
			m_result = result;
			m_state = state;
		}

		public static CompletedAsyncResult Create(object result, AsyncCallback callback, object state) {
			CompletedAsyncResult ar = new CompletedAsyncResult(result, state);
			// The callback runs on the caller's thread before Create returns, so it always sees a
			// finished result, as CompletedSynchronously reports.
			if (callback != null) {
				callback(ar);
			}
			return ar;
		}

		public object Result {
			get { return m_result; }
		}

		public object AsyncState {
			get { return m_state; }
		}

		public WaitHandle AsyncWaitHandle {
			// The handle is created on first request and is already signaled, so waiting on it
			// returns at once.
			get { return m_handle ?? (m_handle = new ManualResetEvent(true)); }
		}

		public bool CompletedSynchronously {
			get { return true; }
		}

		public bool IsCompleted {
			get { return true; }
		}
	}
}
