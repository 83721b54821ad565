/*
 * Chooses and serves connection managers from a configuration loaded once per process. Get loads
 * the dradelor.Database section on first use and returns the caching or the simple implementation
 * according to the mode. Setting Mode also switches how DbOpen opens and closes connections.
 */
namespace dradelor.Database
{
	using System;
	using System.Data;
	using System.Collections;

	public enum DbManagerMode
	{
		CacheConnections = 0,
		DoNotCacheConnections = 1
	}

	public abstract class DbManager : IEnumerable
	{
		protected internal static Configuration _config = null;

		private static object _locker = new object();

		private static DbManagerMode _mode = DbManagerMode.CacheConnections;

		#region Properties

		public static DbManagerMode Mode
		{
			get
			{
				return _mode;
			}

			set
			{
				_mode = value;

				if (_mode == DbManagerMode.CacheConnections)
				{
					// Cached connections are shared between blocks, so DbOpen must leave open ones
					// alone and close only what it opened itself.
					DbOpen._multiOpen = true;
				}
				else if (_mode == DbManagerMode.DoNotCacheConnections)
				{
					DbOpen._multiOpen = false;
				}
			}
		}

		#endregion

		public abstract void Init();

		/// <summary>
		/// Gets connection by its name.
		/// Returns null if such connection is not exist or not defined.
		/// </summary>
		public abstract IDbConnection this[string name]
		{
			get;
		}

		public abstract IDbConnection Default
		{
			get;
		}

		public static DbManager Get()
		{
			Configure(false);

			switch (_mode)
			{
				case DbManagerMode.CacheConnections:
					return CachingDbManager.Get();

				case DbManagerMode.DoNotCacheConnections:
					return SimpleDbManager.Get();

				default:
					return null;
			}
		}

		protected virtual IDbConnection CreateConnection(ConnectionInfo info)
		{
			IDbConnection conn;

			// The two built-in types are created directly; any other type needs a public
			// parameterless constructor and must implement IDbConnection.
			if (info.ConnectionType.Equals(typeof(System.Data.SqlClient.SqlConnection)))
			{
				conn = new System.Data.SqlClient.SqlConnection();
			}
			else if (info.ConnectionType.Equals(typeof(System.Data.OleDb.OleDbConnection)))
			{
				conn = new System.Data.OleDb.OleDbConnection();				
			}
			else
			{
				conn = (IDbConnection)System.Activator.CreateInstance(info.ConnectionType);
			}

			conn.ConnectionString = info.ConnectionString;

			return conn;
		}

		public static void Configure(bool forceReload)
		{
			lock(_locker)
			{
				// Under the lock, only the first caller or a forced reload reads the section, so
				// concurrent first calls load it once.
				if(_config == null || forceReload)
				{
					Configure((Configuration) System.Configuration.ConfigurationSettings.GetConfig("dradelor.Database"));
				}
			}
		}

		public static void Configure(Configuration config)
		{
			// reset all instances because config is changed
			CachingDbManager.ResetAll();

			_config = config;

			Mode = _config.Mode;
		}

		/// <summary>
		/// Enumerating walks every configured connection through the indexer, so in caching mode it
		/// creates and caches each one.
		/// </summary>
		public IEnumerator GetEnumerator()
		{
			return new DbManagerEnumerator(this);
		}
	}
}
