using System; 
using System.Collections; 
using System.Collections.Generic; 

 
namespace Prilario.Net 

{ 

	/// <summary>
	/// Base class for a read-write user collection.
	/// </summary>

	public abstract class UserCollection: IList<SshUser> 

	{ 

		/// <summary>
		/// Keeps insertion order and index positions. Every user in it also has an entry in
		/// _userIndex under its lower-case name.
		/// </summary>
		private readonly List<SshUser> _list; 

		/// <summary>
		/// Keyed by the lower-invariant name, so names are unique regardless of case: "Admin" and
		/// "admin" collide.
		/// </summary>
		private readonly Dictionary<string,SshUser> _userIndex; 

 

 

		/// <summary>

		/// Initializes a new instance of the <see cref="UserCollection"/> class.

		/// </summary>

		protected UserCollection() 

		{ 

			_list      = new List<SshUser>(); 

			_userIndex = new Dictionary<string,SshUser>(); 

		} 

 

 

		/// <summary>
		/// Adds a user to the collection.
		/// </summary>
		/// <param name="user">The user to add.</param>

		public void Add( SshUser user ) 

		{ 

			if (user == null) 

				throw new ArgumentNullException("user"); 

 

			string lowerName = user.Name.ToLowerInvariant(); 

			// Checked before either structure changes, so a duplicate leaves the collection
			// untouched.
			if (_userIndex.ContainsKey(lowerName)) 

				throw new InvalidOperationException("Another user with the same name is already present."); 

 

			_list.Add(user); 

			_userIndex.Add(lowerName, user); 

		} 

 

 

		void IList<SshUser>.Insert( int index, SshUser user ) 

		{ 

			if (user == null) 

				throw new ArgumentNullException("user"); 

 

			string lowerName = user.Name.ToLowerInvariant(); 

			if (_userIndex.ContainsKey(lowerName)) 

				throw new InvalidOperationException("Another user with the same name is already present."); 

 

			// Runs before the index update, so an out-of-range index throws with both structures
			// still unchanged.
			_list.Insert(index, user); 

			_userIndex.Add(lowerName, user); 

		} 

 

 

		/// <summary>
		/// Removes the specified user if present.
		/// </summary>
		/// <param name="user">User to be removed.</param>

		public bool Remove( SshUser user ) 

		{ 

			if (user == null) 

				throw new ArgumentNullException("user"); 

 

			// List removal compares by reference, so a different instance with the same name is
			// not removed and false is returned.
			if (!_list.Remove(user)) 

				return false; 

 

			_userIndex.Remove( user.Name.ToLowerInvariant() ); 

			return true; 

		} 

 

 

		/// <summary>
		/// Removes a user by its specified name if present.
		/// </summary>
		/// <param name="userName">Name of user to be removed.</param>

		public bool Remove( string userName ) 

		{ 

			if (userName == null) 

				throw new ArgumentNullException("userName"); 

 

			userName = userName.ToLowerInvariant(); 

			SshUser user; 

			if ( !_userIndex.TryGetValue(userName, out user) ) 

				return false; 

 

			_list.Remove(user); 

			_userIndex.Remove(userName); 

			return true; 

		} 

 

 

		void IList<SshUser>.RemoveAt( int index ) 

		{ 

			// Read before removal because the index key comes from the removed user's name.
			SshUser user = _list[index]; 

			_list.RemoveAt(index); 

			_userIndex.Remove( user.Name.ToLowerInvariant() ); 

		} 

 

 

		/// <summary>
		/// Clears the collection.
		/// </summary>

		public void Clear() 

		{ 

			_list.Clear(); 

			_userIndex.Clear(); 

		} 

 

 

		/// <summary>
		/// Checks whether the specified user is present.
		/// </summary>
		/// <param name="user">User.</param>

		public bool Contains( SshUser user ) 

		{ 

			if (user == null) 

				throw new ArgumentNullException("user"); 

 

			// Matches by name only, so this can be true for an instance that Remove(SshUser) would
			// not remove.
			return Contains(user.Name); 

		} 

 

 

		/// <summary>
		/// Checks whether the specified user is present.
		/// </summary>
		/// <param name="userName">User name.</param>
		public bool Contains( string userName ) 

		{ 

			if (userName == null) 

				throw new ArgumentNullException("userName"); 

 

			userName = userName.ToLowerInvariant(); 

			return _userIndex.ContainsKey(userName); 

		} 

 

 

		void ICollection<SshUser>.CopyTo( SshUser[] array, int arrayIndex ) 

		{ 

			_list.CopyTo(array, arrayIndex); 

		} 

 

 

		/// <summary>
		/// Returns the number of users present in the collection.
		/// </summary>
		public int Count 

		{ 

			get 

			{ 

				return _list.Count; 

			} 

		} 

 

 

		bool ICollection<SshUser>.IsReadOnly 

		{ 

			get 

			{ 

				return false; 

			} 

		} 

 

 

		/// <summary>
		/// Returns an enumerator.
		/// </summary>
		public IEnumerator<SshUser> GetEnumerator() 

		{ 

			return _list.GetEnumerator(); 

		} 

 

		IEnumerator IEnumerable.GetEnumerator() 

		{ 

			return GetEnumerator(); 

		} 

 

 

		/// <summary>
		/// Compares by reference, like Remove(SshUser).
		/// </summary>
		int IList<SshUser>.IndexOf( SshUser user ) 

		{ 

			return _list.IndexOf(user); 

		} 

 

 

		/// <summary>
		/// Returns user by its index.
		/// </summary>

		public SshUser this[int index] 		
		{ 
			get 
			{ 
				return _list[index]; 
			} 
		} 

 
		/// <summary>
		/// Returns a user by its name.
		/// </summary>

		public SshUser this[string userName] 
		{ 
			get 
			{ 
				if (userName == null) 
					throw new ArgumentNullException("userName"); 

	 
				userName = userName.ToLowerInvariant(); 

				SshUser user; 
				// An unknown name gives null rather than an exception.
				if ( !_userIndex.TryGetValue(userName, out user) ) 
					return null; 

	 
				return user; 

			} 

		} 

 

		SshUser IList<SshUser>.this[int index] 
		{ 
			get 
			{ 
				return _list[index]; 
			} 
			set 
			{ 
				SshUser existing = _list[index]; 
				if (existing == value) 
					return; 

				// A name that belongs to another entry is refused before either structure changes.
				SshUser other; 
				if (_userIndex.TryGetValue(value.Name.ToLowerInvariant(), out other) && other != existing) 
					throw new InvalidOperationException("Another user with the same name is already present."); 

	 
				// The old name is released first so that a replacement with the same name can be
				// added.
				_userIndex.Remove( existing.Name.ToLowerInvariant() 
					); 

				_list[index] = value; 
				_userIndex.Add(value.Name.ToLowerInvariant(), value); 
			} 
		} 

	} 

}
