namespace Pipes {
	/// <summary>
	/// The settings file's session limits, applied to each session. Times are in seconds; a limit
	/// below 10 seconds, or a byte limit of 0, turns its check off.
	/// </summary>
	internal class SessionSettings {
		public int InactivityTimeout = 600;
		public int KeepAliveInterval = 0;
		public int AuthenticationTimeout = 120;
		public int RekeyInterval = 3600;
		public long RekeyByteLimit = 1L << 30;
		public int MaxAttempts = 3;
		public string Banner;

		/// <summary>
		/// Takes one key of the settings file; false when the key is not a session setting.
		/// </summary>
		public bool Set(string key, string value) {
			switch (key) {
				case "idle-timeout":
					InactivityTimeout = int.Parse(value);
					return true;
				case "keep-alive":
					KeepAliveInterval = int.Parse(value);
					return true;
				case "auth-timeout":
					AuthenticationTimeout = int.Parse(value);
					return true;
				case "rekey-interval":
					RekeyInterval = int.Parse(value);
					return true;
				case "rekey-bytes":
					RekeyByteLimit = long.Parse(value);
					return true;
				case "attempts":
					MaxAttempts = int.Parse(value);
					return true;
				case "banner":
					Banner = value.Replace("\\n", "\n");
					return true;
				default:
					return false;
			}
		}
	}
}
