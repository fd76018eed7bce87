/*
 * Encodes values for the object protocol: strings, a fixed set of value types, by-value objects
 * member by member, and any other object as a 16-byte id from the ObjectTracker. Top-level arrays
 * are a count followed by the elements. Deserialize must be given the same type to read the bytes
 * back.
 */
using System;
using System.Reflection;

namespace Pipes {
	static class Serializer {
		public static byte[] Serialize(ObjectTracker resolver, object src) {
			// A null top-level value becomes a zero-length buffer, which Deserialize turns back
			// into null.
			if (src == null) {
				return new byte[0];
			}
			PacketBuffer data = new PacketBuffer();
			if (src.GetType().IsArray) {
				Array arr = (Array)src;
				data.WriteInt32(arr.Length);
				for (int i = 0; i < arr.Length; i++) {
					Object item = arr.GetValue(i);
					WriteValue(data, item, resolver);

				}
			} else {
				WriteValue(data, src, resolver);
			}
			return data.ToByteArray();
		}

		static void WriteValue(PacketBuffer data, object src, ObjectTracker resolver) {
			// A null element or reference becomes an empty string, which the reference branch of
			// ReadValue reads back as null.
			if (src == null) {
				data.WriteString(new byte[0]);
				return;
			}
			var srcType = src.GetType();
			if (srcType.IsArray) {
				// Only one array level is allowed; array-typed members still work because each
				// member goes through Serialize.
				throw new InvalidOperationException("Unexpected array type.");
			}
			if (srcType == typeof(string)) {
				data.WriteString((string)src);
			} else if (srcType.IsValueType) {
				// bool and Int16 widen to Int32. DateTime is stored as UTC ticks, so a local time
				// comes back as the same instant with Utc kind.
				if (src is bool) {
					data.WriteInt32((bool)src ? 1 : 0);
				} else if (src is byte) {
					data.WriteByte((byte)src);
				} else if (src is Int16) {
					data.WriteInt32((Int16)src);
				} else if (src is Int32) {
					data.WriteInt32((Int32)src);
				} else if (src is Int64) {
					data.WriteInt64((Int64)src);
				} else if (src is DateTime) {
					data.WriteInt64(((DateTime)src).ToUniversalTime().Ticks);
				} else if (src is TimeSpan) {
					data.WriteInt64(((TimeSpan)src).Ticks);
				} else {
					throw new InvalidOperationException("Unsupported type.");
				}
			} else if (typeof(IDataObject).IsAssignableFrom(srcType) || HasByValueAttribute(srcType)) {
				// Writes public fields, then public read-write properties, each as its name and a
				// nested Serialize buffer; an empty name ends the list.
				foreach (var field in srcType.GetFields()) {
					object value = field.GetValue(src);
					byte[] buffer = Serialize(resolver, value);
					data.WriteString(field.Name);
					data.WriteString(buffer);
				}
				foreach (PropertyInfo prop in srcType.GetProperties()) {
					if (prop.CanRead && prop.CanWrite) {
						object value = prop.GetValue(src, null);
						byte[] buffer = Serialize(resolver, value);
						data.WriteString(prop.Name);
						data.WriteString(buffer);
					}
				}
				data.WriteString("");
			} else {
				// Objects with no by-value form travel as an id from the tracker: the dispatcher
				// registers them, and the broker reads its proxy's reference.
				Guid id = resolver.ObjectIdFor(src);
				data.WriteString(id.ToByteArray());
			}
		}

		public static object Deserialize(ObjectTracker resolver, Type destType, byte[] buffer) {
			// Zero-length input means null, mirroring Serialize.
			if (buffer.Length == 0) {
				return null;
			}
			object ret;
			var src = new PacketBuffer(buffer);
			if (destType.IsArray) {
				int count = src.ReadInt32();
				destType = destType.GetElementType();
				Array dst = Array.CreateInstance(destType, count);
				ret = dst;
				for (int i = 0; i < dst.Length; i++) {
					Object item = ReadValue(src, resolver, destType);
					dst.SetValue(item, i);
				}
			} else {
				ret = ReadValue(src, resolver, destType);
			}
			return ret;
		}

		static object ReadValue(PacketBuffer data, ObjectTracker resolver, Type destType) {
			if (destType.IsArray) {
				throw new InvalidOperationException("Unexpected array type.");
			}
			if (destType == typeof(string)) {
				return data.ReadString();
			}
			if (destType.IsValueType) {
				if (destType == typeof(bool)) {
					return data.ReadInt32() != 0;
				}
				if (destType == typeof(byte)) {
					return data.ReadByte();
				}
				if (destType == typeof(Int16)) {
					return (Int16)data.ReadInt32();
				}
				if (destType == typeof(Int32)) {
					return data.ReadInt32();
				}
				if (destType == typeof(Int64)) {
					return data.ReadInt64();
				}
				if (destType == typeof(DateTime)) {
					return new DateTime(data.ReadInt64(), DateTimeKind.Utc);
				}
				if (destType == typeof(TimeSpan)) {
					return new TimeSpan(data.ReadInt64());
				}
				throw new InvalidOperationException("Unsuported type.");
			} else if (typeof(IDataObject).IsAssignableFrom(destType) || HasByValueAttribute(destType)) {
				// Needs a public parameterless constructor. Names that match no field, or match
				// only a read-only property, have their value read and skipped.
				object result = Activator.CreateInstance(destType);
				while (true) {
					string fieldName = data.ReadString();
					if (fieldName.Length == 0) {
						break;
					}
					var buffer = data.ReadBinaryString();
					var field = destType.GetField(fieldName);
					if (field != null) {
						object value = Deserialize(resolver, field.FieldType, buffer);
						field.SetValue(result, value);
					} else {
						var property = destType.GetProperty(fieldName);
						if (property != null) {
							if (property.CanWrite) {
								object value = Deserialize(resolver, property.PropertyType, buffer);
								property.SetValue(result, value, null);
							}
						}
					}
				}
				return result;
			} else {
				// The payload must be empty for null or exactly 16 bytes of id.
				byte[] buffer = data.ReadBinaryString();
				if (buffer.Length == 0) {
					return null;
				}
				if (buffer.Length != 16) {
					throw new InvalidOperationException("Bad block length.");
				}
				Guid id = new Guid(buffer);
				return resolver.ResolveObject(id, destType);
			}
		}

		public static bool HasByValueAttribute(Type type) {
			// Counts inherited attributes and needs ByValue set; an attribute with ByValue false
			// does not mark the type.
			foreach (object attr in type.GetCustomAttributes(typeof(ByValueAttribute), true)) {
				ByValueAttribute attribute = attr as ByValueAttribute;
				if (attribute != null) {
					if (attribute.ByValue) {
						return true;
					}
				}
			}
			return false;
		}
	}
}
