/*
 * Hands each thread its own manager, which creates a connection the first time a name is asked for
 * and returns that same object on later requests. Create registers every instance in a shared list
 * so that ResetAll can drop all cached connections after a configuration change. Init binds an
 * instance to the calling thread, and the indexer enforces that binding.
 */
namespace dradelor.Database
{
	using System;
	using System.Data;
	using System.Collections;
	using System.Collections.Specialized;

	using System.Threading;

	public class CachingDbManager : DbManager
	{
		/// <summary>
		/// ThreadStatic means every thread sees its own value, so Get on a new thread finds null
		/// and creates a fresh manager.
		/// </summary>
		[ThreadStatic]
		private static DbManager _instance;
		private static ArrayList _instanceList;
		private Thread _thread;


		private static object _locker = new object();

		private IDbConnection _defaultConnection = null;

		private ListDictionary _connections = new ListDictionary();

		#region ctor

		private CachingDbManager()
		{
		}

		#endregion

		#region method

		static internal DbManager Get()
		{
			if(_instance != null)
			{
				return _instance;
			}

			return Create();
		}

		/// <summary>
		/// A new manager, made the current thread's instance.
		/// </summary>
		static internal DbManager Create()
		{
			_instance = new CachingDbManager();

			// Add to instances list
			lock ( _locker )
			{
				if (_instanceList == null)
				{
					_instanceList = new ArrayList();
				}
                _instanceList.Add(_instance);
			}

			_instance.Init();

			return _instance;
		}

		public override void Init()
		{
			_instance = this;
			// Rebinding here lets a manager move to whichever thread serves the next request;
			// calling the indexer from any other thread afterwards throws.
			_thread = Thread.CurrentThread;
		}

		internal static void ResetAll()
		{
			lock (_locker)
			{
				if (_instanceList != null)
				{
					foreach (CachingDbManager instance in _instanceList)
					{
						instance._connections.Clear();
						instance._defaultConnection = null;
					}
				}
			}
		}

		protected override IDbConnection CreateConnection(ConnectionInfo info)
		{
			IDbConnection conn = base.CreateConnection(info);

			// The connection is keyed by its configured name, and the indexer and Default check
			// the cache first, so each name is added once between resets.
			_connections.Add(info.Name, conn);

			if (info.IsDefault)
			{
				_defaultConnection = conn;
			}

			return conn;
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
				if (_thread != Thread.CurrentThread)
				{
					throw( new DbManagerException( "DbManager called for incorrect _thread" ));
				}

				if( name == null )
				{
					return Default;
				}

				IDbConnection res = (IDbConnection)_connections[ name ];

				if( res == null )
				{
					ConnectionInfo ci = (ConnectionInfo)_config.Connections[ name ];

					if( ci != null )
					{
						res = CreateConnection( ci );
					}
				}

				return res;
			}
		}

		public override IDbConnection Default
		{
			get
			{
				if( _defaultConnection != null )
				{
					return _defaultConnection;
				}

				if( _config.DefaultConnection != null )
				{
					return CreateConnection( _config.DefaultConnection );
				}

				return null;
			}
		}

		#endregion
	}
}
