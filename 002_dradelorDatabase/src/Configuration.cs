/*
 * Holds the parsed settings: connection descriptions keyed by name, the default among them, and
 * the caching mode, which starts as CacheConnections.
 */
namespace dradelor.Database
{
	using System.Collections.Specialized;

	public class Configuration
	{
		public DbManagerMode Mode = DbManagerMode.CacheConnections;

		public ListDictionary _connections;

		public Configuration()
		{
			_connections = new ListDictionary();
		}

		#region methods

		public ListDictionary Connections
		{
			get
			{
				return _connections;
			}
		}

		public ConnectionInfo DefaultConnection = null;

		/// <summary>
		/// A repeated name makes ListDictionary.Add throw ArgumentException, and a later default
		/// replaces the earlier one.
		/// </summary>
		public void Add(ConnectionInfo info)
		{
			_connections.Add(info.Name, info);

			if (info.IsDefault)
			{
				DefaultConnection = info;
			}
		}

		#endregion
	}
}
