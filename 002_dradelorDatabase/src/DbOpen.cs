/*
 * Opens a connection for the span of a using block and closes it on Dispose.
 */
namespace dradelor.Database
{
	using System;
	using System.Data;
	using System.Data.SqlClient;

	public class DbOpen : IDisposable
	{
		internal static bool _multiOpen = true;

		private IDbConnection	_connection;
		private bool			_wasOpened = false;
		private bool			_disposed = false;
		// the mode this block was opened in, which Dispose keeps to if Configure changes it meanwhile
		private bool			_multi = _multiOpen;

		public DbOpen(IDbConnection connection)
		{
			// In shared mode an already open connection is left as it is, so with nested blocks
			// only the outermost block opens the connection and later closes it.
			if (_multi)
			{
				if (connection.State == ConnectionState.Closed)
				{
					connection.Open();
					_connection = connection;
					_wasOpened = true;
				}
			}
			else
			{
				connection.Open();
				_connection = connection;
			}
		}

		public void Dispose()
		{
			if (_multi)
			{
				if (_disposed)
				{
					return;
				}

				if (_wasOpened)
				{
					_connection.Close();
				}

				_disposed = true;
			}
			else
			{
				if (_disposed)
				{
					return;
				}

				// Each block owns its connection in this mode, so the connection is released
				// entirely rather than only closed.
				_connection.Close();
				_connection.Dispose();

				_disposed = true;
			}
		}
	}
}
