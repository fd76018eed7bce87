using System; 
using Pipes; 

 
namespace Prilario.Net 

{ 

	/// <summary>
	/// Represents a user.
	/// </summary>

	public class SshUser 

	{ 

		private readonly string _name; 

		private readonly string _password; 

		private readonly string _virtualRoot; 

 

 

		/// <summary>
		/// Initializes a new instance of the <see cref="SshUser"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="authenticationMethod">Authentication method.</param>
		/// <param name="virtualRoot">Virtual root.</param>
		public SshUser( string name, AuthenticationMethod authenticationMethod, string virtualRoot ) 

		{ 

			if (name == null) 

				throw new ArgumentNullException("name"); 

 

			// Only Windows logon is accepted here. Password accounts use the other constructor.
			if (authenticationMethod != AuthenticationMethod.Windows) 

				throw new ArgumentOutOfRangeException("authenticationMethod"); 

 

			if (virtualRoot == null) 

				throw new ArgumentNullException("virtualRoot"); 

 

			_name = name; 

			// A null password marks the account as a Windows logon, and
			// GetRoot(PasswordCredential) branches on it.
			_password = null; 

			_virtualRoot = virtualRoot; 

		} 

 

 

		/// <summary>
		/// Initializes a new instance of the <see cref="SshUser"/> class.
		/// </summary>
		/// <param name="name">Name.</param>
		/// <param name="password">Password.</param>
		/// <param name="virtualRoot">Virtual root.</param>
		public SshUser( string name, string password, string virtualRoot ) 

		{ 

			if (name == null) 

				throw new ArgumentNullException("name"); 

 

			if (password == null) 

				throw new ArgumentNullException("password"); 

 

			if (virtualRoot == null) 

				throw new ArgumentNullException("virtualRoot"); 

 

			_name = name; 

			_password = password; 

			_virtualRoot = virtualRoot; 

		} 

 

 

		/// <summary>
		/// Gets the name.
		/// </summary>
		public string Name 

		{ 

			get 

			{ 

				return _name; 

			} 

		} 

 

 
		// returns user token on success; NULL on failure 

		private ImpersonatedUser PasswordLogon( string password ) 

		{ 

			try 

			{ 

				return ImpersonatedUser.Logon(_name, password); 

			} 

			catch (ApplicationException ex) 

			{ 

				Console.WriteLine(ex); 

				return null; 

			} 

		} 

 

 

		internal bool IsAllowed( KeyPair key ) 

		{ 

			return false; 

		} 

 

 

		internal FileAccessContext GetRoot( KeyPair key ) 

		{ 

			if ( !this.IsAllowed(key) ) 

				return null; 

 

			return new FileAccessContext( new UserFileSystemRoot(this, _name) ); 

		} 

 
 
		private class UserFileSystemRoot: IPathContext 

		{ 

			private readonly SshUser _parent; 

			private readonly string _directory; 

 

 

			public UserFileSystemRoot( SshUser parent, string directory ) 

			{ 

				_parent     = parent; 

				_directory  = directory; 

			} 

 

 

			public string HomeDirectory 

			{ 

				get 

				{ 

					return _directory; 

				} 

			} 

 

 

			public IFileSystem GetFileSystem() 

			{ 

				// Every call builds a new file system over the account's virtual root, whatever
				// the home directory is.
				return new UserFileSystem( _parent._virtualRoot, new HostPathInfo() ); 

			} 

 

 

			public string GetWorkingPath() 

			{ 

				// Sessions always start at the virtual root.
				return "/"; 

			} 

		} 

 

 

		internal FileAccessContext GetRoot( PasswordCredential data ) 

		{ 

			// For a Windows account the supplied password is checked by a real logon, not against
			// a stored value.
			if (_password == null) 

			{ 

				ImpersonatedUser logon = PasswordLogon(data.Password.GetString()); 
				if (logon == null) 
					return null; 
				string user = logon.Name; 
				// Expects a qualified name such as "DOMAIN\name". The second backslash-separated
				// part becomes the home directory, and a name without a backslash throws
				// IndexOutOfRangeException.
				string home = user.Split('\\')[1]; 
				// Only the name is needed, so the token is disposed at once.
				logon.Dispose(); 
				return new FileAccessContext(new UserFileSystemRoot(this, home)); 

			} 

 

 
			if ( !data.CheckPassword( new PasswordCredential( new SecretString(_password) ) ) ) 

				return null; 

			// A password account gets a home directory named after the account name as stored.
			return new FileAccessContext( new UserFileSystemRoot(this, _name) ); 

		} 

 

		/// <summary>
		/// Returns the root of this Windows account when the identity names it; otherwise null.
		/// </summary>
		internal FileAccessContext GetRoot( System.Security.Principal.WindowsIdentity identity )
		{
			// The identity name is qualified, such as "DOMAIN\name"; only the part after the
			// backslash is compared with the account name.
			string name = identity.Name.Substring(identity.Name.IndexOf('\\') + 1);
			if (_password != null || !String.Equals(_name, name, StringComparison.OrdinalIgnoreCase))
				return null;

			return new FileAccessContext( new UserFileSystemRoot(this, name) );
		}

	} 

}
