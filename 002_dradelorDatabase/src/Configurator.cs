/*
 * Parses the dradelor.Database section into a Configuration, walking only the connection elements
 * among its children. Each element yields a ConnectionInfo with its name, connection string,
 * default flag and connection type. The section's cacheConnection attribute picks the caching
 * mode.
 */
namespace dradelor.Database
{
	using System;
	using System.Configuration;
	using System.Xml;

	/// <summary>
	/// Handles the "dradelor.Database" config section and turns it into a Configuration.
	/// </summary>
	public class Configurator : IConfigurationSectionHandler
	{
		public Configurator()
		{
		}

		#region IConfigurationSectionHandler Members

		/// <summary>
		/// Read configuration from XML.
		/// 
		/// Example:
		/// <dradelor.Database cacheConnection="false">
		///		<connection 
		///			name="SQLEXPRESS" 
		///			default="true" 
		///			connectionString="Data Source=.\sqlexpress;Initial Catalog=aspnetdb;User ID=nobody;Password=test"
		///		/>
		/// </dradelor.Database>
		/// </summary>
		public object Create(object parent, object configContext, XmlNode section)
		{
			Configuration conf = new Configuration();

			System.Collections.Specialized.ListDictionary connections = conf.Connections;
			ConnectionInfo defaultConn = null;

			for (XmlNode node = section.FirstChild; node != null; node = node.NextSibling)
			{
				if (node.NodeType == XmlNodeType.Element && node.Name == "connection")
				{
					ConnectionInfo info = new ConnectionInfo();

					info.Name = ((XmlElement)node).GetAttribute("name");
					info.ConnectionString = ((XmlElement)node).GetAttribute("connectionString");

					// A missing default attribute counts as false, and only one connection may
					// claim true.
					if (ToBoolean(((XmlElement)node).GetAttribute("default"), false))
					{
						if (defaultConn != null)
						{
							throw new ConfigurationException("Default connection is already defined.", node);
						}

						info.IsDefault = true;
						defaultConn = info;
					}
					else
					{
						info.IsDefault = false;
					}

					string connectionType = ((XmlElement)node).GetAttribute("connectionType");
					if (connectionType != "")
					{
						// Type.GetType is told not to throw, so an unresolvable name falls through
						// to the short names below; any other name leaves ConnectionType null.
						info.ConnectionType = Type.GetType(connectionType, false);
						if (info.ConnectionType == null)
						{
							switch (connectionType)
							{
								case "SqlConnection":
									info.ConnectionType = typeof(System.Data.SqlClient.SqlConnection);
									break;

								case "OleDbConnection":
									info.ConnectionType = typeof(System.Data.OleDb.OleDbConnection);
									break;
							}
						}
					}
					else
					{
						// Without a connectionType attribute, SqlConnection is assumed.
						info.ConnectionType = typeof(System.Data.SqlClient.SqlConnection);
					}

					try
					{
						connections.Add(info.Name, info);
					}
					catch (ArgumentException)
					{
						// ListDictionary.Add throws ArgumentException on a repeated name, which is
						// reported as a configuration error pointing at this node.
						throw new ConfigurationException(string.Format("Connection with name \"{0}\" is already defined.", info.Name), node);
					}
				}
			}

			// Caching stays on unless the attribute is present and false.
			if (ToBoolean(((XmlElement)section).GetAttribute("cacheConnection"), true))
			{
				conf.Mode = DbManagerMode.CacheConnections;
			}
			else
			{
				conf.Mode = DbManagerMode.DoNotCacheConnections;
			}

			if (defaultConn != null)
			{
				conf.DefaultConnection = defaultConn;
			}

			return conf;
		}

		private bool ToBoolean(string value, bool defValue)
		{
			// GetAttribute returns an empty string for an absent attribute, so empty means not
			// given. XmlConvert accepts true, false, 1 or 0, so "1" gives true, and it throws
			// FormatException on anything else.
			if (value == null || value == "")
			{
				return defValue;
			}

			return XmlConvert.ToBoolean(value);
		}

		#endregion
	}
}
