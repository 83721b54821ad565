/*
 * Describes one configured connection: Name is the key under which the configuration and the
 * caching manager store it, and IsDefault marks the connection that Default returns.
 */
namespace dradelor.Database
{
	using System;
	using System.Data;

	public class ConnectionInfo
	{
		public string Name;

		public string ConnectionString;

		public bool IsDefault;

		/// <summary>
		/// Type of IDbConnection descendant
		/// </summary>
		public Type ConnectionType;

		public ConnectionInfo()
		{
		}

		public ConnectionInfo(string name, string connectionString, bool isDefault, Type connectionType)
		{
			Name = name;
			ConnectionString = connectionString;
			IsDefault = isDefault;
			ConnectionType = connectionType;
		}
	}
}
