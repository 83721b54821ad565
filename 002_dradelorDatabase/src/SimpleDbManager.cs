/*
 * Serves connections without caching. One static instance, shared by all threads, builds a new
 * connection object from the configuration on every lookup, and the caller opens and releases it,
 * for example with DbOpen.
 */
namespace dradelor.Database
{
	using System.Data;

	public class SimpleDbManager : DbManager
	{
		private static DbManager _instance;

		#region ctor

		private SimpleDbManager()
		{
		}

		#endregion

		#region method

		static internal DbManager Get()
		{
			if( _instance != null )
			{
				return _instance;
			}

			_instance = new SimpleDbManager();

			_instance.Init();

			return _instance;
		}

		public override void Init()
		{
			_instance = this;
		}

		#endregion

		#region property

		/// <summary>
		/// Gets connection by its name.
		/// Returns null if such connection is not exist or not defined.
		/// </summary>
		public override IDbConnection this[ string name ]
		{
			get
			{
				if( name == null )
				{
					return Default;
				}

				ConnectionInfo ci = (ConnectionInfo) _config.Connections[ name ];

				if( ci != null )
				{
					// A fresh object is built on each call, so two lookups of the same name never
					// return the same connection.
					return CreateConnection( ci );
				}

				return null;
			}
		}

		public override IDbConnection Default
		{
			get
			{
				if (_config.DefaultConnection != null)
				{
					return CreateConnection(_config.DefaultConnection);
				}

				return null;
			}
		}

		#endregion
	}
}
