using System;
using System.Collections.Generic;
using Prilario.Net;
using Xunit;

namespace Pipes.Tests {
	public class UserStoreTests {
		private static SshUserCollection CreateStore() {
			var users = new SshUserCollection();
			users.Add(new SshUser("Alice", "secret", "/tmp"));
			return users;
		}

		[Fact]
		public void LookupIgnoresCase() {
			var users = CreateStore();
			Assert.Equal("Alice", users["aLICE"].Name);
			Assert.Null(users["bob"]);
		}

		[Fact]
		public void DuplicateNameInAnotherCaseIsRefused() {
			var users = CreateStore();
			Assert.Throws<InvalidOperationException>(() => users.Add(new SshUser("ALICE", "other", "/tmp")));
			Assert.Equal(1, users.Count);
		}

		[Fact]
		public void ReplacingByIndexWithAnotherEntrysNameChangesNothing() {
			var users = CreateStore();
			users.Add(new SshUser("Bob", "other", "/tmp"));
			IList<SshUser> list = users;
			Assert.Throws<InvalidOperationException>(() => list[1] = new SshUser("ALICE", "x", "/tmp"));
			Assert.Equal("Bob", users[1].Name);
			Assert.Same(users[1], users["bob"]);
		}

		[Theory]
		[InlineData("alice", "secret", true)]
		[InlineData("alice", "wrong", false)]
		[InlineData("bob", "secret", false)]
		public void PasswordSignIn(string user, string password, bool signedIn) {
			IUserStore store = CreateStore();
			IConnector session = store.Authenticate(user, "ssh-connection", new PasswordCredential(new SecretString(password)));
			Assert.Equal(signedIn, session != null);
		}
	}
}
