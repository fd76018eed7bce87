using System.Collections.Generic;
using System.Text;

namespace Pipes {
	/// <summary>
	/// A shell command line split into the command name, options and arguments. Words are split at
	/// whitespace; double and single quotes group, and a backslash outside single quotes takes the
	/// next character literally. Before a "--" word, every word starting with "-" (but "-" alone)
	/// is an option: "-abc" sets the flags a, b and c, "--name=value" sets name to value and
	/// "--name" sets name to "". Short options never take a value.
	/// </summary>
	internal class ProcessStartInfo {
		private readonly string m_fileName = "";
		private readonly List<string> m_arguments = new List<string>();
		private readonly Dictionary<string, string> m_options = new Dictionary<string, string>();

		public ProcessStartInfo(string commandLine) {
			List<string> words = Split(commandLine);
			bool options = true;
			for (int i = 0; i < words.Count; i++) {
				string word = words[i];
				if (i == 0) {
					m_fileName = word;
				} else if (options && word == "--") {
					options = false;
				} else if (options && word.StartsWith("--")) {
					int equals = word.IndexOf('=');
					if (equals < 0) {
						m_options[word.Substring(2)] = "";
					} else {
						m_options[word.Substring(2, equals - 2)] = word.Substring(equals + 1);
					}
				} else if (options && word.Length > 1 && word[0] == '-') {
					for (int j = 1; j < word.Length; j++) {
						m_options[word[j].ToString()] = "";
					}
				} else {
					m_arguments.Add(word);
				}
			}
		}

		/// <summary>
		/// The command name: the first word, or "" for an empty command line.
		/// </summary>
		public string FileName {
			get { return m_fileName; }
		}

		public List<string> Arguments {
			get { return m_arguments; }
		}

		/// <summary>
		/// The option's value, "" for a flag, or null when the option was not given.
		/// </summary>
		public string GetOption(string name) {
			string value;
			return m_options.TryGetValue(name, out value) ? value : null;
		}

		private static List<string> Split(string commandLine) {
			List<string> words = new List<string>();
			StringBuilder word = new StringBuilder();
			bool inWord = false;
			char quote = '\0';
			for (int i = 0; i < commandLine.Length; i++) {
				char c = commandLine[i];
				if (c == '\\' && quote != '\'' && i + 1 < commandLine.Length) {
					word.Append(commandLine[++i]);
					inWord = true;
				} else if (quote != '\0') {
					if (c == quote) {
						quote = '\0';
					} else {
						word.Append(c);
					}
				} else if (c == '"' || c == '\'') {
					quote = c;
					inWord = true;
				} else if (char.IsWhiteSpace(c)) {
					if (inWord) {
						words.Add(word.ToString());
						word.Length = 0;
						inWord = false;
					}
				} else {
					word.Append(c);
					inWord = true;
				}
			}
			if (inWord) {
				words.Add(word.ToString());
			}
			return words;
		}
	}
}
