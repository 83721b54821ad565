/*
 * Runs one shared child process of the stubs/SqlServer build on port 14331, loaded with the
 * ForceField schema script and then a per-test init script. Start replaces any running process,
 * waits for its first output line, and then configures DbManager and a new FFManager. Stop runs
 * when the app domain unloads or the process exits, so the child does not outlive the tests.
 * Scalar runs queries on a separate connection.
 */
using System;

using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using dradelor.Database;
using ForceField;

namespace Tests {

	/// <summary>
	/// Starts a fresh SQL Server stand-in (stubs/SqlServer) with the schema for each test that needs one.
	/// </summary>
	public static class Server {
		/// <summary>
		/// The one running child process shared by every caller; null when none runs.
		/// </summary>
		static Process process;

		/// <summary>
		/// Stop allows a null process, so both hooks firing is harmless.
		/// </summary>
		static Server() {
			AppDomain.CurrentDomain.DomainUnload+=delegate { Stop(); };
			AppDomain.CurrentDomain.ProcessExit+=delegate { Stop(); };
		}

		public static string Root {
			get {
				string dir=AppDomain.CurrentDomain.BaseDirectory;
				while(!File.Exists(Path.Combine(dir,"Security.slnx"))) dir=Path.GetDirectoryName(dir.TrimEnd('/'));
				return dir;
			}
		}

		public static void Stop() {
			if(process!=null&&!process.HasExited) process.Kill();
			// Waiting after Kill means the old process has ended before a new one binds the same
			// port.
			if(process!=null) process.WaitForExit();
			process=null;
		}

		/// <summary>Runs the stand-in with the schema and the given SQL; returns this thread's new FFManager.</summary>
		public static FFManager Start(string sql) {
			Stop();
			string init=Path.Combine(Root,"tests/bin/init.sql");
			// A null script becomes an empty file, so the second --init always names an existing
			// file.
			File.WriteAllText(init,sql??"");
			ProcessStartInfo info=new ProcessStartInfo("dotnet",string.Format("\"{0}/stubs/SqlServer/bin/Debug/net10.0/SqlServer.dll\" --port 14331 --init \"{0}/001_ForceField/sql/ForceField.sql\" --init \"{1}\"",Root,init));
			info.UseShellExecute=false;
			info.RedirectStandardOutput=true;
			process=Process.Start(info);
			// Blocks until the child prints a line; null means its output closed first.
			string line=process.StandardOutput.ReadLine();
			if(line==null) throw new Exception("The SQL Server stand-in did not start");
			DbManager.Configure(true);
			FFManager manager=new FFManager();
			manager.Configure();
			manager.Init();
			manager.ClearCache();
			return manager;
		}

		public static object Scalar(string sql) {
			// Reads the ForceField connection string from the "dradelor.Database" section and
			// returns the first column of the first row.
			Configuration config=(Configuration)System.Configuration.ConfigurationSettings.GetConfig("dradelor.Database");
			using(SqlConnection conn=new SqlConnection(((ConnectionInfo)config.Connections["ForceField"]).ConnectionString)) {
				conn.Open();
				return new SqlCommand(sql,conn).ExecuteScalar();
			}
		}
	}
}
