/*
 * Tests the virtual file system, and the command-line parsing and listing formatting used with it,
 * without a server. Each test gets a new class instance and so a fresh random folder under the
 * temp path, holding sub/ and three one-byte files; Dispose removes it again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Xunit;

namespace Pipes.Tests {
	public class FileSystemTests : IDisposable {
		private readonly string m_root;
		private readonly UserFileSystem m_fileSystem;

		public FileSystemTests() {
			m_root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(Path.Combine(m_root, "sub"));
			foreach (string name in new[] { "a.txt", "b.txt", "c.log" }) {
				File.WriteAllText(Path.Combine(m_root, name), "x");
			}
			// The temp folder is the virtual root, so "/" in a path means m_root.
			m_fileSystem = new UserFileSystem(m_root, new HostPathInfo());
		}

		public void Dispose() {
			Directory.Delete(m_root, true);
		}

		[Theory]
		[InlineData("ls -abc x", "b", "")]
		[InlineData("ls -abc x", "abc", null)]
		[InlineData("ls --name=a=b x", "name", "a=b")]
		[InlineData("ls --name x", "name", "")]
		[InlineData("ls -- -a", "a", null)]
		[InlineData("ls \"-a\"", "a", "")]
		public void OptionsFollowTheShellRules(string commandLine, string option, string expected) {
			// "-abc" is a cluster of single-letter options, so "b" is set and "abc" is not.
			// "--name=a=b" splits at the first '=', after "--" nothing is an option, and a quoted
			// "-a" still counts as one. An option set without a value gives "".
			Assert.Equal(expected, new ProcessStartInfo(commandLine).GetOption(option));
		}

		[Theory]
		[InlineData("cp \"a b\" 'c d' \"\"", "a b|c d|")]
		[InlineData("cp a\\ b \"c\\\"d\" 'e\\f'", "a b|c\"d|e\\f")]
		[InlineData("cp -x - a -- -y --z", "-|a|-y|--z")]
		public void ArgumentsAreTheWordsThatAreNotOptions(string commandLine, string expected) {
			ProcessStartInfo psi = new ProcessStartInfo(commandLine);
			Assert.Equal("cp", psi.FileName);
			// Double quotes and backslash escape spaces and quotes, single quotes keep a backslash
			// as it is, a lone "-" is an argument, and "" gives an empty one.
			Assert.Equal(expected, string.Join("|", psi.Arguments));
		}

		[Theory]
		[InlineData("/a/b", "c", "/a/b/c")]
		[InlineData("/a/b", "/x", "/x")]
		[InlineData("/a", "\\x\\y", "/x/y")]
		[InlineData("/a/b", "./c/../d/", "/a/b/d")]
		[InlineData("/a/b", "../../../../x", "/x")]
		[InlineData("", "", "/")]
		public void CombinePathNormalisesAndStaysInTheRoot(string basePath, string path, string expected) {
			// Each ".." past the root is dropped, so "../../../../x" from /a/b gives /x.
			Assert.Equal(expected, m_fileSystem.CombinePath(basePath, path));
		}

		[Fact]
		public void FullPathNeverLeavesTheRoot() {
			// "/../../etc" is clamped to the root before mapping, giving m_root joined with "etc".
			Assert.Equal(Path.Combine(m_root, "etc"), m_fileSystem.GetFullPath("/../../etc"));
		}

		[Theory]
		[InlineData("*", ". .. a.txt b.txt c.log sub")]
		[InlineData("*.txt", "a.txt b.txt")]
		[InlineData("?.log", "c.log")]
		public void OpenDirectoryListsMatchingEntries(string pattern, string expected) {
			List<string> names = new List<string>();
			using (FileTransferHandle handle = m_fileSystem.OpenDirectory("/", pattern)) {
				for (FileInformation info = m_fileSystem.ReadEntry(handle); info != null; info = m_fileSystem.ReadEntry(handle)) {
					names.Add(info.Filename);
				}
			}
			// Sorted again so the test checks which names match, not their order.
			names.Sort(StringComparer.Ordinal);
			Assert.Equal(expected, string.Join(" ", names));
		}

		[Fact]
		public void CreateDirectoryFailsWhenThePathExists() {
			Assert.Throws<IOException>(() => m_fileSystem.CreateDirectory("/a.txt"));
			Assert.Throws<IOException>(() => m_fileSystem.CreateDirectory("/sub"));
		}

		[Theory]
		[InlineData(0, 2020, "a.txt")]
		[InlineData(1, 2020, "-r--r--r-- 1 bob bob         42 Jan 05 10:20 a.txt")]
		[InlineData(1, 2021, "-r--r--r-- 1 bob bob         42 Jan 05  2020 a.txt")]
		[InlineData(2, 2020, "-r--r--r-- 1 bob bob         42 2020-01-05 10:20:30.123456700 +0000 a.txt")]
		public void FormatterWritesTheListingFormats(int listFormat, int nowYear, string expected) {
			DateTime time = new DateTime(2020, 1, 5, 10, 20, 30, DateTimeKind.Utc).AddTicks(1234567);
			FileInformation info = new FileInformation("a.txt", EntryType.File, FileFlags.ReadOnly, 42, time);
			StringBuilder buffer = new StringBuilder();
			// The 1234567 ticks add 0.1234567 s, printed as the nine digits "123456700"; a "now"
			// in 2021 shows the year instead of the clock time.
			FileInformationFormatter.Format(buffer, info, new DateTime(nowYear, 3, 1), false, "bob", listFormat);
			Assert.Equal(expected, buffer.ToString());
		}
	}
}
