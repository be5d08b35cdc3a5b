using System;
using System.Collections;
using System.Collections.Specialized;

namespace Cydemex.TalroZa.Server.DbCore
{
	/// <summary>
	/// Process-wide list of databases keyed case-insensitively by connection string.
	/// </summary>
	public class DbDatabases
	{
		private HybridDictionary _Databases;
		private static DbDatabases _databases;

		public static DbDatabases Databases
		{
			get
			{
				// The shared instance is created under a lock, so every thread gets the same one.
				lock (typeof(DbDatabases))
				{
					if (_databases == null)
					{
						_databases = new DbDatabases();
					}
					return _databases;
				}
			}
		}

		public ICollection Keys
		{
			get
			{
				lock (this)
				{
					// A copy, so a database added or removed meanwhile does not break the caller's loop.
					return new ArrayList(_Databases.Keys);
				}
			}
		}

		public void Add(DbDatabase database)
		{
			lock (this)
			{
				// Adding a database whose connection string is already present keeps the first
				// entry.
				if (!_Databases.Contains(database.ConnectionString))
				{
					_Databases.Add(database.ConnectionString, database);
				}
			}
		}

		public void Remove(DbDatabase database)
		{
			lock(this)
			{
				if (_Databases.Contains(database.ConnectionString))
				{
					_Databases.Remove(database.ConnectionString);
				}
			}
		}

		public DbDatabase this[string ConnectionString]
		{
			get
			{
				lock (this)
				{
					return _Databases[ConnectionString] as DbDatabase;
				}
			}
		}

		public DbDatabases()
		{
			_Databases = new HybridDictionary(true);
		}

	}
}
