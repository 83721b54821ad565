/*
 * Loads actions and security classes from the database into in-memory tables keyed both by numeric
 * id and by name. Load creates an empty Hashtable and holds the manager in core while the
 * subclass's DoLoad fills the table. It then drops core and replaces the table with a synchronized
 * wrapper. Lookups read the field once and return null while the cache is unloaded or cleared.
 */
using System.Collections;

namespace ForceField {
	class Cache {

		protected FFManager core;
		protected Hashtable cache=null;

		public void Load(FFManager core) {
			cache=new Hashtable();
			this.core=core;			
			DoLoad();			
			this.core=null;
			cache=Hashtable.Synchronized(cache);
		}
		protected virtual void DoLoad(){}
		public bool IsLoaded {
			get {return cache!=null;}
		}
		private static object _locker=new object();
		/// <summary>
		/// The lock is static, so Clear calls on every cache instance share it. After Clear,
		/// IsLoaded is false and all lookups return null until Load runs again.
		/// </summary>
		public void Clear() {
			lock(_locker) {
				if(cache!=null) cache.Clear();
				cache=null;
			}
		}
		public object this[string name] {
			get {
				Hashtable c=cache; // read once: Clear may drop the field meanwhile
				if(c!=null) return c[name];
				return null;
			}
		}	
		public object this[int id] {
			get {
				Hashtable c=cache;
				if(c!=null) return c[id];
				return null;
			}
		}

		public ICollection Values {
			get {
				Hashtable c=cache;
				if(c!=null) return c.Values;
				return null;
			}
		}
		public ICollection Keys {
			get {
				Hashtable c=cache;
				if(c!=null) return c.Keys;
				return null;
			}
		}
	}

	class ActionsCache:Cache {
		protected override void DoLoad() {
			System.Data.SqlClient.SqlCommand cmd=core.cmdGetAllActions;
			cmd.Connection=(System.Data.SqlClient.SqlConnection)core.Connection;
			System.Data.SqlClient.SqlDataReader reader;
			FFAction action;
			using(new dradelor.Database.DbOpen(core.Connection)) {
				reader=cmd.ExecuteReader();
				while(reader.Read()) {					
					action=new FFAction(reader.GetInt32(0),reader.GetString(1),reader.GetString(2));
					// Each action goes in twice, under its int id and under its name, so Keys
					// mixes both kinds and Values lists every action twice. A repeated id or name
					// makes Hashtable.Add throw and stops the load.
					cache.Add(action.Id,action);
					cache.Add(action.Name,action);					
				}
				reader.Close();
			}
		}
	}

	class ClassesCache:Cache {
		protected override void DoLoad() {
			System.Data.SqlClient.SqlCommand cmd=core.cmdGetAllClasses;
			cmd.Connection=(System.Data.SqlClient.SqlConnection)core.Connection;
			System.Data.SqlClient.SqlDataReader reader;
			FFClass clss;
			using(new dradelor.Database.DbOpen(core.Connection)) {
				reader=cmd.ExecuteReader();
				while(reader.Read()) {					
					clss=new FFClass(reader.GetInt32(0),reader.GetString(1),reader.GetString(2),reader.GetBoolean(3));					
					cache.Add(clss.Id,clss);
					cache.Add(clss.Name,clss);
				}
				reader.Close();
			}
		}
	}
}
