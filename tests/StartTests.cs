using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Pipes.Tests {
	public class StartTests : IClassFixture<ServerFixture> {
		private readonly ServerFixture m_server;

		public StartTests(ServerFixture server) {
			m_server = server;
		}

		[Fact]
		public void TwoClientsAtOnceListTheRoot() {
			File.WriteAllText(Path.Combine(m_server.Root, "start.txt"), "x");
			Task<Tuple<string, string, int>>[] runs = { Task.Run(() => m_server.Run("ls -l")), Task.Run(() => m_server.Run("ls")) };
			Assert.Contains(" alice alice ", runs[0].Result.Item1);
			Assert.Contains("start.txt", runs[0].Result.Item1);
			Assert.Equal("start.txt\n", runs[1].Result.Item1);
		}

		[Fact]
		public void DuplicateUserStopsTheStartNamingTheLine() {
			string file = Path.GetTempFileName();
			File.WriteAllText(file, "# users\nuser = bob a b\nuser = BOB c d\n");
			try {
				FormatException error = Assert.Throws<FormatException>(() => Program.Start(file));
				Assert.StartsWith(file + "(3):", error.Message);
			} finally {
				File.Delete(file);
			}
		}
	}
}
