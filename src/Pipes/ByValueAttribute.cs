using System;

namespace Pipes {
	/// <summary>
	/// Marks an interface, class or method result as passed by value over the object link.
	/// </summary>
	[AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class | AttributeTargets.Method)]
	internal class ByValueAttribute : Attribute {
		public ByValueAttribute() {
			ByValue = true;
		}

		public string Name { get; set; }

		public bool ByValue { get; set; }
	}

	/// <summary>
	/// Marker for types that the serializer copies field by field.
	/// </summary>
	internal interface IDataObject {
	}
}
