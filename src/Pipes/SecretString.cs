namespace Pipes {
	/// <summary>
	/// A secret text such as a password.
	/// </summary>
	internal class SecretString {
		private readonly string m_value;

		public SecretString(string value) {
			m_value = value;
		}

		public string GetString() {
			return m_value;
		}
	}

	/// <summary>
	/// A password given to sign in.
	/// </summary>
	internal class PasswordCredential {
		private readonly SecretString m_password;

		public PasswordCredential(SecretString password) {
			m_password = password;
		}

		public SecretString Password {
			get { return m_password; }
		}

		/// <summary>
		/// Returns true when both passwords are equal.
		/// </summary>
		public bool CheckPassword(PasswordCredential other) {
			return m_password.GetString() == other.m_password.GetString();
		}
	}
}
