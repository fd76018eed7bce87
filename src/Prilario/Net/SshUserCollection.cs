using System; 
using Pipes; 


namespace Prilario.Net 
{ 
	/// <summary>
	/// The user store that signs users in: every check goes through the user of that name.
	/// </summary>
	internal class SshUserCollection: UserCollection, IUserStore 
	{ 
		/// <summary>
		/// Only the connection service is offered.
		/// </summary>
		public bool IsAllowed( string user, string service ) 
		{ 
			return service == "ssh-connection"; 
		} 


		/// <summary>
		/// Checks whether the user accepts the key.
		/// </summary>
		public bool CanAuthenticate( string user, string service, KeyPair key ) 
		{ 
			SshUser found = this[user]; 
			if (found == null) 
				return false; 

			return found.IsAllowed(key); 
		} 


		/// <summary>
		/// Signs in the Windows account of a named pipe client; any other socket gives null.
		/// </summary>
		public IConnector Authenticate( string user, string service, ISocket socket ) 
		{ 
			SshUser found = this[user]; 
			NamedPipeConnection pipe = socket as NamedPipeConnection; 
			if (found == null || pipe == null) 
				return null; 

			using (System.Security.Principal.WindowsIdentity identity = pipe.GetClientIdentity()) 
			{ 
				return found.GetRoot(identity); 
			} 
		} 


		/// <summary>
		/// Signs in with a key.
		/// </summary>
		public IConnector Authenticate( string user, string service, KeyPair key ) 
		{ 
			SshUser found = this[user]; 
			if (found == null) 
				return null; 

			return found.GetRoot(key); 
		} 


		/// <summary>
		/// Signs in with a password.
		/// </summary>
		public IConnector Authenticate( string user, string service, PasswordCredential credential ) 
		{ 
			SshUser found = this[user]; 
			if (found == null) 
				return null; 

			return found.GetRoot(credential); 
		} 


		/// <summary>
		/// Returns null, so the handler's own password prompt is used.
		/// </summary>
		public IAuthenticator CreateAuthenticator( string user, string service ) 
		{ 
			return null; 
		} 


		/// <summary>
		/// Password changing is not supported, so it is always refused.
		/// </summary>
		public bool ChangePassword( string user, PasswordCredential oldCredential, PasswordCredential newCredential ) 
		{ 
			return false; 
		} 
	} 
}
