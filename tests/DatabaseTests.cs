/*
 * Tests DbManager's settings and connection handling. Settings come either from Configure(true) or
 * from a section that Configurator parses, and connections are read back through DbManager.Get().
 * Configure changes static state shared by all tests, so each test configures before it reads.
 */
using System;
using System.Collections;
using ConfigurationException=System.Configuration.ConfigurationException;
using System.Data;
using System.Threading;
using System.Xml;
using dradelor.Database;
using Xunit;

namespace Tests {

	public class DatabaseTests {

		/// <summary>
		/// Builds a Configuration the way a section handler does, passing the XML's root element
		/// with no parent object or context.
		/// </summary>
		static Configuration Section(string xml) {
			XmlDocument doc=new XmlDocument();
			doc.LoadXml(xml);
			return (Configuration)new Configurator().Create(null,null,doc.DocumentElement);
		}

		[Fact]
		public void CachingModeReusesConnectionsOnItsThread() {
			DbManager.Configure(true);
			DbManager manager=DbManager.Get();
			IDbConnection conn=manager["ForceField"];
			Assert.Contains("14331",conn.ConnectionString);
			// In caching mode the same object comes back for the name, for null and as Default; a
			// name that is not configured gives null.
			Assert.Same(conn,manager["ForceField"]);
			Assert.Same(conn,manager[null]);
			Assert.Same(conn,manager.Default);
			Assert.Contains("other",manager["Other"].ConnectionString);
			Assert.Null(manager["Missing"]);

			Exception error=null;
			// A cached connection is tied to the thread that made it, so asking for it from
			// another thread must fail with DbManagerException.
			Thread other=new Thread(delegate() {
				try { IDbConnection c=manager["ForceField"]; } catch(Exception e) { error=e; }
			});
			other.Start();
			other.Join();
			Assert.IsType<DbManagerException>(error);
		}

		[Fact]
		public void NonCachingModeCreatesEachCall() {
			DbManager.Configure(Section("<dradelor.Database cacheConnection='false'><connection name='a' default='1' connectionString='Data Source=x'/></dradelor.Database>"));
			DbManager manager=DbManager.Get();
			Assert.Equal(DbManagerMode.DoNotCacheConnections,DbManager.Mode);
			Assert.NotSame(manager["a"],manager["a"]);
			Assert.Equal("Data Source=x",manager.Default.ConnectionString);
		}

		[Fact]
		public void SectionErrors() {
			Assert.Throws<ConfigurationException>(() => Section("<s><connection name='a' default='true'/><connection name='b' default='true'/></s>"));
			Assert.Throws<ConfigurationException>(() => Section("<s><connection name='a'/><connection name='a'/></s>"));
			// cacheConnection must parse as a boolean; 'yes' does not.
			Assert.Throws<FormatException>(() => Section("<s cacheConnection='yes'><connection name='a'/></s>"));
		}

		[Fact]
		public void ForeachYieldsEachConnection() {
			DbManager.Configure(true);
			ArrayList strings=new ArrayList();
			foreach(IDbConnection conn in DbManager.Get())
				strings.Add(conn.ConnectionString);
			Assert.Equal(2,strings.Count);
			Assert.Contains("other",(string)strings[1]);
		}

		[Fact]
		public void ConfigureReplacesSettingsAndDropsCachedConnections() {
			DbManager.Configure(true);
			IDbConnection old=DbManager.Get()["ForceField"];
			DbManager.Configure(Section("<s><connection name='ForceField' default='true' connectionString='Data Source=y'/></s>"));
			IDbConnection conn=DbManager.Get()["ForceField"];
			Assert.NotSame(old,conn);
			Assert.Equal("Data Source=y",conn.ConnectionString);
			Assert.Null(DbManager.Get()["Other"]);
		}
	}
}
