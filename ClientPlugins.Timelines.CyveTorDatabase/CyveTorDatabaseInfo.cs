namespace ClientPlugins.Timelines.CyveTorDatabase
{
	/// <summary>
	/// A CyveTor database file and its password; equal when both are equal.
	/// </summary>
	public class CyveTorDatabaseInfo
	{
		public CyveTorDatabaseInfo(string path, string password)
		{
			Path = path;
			Password = password;
		}

		public string Path { get; private set; }
		public string Password { get; private set; }

		public override bool Equals(object obj)
		{
			var other = obj as CyveTorDatabaseInfo;
			return other != null && other.Path == Path && other.Password == Password;
		}

		/// <summary>
		/// Null hashes like an empty string so hashing never throws; equal instances still get
		/// equal hashes.
		/// </summary>
		public override int GetHashCode()
		{
			return (Path ?? "").GetHashCode() ^ (Password ?? "").GetHashCode();
		}
	}
}
