using System;

namespace Pipes {
	/// <summary>
	/// A value given for a field is not valid.
	/// </summary>
	internal class ValidationException : Exception {
		private readonly FieldKind m_field;

		public ValidationException(FieldKind field, string message)
			: base(message) {
			m_field = field;
		}

		public FieldKind Field {
			get { return m_field; }
		}
	}
}
