/*
 * Turns an exception into a type name plus message and back; FromResponse recreates the named type
 * when it is found, and otherwise returns a RemoteException.
 */
using System;

namespace Pipes {

	class RemoteException : Exception {
		RemoteException(string message, string type)
			: base(message) {
		}

		public static Exception FromResponse(int code, byte[] buffer) {
			// Only code 1 carries an exception payload.
			if (code != 1) {
				return new RemoteException("Invalid response code.", null);
			}
			var data = new PacketBuffer(buffer);
			string type = data.ReadString();
			string message = data.ReadString();
			// Lookup tries this assembly, then the core library assembly; a found exception type
			// is built through a constructor taking the message string.
			Type t = FindExceptionType(type);
			if (t == null || !typeof(Exception).IsAssignableFrom(t)) {
				return new RemoteException(message, type);
			}
			return (Exception)Activator.CreateInstance(t, message);
		}

		private static Type FindExceptionType(string type) {
			if (String.IsNullOrEmpty(type)) {
				return null;
			}
			Type t = typeof(RemoteException).Assembly.GetType(type, false);
			if (t == null) {
				t = typeof(Exception).Assembly.GetType(type, false);
			}
			return t;
		}

		public static byte[] ToResponse(Exception error) {
			PacketBuffer data = new PacketBuffer();
			data.WriteString(error.GetType().FullName);
			data.WriteString(error.Message);
			return data.ToByteArray();
		}
	}
}
