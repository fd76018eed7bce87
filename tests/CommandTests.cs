/*
 * Runs shell-like commands through the shared server fixture and checks the text and status they
 * return and what they leave on disk. Make builds a uniquely named folder under the fixture root.
 * Run puts that folder's name into the command line, and Tree reads the folder back as one string,
 * so each test compares the disk before and after. The fixture's Run result is read as standard
 * output, error text and exit status, in that order.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Renci.SshNet;
using Xunit;

namespace Pipes.Tests {
	/// <summary>
	/// The exec commands through the running server. Each test works in a fresh folder of the root,
	/// "{0}" in a command line standing for it; the files hold their own names.
	/// </summary>
	public class CommandTests : IClassFixture<ServerFixture> {
		private const string Ok = "";
		private readonly ServerFixture m_server;

		public CommandTests(ServerFixture server) {
			m_server = server;
		}

		private string Make(params string[] entries) {
			// "t" plus eight hex digits of a new GUID, unique per call, so tests never share a
			// folder.
			string name = "t" + Guid.NewGuid().ToString("N").Substring(0, 8);
			// Entries ending in '/' are directories; the others are files, created with their
			// parent folders and holding their own entry text, so "sub/a.txt" contains "sub/a.txt"
			// and "abc.txt" is 7 bytes long. The added "/" entry trims to an empty name and so
			// creates the test folder itself even when no entries are given.
			foreach (string entry in entries.Concat(new[] { "/" })) {
				string path = Path.Combine(m_server.Root, name, entry.TrimEnd('/'));
				Directory.CreateDirectory(entry.EndsWith("/") ? path : Path.GetDirectoryName(path));
				if (!entry.EndsWith("/")) {
					File.WriteAllText(path, entry);
				}
			}
			return name;
		}

		private string Tree(string name) {
			string folder = Path.Combine(m_server.Root, name);
			// Relative paths of every file and folder below the test folder, sorted ordinally and
			// joined by spaces.
			return string.Join(" ", Directory.GetFileSystemEntries(folder, "*", SearchOption.AllDirectories)
				.Select(p => p.Substring(folder.Length + 1)).OrderBy(p => p, StringComparer.Ordinal));
		}

		private Tuple<string, string, int> Run(string format, string name) {
			return m_server.Run(string.Format(format, name));
		}

		[Theory]
		[InlineData("ls {0}", "a.txt\nb.txt\nsub\n")]
		[InlineData("dir {0}", "a.txt\nb.txt\nsub\n")]
		[InlineData("ls {0}/*.txt", "a.txt\nb.txt\n")]
		[InlineData("ls {0}/nope {0}/b.txt", "b.txt\n")]
		public void LsListsTheNamesAndSkipsMissingPaths(string line, string expected) {
			// The line with a missing path still exits 0 with empty error text; the missing path
			// only drops out of the listing.
			string d = Make("a.txt", "b.txt", "sub/");
			Assert.Equal(Tuple.Create(expected, Ok, 0), Run(line, d));
		}

		[Theory]
		[InlineData("-l", @"\w{3} \d\d \d\d:\d\d")]
		[InlineData("--full-time", @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{9} \+0000")]
		[InlineData("-l --full-time", @"\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{9} \+0000")]
		public void LsLongFormatsListEveryEntryWithDotsOnItsOwnLine(string options, string time) {
			string d = Make("abc.txt", "sub/");
			string dir = "drwxr-xr-x 1 alice alice +\\d+ " + time + " ";
			Tuple<string, string, int> result = Run("ls " + options + " {0}", d);
			// "." and ".." come first with directory rights; the file's size 7 is the length of
			// the name Make wrote into it, and the time must match the pattern for the given
			// options.
			Assert.Matches("^" + dir + "\\.\n" + dir + "\\.\\.\n-rw-r--r-- 1 alice alice +7 " + time + " abc\\.txt\n" + dir + "sub\n$", result.Item1);
			Assert.Equal(Tuple.Create(Ok, 0), Tuple.Create(result.Item2, result.Item3));
		}

		[Theory]
		[InlineData("mkdir {0}/m {0}/n", "a.txt b.txt c m n sub")]
		[InlineData("rmdir {0}/c", "a.txt b.txt sub")]
		[InlineData("mv {0}/a.txt {0}/z.txt", "b.txt c sub z.txt")]
		[InlineData("mv {0}/c {0}/e", "a.txt b.txt e sub")]
		[InlineData("mv {0}/a.txt {0}/sub", "b.txt c sub sub/a.txt")]
		[InlineData("mv {0}/c {0}/sub", "a.txt b.txt sub sub/c")]
		[InlineData("mv {0}/a.txt {0}/b.txt {0}/sub", "c sub sub/a.txt sub/b.txt")]
		[InlineData("mv -t {0}/sub {0}/a.txt {0}/b.txt", "c sub sub/a.txt sub/b.txt")]
		[InlineData("mv --target-directory={0}/sub {0}/a.txt {0}/b.txt", "c sub sub/a.txt sub/b.txt")]
		[InlineData("mv --target-directory={0}/sub {0}/a.txt", "b.txt c sub sub/a.txt")]
		[InlineData("frobnicate {0}/a.txt", "a.txt b.txt c sub")]
		public void CommandsChangeTheDiskQuietly(string line, string tree) {
			string d = Make("a.txt", "b.txt", "c/", "sub/");
			// Every line here must give no output, no error and status 0, including the unknown
			// command, which also leaves the tree unchanged.
			Assert.Equal(Tuple.Create(Ok, Ok, 0), Run(line, d));
			Assert.Equal(tree, Tree(d));
		}

		[Theory]
		[InlineData("rm {0}/a.txt", Ok, 0, "b.txt c.log sub sub/a.txt")]
		[InlineData("rm {0}/*.txt", Ok, 0, "c.log sub sub/a.txt")]
		[InlineData("rm {0}/*", "rm: cannot remove `/{0}/sub': Is a directory\n", 1, "sub sub/a.txt")]
		[InlineData("rm -r {0}/*", Ok, 0, "")]
		[InlineData("rm -rv {0}/sub", "removed `/{0}/sub/a.txt'\nremoved `/{0}/sub'\n", 0, "a.txt b.txt c.log")]
		public void RmRemovesFilesMatchesAndTreesWithR(string line, string error, int status, string tree) {
			string d = Make("a.txt", "b.txt", "c.log", "sub/a.txt");
			// The folder name also goes into the expected error, because messages show the virtual
			// path "/name/...". For "rm *" the files still go and only the directory fails, with
			// status 1; with -rv the file is reported before the directory that held it.
			Assert.Equal(Tuple.Create(Ok, string.Format(error, d), status), Run(line, d));
			Assert.Equal(tree, Tree(d));
		}

		[Fact]
		public void RmRLeavesSiblingsWithTheSameChildNames() {
			// x and y hold the same relative names, so a removal that matched by name instead of
			// by path would also empty y.
			string d = Make("x/a.txt", "x/sub/a.txt", "y/a.txt", "y/sub/a.txt");
			Assert.Equal(Tuple.Create(Ok, Ok, 0), Run("rm -r {0}/x", d));
			Assert.Equal("y y/a.txt y/sub y/sub/a.txt", Tree(d));
		}

		[Theory]
		[InlineData("cp {0}/a.txt {0}/n.txt", "cp: copy not supported yet", 127)]
		[InlineData("passwd", "passwd: Password changing not supported yet.", 127)]
		[InlineData("mkdir {0}/a.txt", "mkdir: error in `mkdir': File exists", 127)]
		[InlineData("rm", "rm: missing operand", 1)]
		[InlineData("rm {0}/sub", "rm: cannot remove `/{0}/sub': Is a directory", 1)]
		[InlineData("rm -f {0}/ro.txt", "rm: cannot remove `/{0}/ro.txt': Is read-only", 1)]
		[InlineData("rm {0}/nope {0}/a.txt", "rm: cannot remove `/{0}/nope': No such file or directory", 1)]
		[InlineData("mv {0}/a.txt", "mv: missing operand", 1)]
		[InlineData("mv {0}/a.txt {0}/b.txt", "mv: cannot move `/{0}/b.txt': Target already exists", 127)]
		[InlineData("mv {0}/a.txt {0}/b.txt {0}/c.log", "mv: cannot move multiple items to a single file", 1)]
		[InlineData("mv {0}/sub {0}/a.txt", "mv: cannot move `/{0}/sub': Target is a file", 1)]
		[InlineData("mv {0}/nope {0}/sub", "mv: cannot move `/{0}/nope': No such file or directory", 1)]
		[InlineData("mv -t {0}/sub --target-directory={0}/sub {0}/a.txt", "mv: duplicate target", 1)]
		public void RefusedCommandsSayWhyAndLeaveTheDisk(string line, string error, int status) {
			string d = Make("a.txt", "b.txt", "c.log", "ro.txt", "sub/");
			string readOnly = Path.Combine(m_server.Root, d, "ro.txt");
			// Made read-only so that "rm -f" can be checked to refuse it; the finally clears the
			// flag even when an assertion fails.
			File.SetAttributes(readOnly, FileAttributes.ReadOnly);
			try {
				// Each expected error gets a newline added here, and afterwards the tree must be
				// exactly as Make built it.
				Assert.Equal(Tuple.Create(Ok, string.Format(error, d) + "\n", status), Run(line, d));
				Assert.Equal("a.txt b.txt c.log ro.txt sub", Tree(d));
			} finally {
				File.SetAttributes(readOnly, FileAttributes.Normal);
			}
		}

		[Fact]
		public void MvForceReplacesTheTargetAndVerboseTellsIt() {
			string d = Make("a.txt", "b.txt");
			// -f first removes b.txt, then a.txt is moved onto that name; the content check below
			// shows b.txt now holds a.txt's text.
			Assert.Equal(Tuple.Create(Ok, string.Format("removed `/{0}/b.txt'\nmoved `/{0}/a.txt'\n", d), 0), Run("mv -fv {0}/a.txt {0}/b.txt", d));
			Assert.Equal("b.txt", Tree(d));
			Assert.Equal("a.txt", File.ReadAllText(Path.Combine(m_server.Root, d, "b.txt")));
		}

		[Fact]
		public void PathsAboveTheRootStayInsideIt() {
			string d = Make("a.txt");
			// The leading newline lets the first line match the "\n name \n" pattern like any
			// other line; the three ".." steps stop at the virtual root.
			string listing = "\n" + Run("ls ../../..", d).Item1;
			Assert.Contains("\n" + d + "\n", listing);
			Assert.DoesNotContain("pipes.conf", listing);
			// rm -r on the root empties it but refuses to remove the root itself, exiting 127; the
			// settings file in the fixture folder, outside the root, must survive.
			Assert.Equal(Tuple.Create(Ok, "rm: error in `rm': Device or resource busy\n", 127), Run("rm -r ../..", d));
			Assert.Empty(Directory.GetFileSystemEntries(m_server.Root));
			Assert.True(File.Exists(Path.Combine(m_server.Folder, "pipes.conf")));
		}

		[Fact]
		public void ASecondCommandOnTheSameConnectionRuns() {
			string d = Make();
			using (SshClient client = m_server.Connect()) {
				// Both commands share one connection, so the second passes only if the session
				// still serves commands after the first has completed.
				SshCommand first = client.RunCommand("mkdir " + d + "/n");
				SshCommand second = client.RunCommand("ls " + d);
				Assert.Equal(Tuple.Create(0, "n\n", 0), Tuple.Create(first.ExitStatus, second.Result, second.ExitStatus));
			}
		}

		/// <summary>
		/// SSH.NET 2020.0.2 sends single channel requests only from its internal channel session,
		/// reached here by reflection; each method returns whether the server replied success.
		/// </summary>
		[Theory]
		[InlineData("SendExecRequest", true, "ls")]
		[InlineData("SendEnvironmentVariableRequest", true, "LANG", "C")]
		[InlineData("SendShellRequest", false)]
		[InlineData("SendSubsystemRequest", false, "sftp")]
		public void OnlyExecAndEnvRequestsAreAcceptedAndTheConnectionGoesOn(string method, bool accepted, params object[] args) {
			string d = Make("a.txt");
			using (SshClient client = m_server.Connect()) {
				Assembly ssh = typeof(BaseClient).Assembly;
				object session = typeof(BaseClient).GetProperty("Session", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(client);
				// A session channel is created and opened through the internal interfaces, so it
				// has sent no request yet.
				object channel = ssh.GetType("Renci.SshNet.ISession").GetMethod("CreateChannelSession").Invoke(session, null);
				Type type = ssh.GetType("Renci.SshNet.Channels.IChannelSession");
				type.GetMethod("Open").Invoke(channel, null);
				Assert.Equal(accepted, type.GetMethod(method).Invoke(channel, args));
				((IDisposable)channel).Dispose();
				// After the request and the channel's disposal, a plain command on the same client
				// must still work, whether the request was accepted or refused.
				Assert.Equal("a.txt\n", client.RunCommand("ls " + d).Result);
			}
		}
	}
}
