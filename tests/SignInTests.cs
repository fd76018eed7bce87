using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using Xunit;
using SshConnectionInfo = Renci.SshNet.ConnectionInfo;

namespace Pipes.Tests {
	public class SignInTests : IClassFixture<ServerFixture> {
		private readonly ServerFixture m_server;

		public SignInTests(ServerFixture server) {
			m_server = server;
		}

		private SshClient Connect(SshConnectionInfo info) {
			var client = new SshClient(info);
			client.Connect();
			return client;
		}

		private SshClient Connect(params AuthenticationMethod[] methods) {
			return Connect(new SshConnectionInfo("127.0.0.1", m_server.Port, methods[0].Username, methods));
		}

		private static PasswordAuthenticationMethod Password(string password, string user = "alice") {
			return new PasswordAuthenticationMethod(user, password);
		}

		[Fact]
		public void PasswordSignsInAndRunsACommandAndAWrongOneIsRefused() {
			using (SshClient client = Connect(Password("secret"))) {
				Assert.Equal(0, client.RunCommand("ls").ExitStatus);
			}
			Assert.Throws<SshAuthenticationException>(() => Connect(Password("wrong")).Dispose());
		}

		[Theory]
		[InlineData("secret", true)]
		[InlineData("wrong", false)]
		public void KeyboardInteractivePasswordPrompt(string answer, bool signedIn) {
			var method = new KeyboardInteractiveAuthenticationMethod("alice");
			var prompts = new List<string>();
			method.AuthenticationPrompt += (sender, e) => {
				foreach (AuthenticationPrompt prompt in e.Prompts) {
					prompts.Add(prompt.Request);
					prompt.Response = answer;
				}
			};
			if (signedIn) {
				Connect(method).Dispose();
			} else {
				Assert.Throws<SshAuthenticationException>(() => Connect(method).Dispose());
			}
			Assert.Equal(new[] { "Password: " }, prompts);
		}

		[Fact]
		public void PublicKeyIsRefusedAndThePasswordAfterItSignsIn() {
			var key = new PrivateKeyFile(new MemoryStream(Encoding.ASCII.GetBytes(NewRsaKeyPem())));
			Assert.Throws<SshAuthenticationException>(() => Connect(new PrivateKeyAuthenticationMethod("alice", key)).Dispose());
			Connect(new PrivateKeyAuthenticationMethod("alice", key), Password("secret")).Dispose();
		}

		[Fact]
		public void NoneIsAnsweredWithTheMethodList() {
			SshAuthenticationException error = Assert.Throws<SshAuthenticationException>(() => Connect(new NoneAuthenticationMethod("alice")).Dispose());
			Assert.EndsWith("(password,publickey,keyboard-interactive).", error.Message);
		}

		[Fact]
		public void TheThirdFailureEndsTheConnection() {
			Connect(Password("wrong1"), Password("wrong2"), Password("secret")).Dispose();
			Assert.Throws<SshConnectionException>(() => Connect(Password("wrong1"), Password("wrong2"), Password("wrong3"), Password("secret")).Dispose());
		}

		[Fact]
		public void TheBannerComesOnceWithItsText() {
			var info = new SshConnectionInfo("127.0.0.1", m_server.Port, "alice", Password("wrong"), Password("secret"));
			var banners = new List<string>();
			info.AuthenticationBanner += (sender, e) => banners.Add(e.BannerMessage);
			Connect(info).Dispose();
			Assert.Equal(new[] { "Test banner\n" }, banners);
		}

		[Fact]
		public void PasswordChangeIsRefused() {
			// SSH.NET sends a change only after the server asks for one; this sets the new password
			// ("secret" again, so only the refusal of the change can make the sign-in fail) on its request.
			PasswordAuthenticationMethod method = Password("secret");
			object request = typeof(PasswordAuthenticationMethod).GetField("_requestMessage", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(method);
			request.GetType().GetProperty("NewPassword").GetSetMethod(true).Invoke(request, new object[] { Encoding.UTF8.GetBytes("secret") });
			Assert.Throws<SshAuthenticationException>(() => Connect(method).Dispose());
		}

		[Fact]
		public void UnknownUserIsRefused() {
			Assert.Throws<SshAuthenticationException>(() => Connect(Password("secret", "bob")).Dispose());
		}

		/// <summary>
		/// A new 1024-bit RSA key as a PKCS#1 PEM file.
		/// </summary>
		private static string NewRsaKeyPem() {
			RSAParameters p = new RSACryptoServiceProvider(1024).ExportParameters(true);
			var body = new List<byte>();
			foreach (byte[] value in new[] { new byte[1], p.Modulus, p.Exponent, p.D, p.P, p.Q, p.DP, p.DQ, p.InverseQ }) {
				body.AddRange(Der(2, value[0] >= 0x80 ? new byte[1].Concat(value).ToArray() : value));
			}
			return "-----BEGIN RSA PRIVATE KEY-----\n" + Convert.ToBase64String(Der(0x30, body.ToArray()), Base64FormattingOptions.InsertLineBreaks) +
				"\n-----END RSA PRIVATE KEY-----\n";
		}

		private static byte[] Der(byte tag, byte[] value) {
			var head = new List<byte> { tag };
			if (value.Length >= 256) {
				head.AddRange(new byte[] { 0x82, (byte)(value.Length >> 8) });
			} else if (value.Length >= 128) {
				head.Add(0x81);
			}
			head.Add((byte)value.Length);
			return head.Concat(value).ToArray();
		}
	}
}
