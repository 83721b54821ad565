/*
 * Authenticates people against FF_Person rows and answers role and rights questions for the
 * thread's current user, mostly through stored procedures. FFManager.Get builds one manager per
 * thread on first use. It runs Configure, which loads the shared config section and the root
 * object handle, before Init, which installs an anonymous FFPrincipal rooted at that handle. Login
 * and Logout replace the principal on the thread and, when there is one, on the current
 * HttpContext, and raise the matching events. Person records and the role, action and class caches
 * are static, so every thread's manager shares them; the Reload and Notify methods drop them so
 * the next access reloads.
 */
namespace ForceField
{
	using System;
	using System.ComponentModel;
	using System.Data.SqlClient;
	using System.Data;
	using System.Configuration;
	using System.Collections;
	using System.Security.Principal;
	using System.Threading;
	using System.Web;
	using System.Globalization;

    public sealed class FFManager : System.ComponentModel.Component
	{
		/// <summary>
		/// Resolved lazily by name from DbManager using config.Connection, so Configure must have
		/// run first; setting null makes the next read look it up again, which Init relies on.
		/// </summary>
		public IDbConnection Connection
		{
			get
			{
				if (connection == null)
				{
					dradelor.Database.DbManager dbMgr = dradelor.Database.DbManager.Get();
					connection = dbMgr[config.Connection];
					if (connection == null)
						throw new ApplicationException("Force-Field module could not find its database connection.");
				}
				return connection;
			}
			set
			{
				connection = value;
			}
		}

		/// <summary>
		/// Each thread gets its own manager, and with it its own command objects, while config and
		/// all caches below stay shared.
		/// </summary>
		[ThreadStatic ()]
		private static FFManager instance = null;
		internal static FFConfig config = null;

		/// <summary>
		/// Built once per manager in InitializeComponent and reused; every caller rewrites
		/// parameters and Connection before executing.
		/// </summary>
		internal SqlCommand cmdGetAllActions;
		internal SqlCommand cmdGetAllRoles;
		SqlCommand cmdGetPersonByLogin;
		SqlCommand cmdGetPersonById;
		internal SqlCommand cmdGetPersonRoles;
		internal SqlCommand cmdGetAllClasses;
		SqlCommand cmdClearCache;
		internal SqlCommand cmdCheckAccess;
		internal SqlCommand cmdIsPersonInRole;

		IDbConnection connection;
		/// <summary>
		/// Handle for config.Root; every new principal starts with it as its only context.
		/// </summary>
		internal FFObject Root;

		public FFManager()
		{
			InitializeComponent();

		}

		/// <summary>
		/// On a fresh manager Root is still null, so GetObjectHandle skips its database count and
		/// the root handle is built without opening the connection.
		/// </summary>
		public void Configure()
		{
			lock(_locker)
			{
				if (config == null)
				{
					// Loaded only once for all threads, under the shared lock; a missing or wrong
					// section throws FFException instead of leaving config null.
					config = (FFConfig)ConfigurationSettings.GetConfig("ForceField");
					if (config == null)
						throw new FFException("", "Config section incorrect or not defined");
				}
				Root = GetObjectHandle(config.Root);
			}
		}

		public void Init()
		{
			instance = this;
			Connection = null;
			SetCurrentUser(null);
		}

		/// <summary>
		/// A new principal is built every time, so its context stack and memoized role answers
		/// start empty after each login or logout.
		/// </summary>
		internal void SetCurrentUser(FFPerson person)
		{
			FFPrincipal prin = CreatePrincipal(CreateIdentity(person));
			System.Threading.Thread.CurrentPrincipal = prin;
			if (HttpContext.Current != null)
				HttpContext.Current.User = prin;
		}

		/// <summary>
		/// Configure must precede Init, because Init's anonymous principal takes Root as its
		/// context and Root is set by Configure.
		/// </summary>
		public static FFManager Get()
		{
			if (instance != null)
				return instance;

			instance = new FFManager();
			instance.Configure();
			instance.Init();
			return instance;
		}

		/// <summary>
		/// Checks run in a fixed order: unknown login, then password, then lock. So a locked
		/// account with a wrong password is reported as a wrong password. Each failure raises
		/// OnLoginFailure before throwing.
		/// </summary>
		public void Login(string loginName, string password)
		{
			if (Thread.CurrentPrincipal.Identity.IsAuthenticated)
				throw new FFInvalidAuthenticationStateException(FFAuthenticationState.Authenticated,
					User.Identity.Name, "There is the user already logged in.");

			FFPerson person;
			try
			{
				// A missing person surfaces as FFInvalidUserException and is mapped to null so the
				// no-such-user event fires; the ArgumentException from the id-count limit is not
				// caught here.
				person = GetPerson(loginName);
			}
			catch (FFInvalidUserException)
			{
				person = null;
			}
			if (person == null)
			{
				if (OnLoginFailure != null)
					OnLoginFailure(this, new FFEventArgs(loginName, person, FFEventReason.FailureNoSuchUser));
				throw new FFInvalidUserException(loginName, "Incorrect user name");
			}
			if (!person.CheckPassword(password))
			{
				if (OnLoginFailure != null)
					OnLoginFailure(this, new FFEventArgs(loginName, person, FFEventReason.FailureWrongPassword));
				throw new FFWrongPasswordException(loginName, "Incorrect password");
			}
			
			if (person.Locked)
			{
				if (OnLoginFailure != null)
					OnLoginFailure(this, new FFEventArgs(loginName, person, FFEventReason.FailureAccountLocked));
				throw new FFAccountLockedException(loginName, "Specified account is locked");
			}

			SetCurrentUser (person);

			if (OnLogin != null)
				OnLogin(this, new FFEventArgs(loginName, person, FFEventReason.SuccessLogin));
		}

		public void Logout()
		{
			// The cast below needs the installed identity to be an FFIdentity, as set by
			// SetCurrentUser.
			if (!Thread.CurrentPrincipal.Identity.IsAuthenticated)
				throw new FFInvalidAuthenticationStateException(FFAuthenticationState.NotAuthenticated,
					null, "Nobody is logged in.");

			FFPerson person = ((FFIdentity)Thread.CurrentPrincipal.Identity).Person;
			// Evicts the cached copy under both keys, so the next lookup reads the row from the
			// database again.
			ReloadPerson(person);
			SetCurrentUser(null);

			if (OnLogout != null)
				OnLogout(this, new FFEventArgs(person.Login, person, FFEventReason.SuccessLogout));
		}

		public FFPerson GetPerson(string login)
		{
			return GetPerson(login, 0);
		}

		public FFPerson GetPerson(int id)
		{
			return GetPerson(null, id);
		}

		/// <summary>
		/// A non-null login wins over the id. A cache hit returns a clone, so setters called on the
		/// result never change the cached record.
		/// </summary>
		private FFPerson GetPerson(string login, int id)
		{
			FFPerson per;
			if (login != null)
				per = (FFPerson)personsCache[login];
			else
				per = (FFPerson)personsCache[id];

			if (per != null)
				return (FFPerson)per.Clone();
			SqlCommand cmdGetPerson; 
			if (login != null)
			{
				// Refuses a person with more than two lower person_id rows. For example, with ids
				// 1 to 5, id 3 has two lower rows and passes, while id 4 has three and throws. An
				// unknown login makes the subquery NULL, so the count is 0 and the later read
				// throws FFInvalidUserException.
				SqlCommand cmdCountLower = new SqlCommand("select Count(*) from FF_Person where person_id < " +
					"(select person_id from FF_Person where login = @login)",
					(SqlConnection)Connection);
				cmdCountLower.Parameters.Add(new SqlParameter("@login", SqlDbType.NVarChar, 32)).Value = login;
				using (new dradelor.Database.DbOpen(Connection))
				{
					int num = Convert.ToInt32(cmdCountLower.ExecuteScalar());
					if (num > 2)
						throw new ArgumentException("Can't fetch the person: evaluation restriction.");
				}
				// The shared command keeps the last value written to its parameter, so it must be
				// set on every call.
				cmdGetPerson = cmdGetPersonByLogin;
				cmdGetPerson.Parameters["@login"].Value = login;
			}
			else
			{
				SqlCommand cmdCountLower = new SqlCommand("select Count(*) from FF_Person where person_id < " +
					id,
					(SqlConnection)Connection);
				using (new dradelor.Database.DbOpen(Connection))
				{
					int num = Convert.ToInt32(cmdCountLower.ExecuteScalar());
					if (num > 2)
						throw new ArgumentException("Can't fetch the person: evaluation restriction.");
				}
				cmdGetPerson = cmdGetPersonById;
				cmdGetPerson.Parameters["@id"].Value = id;
			}
			cmdGetPerson.Connection = (SqlConnection)Connection;
			using (new dradelor.Database.DbOpen(Connection))
			{
				SqlDataReader dr = cmdGetPerson.ExecuteReader();
				// On a lookup by id, login is null, so the exception carries no login name.
				if (!dr.Read())
				{
					dr.Close();
					throw new FFInvalidUserException(login, "There is no person with specified login name or id.");
				}
				// NULL columns fall back to 0, an empty string and false.
				int personId = 0;
				if (!dr.IsDBNull(0))
					personId = dr.GetInt32(0);
				string loginName = "";
				if (!dr.IsDBNull(1))
					loginName = dr.GetString(1);
				string password = "";
				if (!dr.IsDBNull(2))
					password = dr.GetString(2);
				bool locked = false;
				if (!dr.IsDBNull(3))
					locked = dr.GetBoolean(3);
				per = new FFPerson(personId, loginName, password, locked);
				// the cache keeps its own copy, as a cache hit hands out a copy
				AddPersonToCache((FFPerson)per.Clone());
				dr.Close();
			}
			return per;
		}

		/// <summary>
		/// One table holds each person under its string login and under its boxed int id. A
		/// duplicate key throws ArgumentException, which is swallowed; if the login key already
		/// exists, the id key is not added.
		/// </summary>
		private void AddPersonToCache(FFPerson person)
		{
			try
			{
				personsCache.Add(person.Login, person);
				personsCache.Add(person.Id, person);
			}
			catch(ArgumentException)
			{
			}
		}

		private void ReloadPerson(FFPerson person)
		{
			// Hashtable.Remove ignores absent keys, so evicting a person who was never cached is
			// harmless.
			personsCache.Remove(person.Login);
			personsCache.Remove(person.Id);
		}

		// Roles managing

		internal RolesCache LoadRolesCache()
		{
			lock(_locker)
			{
				if (rolesCache == null)
				{
					rolesCache = new RolesCache();
					rolesCache.Load(this);
				}
				// callers keep to the cache returned here, even if another thread drops rolesCache meanwhile
				return rolesCache;
			}
		}

		public FFRole GetRole(string name)
		{
			return (FFRole)LoadRolesCache()[name];
		}

		public FFRole GetRole(int id)
		{
			return (FFRole)LoadRolesCache()[id];
		}

		public Array GetRoles()
		{
			// The cache holds each role under both its id and its name, so Values yields every
			// role twice; Contains keeps one of each.
			ArrayList rs = new ArrayList();
			foreach(FFRole role in LoadRolesCache().Values)
				if (!rs.Contains(role))
					rs.Add(role);
			Array res = Array.CreateInstance(typeof(FFRole), rs.Count);
			rs.CopyTo(res);
			return res;
		}

		public void ReloadRoles()
		{
			// The cache is static, so this forces a reload for every thread's manager.
			rolesCache = null;
		}

		// Actions managing

		private ActionsCache LoadActionsCache()
		{
			lock (_locker)
			{
				if (actionsCache == null)
				{
					actionsCache = new ActionsCache();
					actionsCache.Load(this);
				}
				// callers keep to the cache returned here, even if another thread drops actionsCache meanwhile
				return actionsCache;
			}
		}

		public FFAction GetAction(string name)
		{
			return (FFAction)LoadActionsCache()[name];
		}

		public FFAction GetAction(int id)
		{
			return (FFAction)LoadActionsCache()[id];
		}

		public Array GetActions()
		{
			ArrayList rs = new ArrayList();
			// Contains keeps one copy of any action the cache maps under several keys, as GetRoles
			// does for roles.
			foreach(FFAction action in LoadActionsCache().Values)
				if (!rs.Contains(action))
					rs.Add(action);
			Array res = Array.CreateInstance(typeof(FFAction), rs.Count);
			rs.CopyTo(res);
			return res;
		}

		public void ReloadActions()
		{
			actionsCache = null;
		}

		// Classes managing
		private ClassesCache LoadClassesCache()
		{
			lock(_locker)
			{
				if (classesCache == null)
				{
					classesCache = new ClassesCache();
					classesCache.Load(this);
				}
				// callers keep to the cache returned here, even if another thread drops classesCache meanwhile
				return classesCache;
			}
		}

		public FFClass GetClass(string name)
		{
			return (FFClass)LoadClassesCache()[name];
		}

		public FFClass GetClass(int id)
		{
			return (FFClass)LoadClassesCache()[id];
		}

		public Array GetClasses()
		{
			ArrayList rs = new ArrayList();
			// Repeats are skipped here too, so each class appears once in the returned array.
			foreach(FFClass cls in LoadClassesCache().Values)
				if (!rs.Contains(cls))
					rs.Add(cls);
			Array res = Array.CreateInstance(typeof(FFClass), rs.Count);
			rs.CopyTo(res);
			return res;
		}

		public void ReloadClasses()
		{
			classesCache = null;
		}

		// Security Stuff

		public FFObject GetObjectHandle(int id)
		{
			if (Root != null && id != Root.Id)
			{
				SqlCommand cmdCountLower = new SqlCommand("select Count(*) from FF_Object where object_id < " + id,
					(SqlConnection)Connection);
				using (new dradelor.Database.DbOpen(Connection))
				{
					int num = Convert.ToInt32(cmdCountLower.ExecuteScalar());
					if (num > 99)
						throw new ArgumentException("Can't fetch the object: evaluation restriction.");
				}
			}
			return new FFObject(id);
		}

		private FFPrincipal CreatePrincipal(FFIdentity identity)
		{
			return new FFPrincipal(identity, Root, this);
		}

		private FFIdentity CreateIdentity(FFPerson person)
		{
			return new FFIdentity(person);
		}

		public FFObject RootObject
		{
			get
			{
				return Root;
			}
		}

		public FFPrincipal User
		{
			get
			{
				// The cast throws InvalidCastException if code outside this manager installed a
				// different principal type.
				return (FFPrincipal)System.Threading.Thread.CurrentPrincipal;
			}
		}

		/// <summary>
		/// Raised synchronously on the caller's thread, inside Login and Logout.
		/// </summary>
		public event FFEventHandler OnLogin;
		public event FFEventHandler OnLogout;
		public event FFEventHandler OnLoginFailure;

		internal SqlCommand cmdClearClasses;

		/// <summary>
		/// Removes explicit classes that no FF_Object references. Their FF_Rule rows are deleted
		/// first, in the same batch, then the classes themselves. The in-memory class cache is left
		/// as it is.
		/// </summary>
		public void ClearUnusedClasses()
		{
			SqlCommand cmd = cmdClearClasses;
			cmd.Connection = (SqlConnection)Connection;
			using(new dradelor.Database.DbOpen(Connection))
			{
				cmd.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Clears the database-side cache for one class only, then drops the in-memory class cache.
		/// </summary>
		public void NotifyOnClassChange(FFClass securityClass)
		{
			SqlCommand cmd = cmdClearCache;
			cmd.Parameters["@iObject"].Value = DBNull.Value;
			cmd.Parameters["@iPerson"].Value = DBNull.Value;
			cmd.Parameters["@iClass"].Value = securityClass.Id;
			cmd.Parameters["@bWithSubtree"].Value = DBNull.Value;

			cmd.Connection = (SqlConnection)Connection;
			using(new dradelor.Database.DbOpen(Connection))
			{
				cmd.ExecuteNonQuery();
			}
			ReloadClasses();
		}

		/// <summary>
		/// Clears the database-side cache for the object and its subtree, then removes explicit
		/// classes that no object uses any more.
		/// </summary>
		public void NotifyOnObjectChange(FFObject obj, FFObjectChange changeKind)
		{
			SqlCommand cmd = cmdClearCache;
			cmd.Parameters["@iObject"].Value = obj.Id;
			cmd.Parameters["@iPerson"].Value = DBNull.Value;
			cmd.Parameters["@iClass"].Value = DBNull.Value;
			cmd.Parameters["@bWithSubtree"].Value = 1;

			cmd.Connection = (SqlConnection)Connection;
			using(new dradelor.Database.DbOpen(Connection))
			{
				cmd.ExecuteNonQuery();
			}
			ClearUnusedClasses();
		}

		/// <summary>
		/// Role answers already memoized inside an existing FFPrincipal are not cleared here; they
		/// change only when a new principal is built.
		/// </summary>
		public void NotifyOnRolesChange(FFPerson person, FFObject context)
		{
			SqlCommand cmd = cmdClearCache;
			cmd.Parameters["@iObject"].Value = context.Id;
			cmd.Parameters["@iPerson"].Value = person.Id;
			cmd.Parameters["@iClass"].Value = DBNull.Value;
			cmd.Parameters["@bWithSubtree"].Value = 1;

			cmd.Connection = (SqlConnection)Connection;
			using(new dradelor.Database.DbOpen(Connection))
			{
				cmd.ExecuteNonQuery();
			}
			ReloadRoles();
		}

		/// <summary>
		/// Clears the database-side cache with every filter null and the subtree flag set, then
		/// empties the person table and drops all three static caches.
		/// </summary>
		public void ClearCache()
		{
			SqlCommand cmd = cmdClearCache;
			cmd.Parameters["@iObject"].Value = DBNull.Value;
			cmd.Parameters["@iPerson"].Value = DBNull.Value;
			cmd.Parameters["@iClass"].Value = DBNull.Value;
			cmd.Parameters["@bWithSubtree"].Value = 1;

			cmd.Connection = (SqlConnection)Connection;
			using(new dradelor.Database.DbOpen(Connection))
			{
				cmd.ExecuteNonQuery();
			}
			personsCache.Clear();
			ReloadRoles();
			ReloadActions();
			ReloadClasses();
		}

		/// <summary>
		/// Shared by Configure and the three cache loaders, so a slow cache load also blocks the
		/// others.
		/// </summary>
		private static object _locker = new object();

		static Hashtable personsCache = Hashtable.Synchronized(new Hashtable());

		static RolesCache rolesCache = null;

		static ActionsCache actionsCache = null;

		// classes managing

		static ClassesCache classesCache = null;

		#region Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.cmdGetPersonByLogin = new System.Data.SqlClient.SqlCommand();
			this.cmdGetAllRoles = new System.Data.SqlClient.SqlCommand();
			this.cmdGetAllActions = new System.Data.SqlClient.SqlCommand();
			this.cmdGetPersonById = new System.Data.SqlClient.SqlCommand();
			this.cmdGetPersonRoles = new System.Data.SqlClient.SqlCommand();
			this.cmdGetAllClasses = new System.Data.SqlClient.SqlCommand();
			this.cmdClearCache = new System.Data.SqlClient.SqlCommand();
			this.cmdCheckAccess = new System.Data.SqlClient.SqlCommand();
			this.cmdIsPersonInRole = new System.Data.SqlClient.SqlCommand();
			this.cmdClearClasses = new System.Data.SqlClient.SqlCommand();
			// 
			// cmdGetPersonByLogin
			// 
			this.cmdGetPersonByLogin.CommandText = "SELECT person_id, login, password, locked FROM FF_Person WHERE (login = @login)";
			this.cmdGetPersonByLogin.Parameters.Add(new System.Data.SqlClient.SqlParameter("@login", System.Data.SqlDbType.NVarChar, 32));
			// 
			// cmdGetAllRoles
			// 
			this.cmdGetAllRoles.CommandText = "SELECT role_id, name, description FROM FF_Role";
			// 
			// cmdGetAllActions
			// 
			this.cmdGetAllActions.CommandText = "select action_id, name, description from FF_Action";
			// 
			// cmdGetPersonById
			// 
			this.cmdGetPersonById.CommandText = "SELECT person_id, login, password, locked FROM FF_Person WHERE (person_id = @id)" +
				"";
			this.cmdGetPersonById.Parameters.Add(new System.Data.SqlClient.SqlParameter("@id", System.Data.SqlDbType.Int));
			// 
			// cmdGetPersonRoles
			// 
			this.cmdGetPersonRoles.CommandText = "SELECT DISTINCT role_id FROM FF_GetPersonRoles(@iPerson, @iContext) Roles WHERE " +
				"role_id IS NOT NULL";
			this.cmdGetPersonRoles.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iPerson", System.Data.SqlDbType.Int));
			this.cmdGetPersonRoles.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iContext", System.Data.SqlDbType.Int));
			// 
			// cmdGetAllClasses
			// 
			this.cmdGetAllClasses.CommandText = "select class_id, name, description, explicit from FF_Class";
			// 
			// cmdClearCache
			// 
			this.cmdClearCache.CommandText = "dbo.[FF_ClearCache]";
			this.cmdClearCache.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdClearCache.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iObject", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdClearCache.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iPerson", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdClearCache.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iClass", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdClearCache.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bWithSubTree", System.Data.SqlDbType.Bit, 1));
			// 
			// cmdCheckAccess
			// 
			this.cmdCheckAccess.CommandText = "dbo.[FF_CheckAccess]";
			this.cmdCheckAccess.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdCheckAccess.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iPerson", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdCheckAccess.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iAction", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdCheckAccess.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iObject", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
            this.cmdCheckAccess.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bResult", System.Data.SqlDbType.Bit, 1, System.Data.ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdIsPersonInRole
			// 
			this.cmdIsPersonInRole.CommandText = "dbo.[FF_IsPersonInRole]";
			this.cmdIsPersonInRole.CommandType = System.Data.CommandType.StoredProcedure;
			this.cmdIsPersonInRole.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iContext", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdIsPersonInRole.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iPerson", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			this.cmdIsPersonInRole.Parameters.Add(new System.Data.SqlClient.SqlParameter("@iRole", System.Data.SqlDbType.Int, 4, System.Data.ParameterDirection.Input, false, ((System.Byte)(10)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
            this.cmdIsPersonInRole.Parameters.Add(new System.Data.SqlClient.SqlParameter("@bResult", System.Data.SqlDbType.Bit, 1, System.Data.ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", System.Data.DataRowVersion.Current, null));
			// 
			// cmdClearClasses
			// 
			this.cmdClearClasses.CommandText = "delete from FF_Rule where class in (select class_id from FF_Class where explicit" +
				" = 1 and class_id not in (select distinct class from FF_Object)); delete from FF" +
				"_Class where explicit = 1 and class_id not in (select distinct class from FF_Ob" +
				"ject)";

		}
		#endregion
	}

	public class FFObject
	{
		int id;

		internal FFObject(int id)
		{
			this.id = id;
		}

		public int Id { get { return id; }}
	}

	public enum FFObjectChange
	{
		OwnerChanged = 0,
		SecurityClassChanged = 1,
		ParentChanged = 2
	}

	/// <summary>
	/// Clone is a memberwise copy; the fields are value types and immutable strings, so a clone
	/// shares nothing mutable with the original.
	/// </summary>
	public class FFPerson : System.ICloneable
	{
		int id;
		string loginName;
		string password;
		bool locked;

		internal FFPerson(int id, string login, string password, bool locked)
		{
			this.id = id;
			this.loginName = login;
			this.password = password;
			this.locked = locked;
		}

		public int Id { get { return id; }}

		public string Login
		{
			get
			{
				return loginName;
			}
			set
			{
				loginName = value;
			}
		}

		public string Password
		{
			get
			{
				return password;
			}
			set
			{
				password = value;
			}
		}

		public bool Locked
		{
			get
			{
				return locked;
			}
			set
			{
				locked = value;
			}
		}

		public bool CheckPassword(string password)
		{
			// Plain string equality, case-sensitive; a NULL password column was read as an empty
			// string.
			return password == this.password;
		}

		public object Clone()
		{
			return base.MemberwiseClone();
		}
	}

	/// <summary>
	/// Answers role and rights questions for one identity; the top of contextStack is the object
	/// that role queries are evaluated against.
	/// </summary>
	public class FFPrincipal : IPrincipal
	{
		internal FFManager core;
		FFIdentity identity;
		Stack contextStack = new Stack();
		System.Collections.Specialized.HybridDictionary roles =
			new System.Collections.Specialized.HybridDictionary();

		internal FFPrincipal(FFIdentity identity, FFObject context, FFManager core)
		{
			this.identity = identity;
			contextStack.Push(context);
			roles = new System.Collections.Specialized.HybridDictionary();
			roles.Add("everyone", true);
			this.core = core;
		}

		/// <summary>
		/// Throws InvalidOperationException once LeaveContext has popped the root context, so
		/// EnterContext and LeaveContext calls must pair up.
		/// </summary>
		public FFObject Context
		{
			get
			{
				return (FFObject)contextStack.Peek();
			}
		}

		/// <summary>
		/// Enters specified context.
		/// </summary>
		/// <param name="context">FFObject - context to enter</param>
		public void EnterContext(FFObject context)
		{
			contextStack.Push(context);
		}

		/// <summary>
		/// Leaves current security context
		/// </summary>
		public void LeaveContext()
		{
			contextStack.Pop();
		}

		public bool CheckRights(FFAction action, FFObject obj)
		{
			SqlCommand cmd = core.cmdCheckAccess;
			if (identity.IsAuthenticated)
				cmd.Parameters["@iPerson"].Value = identity.Person.Id;
			else
				cmd.Parameters["@iPerson"].Value = DBNull.Value;
			cmd.Parameters["@iAction"].Value = action.Id;
			cmd.Parameters["@iObject"].Value = obj.Id;
			cmd.Connection = (SqlConnection)core.Connection;
			using(new dradelor.Database.DbOpen(core.Connection))
			{
				cmd.ExecuteNonQuery();
			}
			return (bool)cmd.Parameters["@bResult"].Value;
		}

		public Array GetRoles()
		{
			ArrayList roles = new ArrayList();
			if (identity.IsAuthenticated)
			{
				SqlCommand cmd = core.cmdGetPersonRoles;
				cmd.Parameters["@iContext"].Value = ((FFObject)contextStack.Peek()).Id;
				cmd.Parameters["@iPerson"].Value = (identity.Person).Id;
				cmd.Connection = (SqlConnection)core.Connection;
				// Loaded before the reader opens, because the role cache load runs its own query
				// over the same connection.
				core.LoadRolesCache();
				using(new dradelor.Database.DbOpen(core.Connection))
				{
					SqlDataReader dr = cmd.ExecuteReader();
					while (dr.Read())
					{
						FFRole role = core.GetRole(dr.GetInt32(0));
						roles.Add(role);
					}
					dr.Close();
				}
			}
			// An anonymous user, or one with no roles in this context, gets the role with id 1
			// instead of an empty array.
			if (roles.Count == 0)
			{
				FFRole role = core.GetRole(1);
				roles.Add(role);
			}
			Array res = Array.CreateInstance(typeof(FFRole), roles.Count);
			roles.CopyTo(res);
			return res;
		}

		/// <summary>
		/// Returns true, if the user belongs to specified role.
		/// </summary>
		/// <param name="roleName">Name of the role</param>
		/// <returns>true, if the user belongs to specified role. In other case it returns false</returns>
		public bool IsInRole(string roleName)
		{
			// The memo key joins the current context id and the lowercased name; for example,
			// context 7 and "Admins" give "7:admins". An unknown role returns false without being
			// memoized.
			roleName = roleName.ToLower(CultureInfo.CurrentCulture);
			string key = ((FFObject)contextStack.Peek()).Id.ToString() + ":" + roleName;
			if (roles.Contains(key))
				return (bool)roles[key];
			FFRole role = core.GetRole(roleName);
			if (role == null)
				return false;
			if (identity.IsAuthenticated)
			{
				SqlCommand cmd = core.cmdIsPersonInRole;
				cmd.Parameters["@iContext"].Value = ((FFObject)contextStack.Peek()).Id;
				cmd.Parameters["@iPerson"].Value = (identity.Person).Id;
				cmd.Parameters["@iRole"].Value = role.Id;
				cmd.Connection = (SqlConnection)core.Connection;
				using(new dradelor.Database.DbOpen(core.Connection))
				{
					cmd.ExecuteNonQuery();
				}
				bool res = (bool)cmd.Parameters["@bResult"].Value;
				// Cached for the life of this principal, so later database changes to this
				// person's roles in this context are not seen until a new principal is built.
				roles.Add(key, res);
				return res;
			}
			// Without an authenticated person, only "everyone" is answered true, and that answer
			// is not memoized.
			if (roleName == "everyone")
				return true;
			return false;
		}

		public System.Security.Principal.IIdentity Identity
		{
			get
			{
				return identity;
			}
		}
	}

	public enum FFAuthenticationState 
	{
		NotAuthenticated = 0,
		Authenticated = 1
	}

	public enum FFEventReason
	{
		SuccessLogin = 0,
		SuccessLogout = 1,
		FailureNoSuchUser = 2,
		FailureWrongPassword = 3,
		FailureAccountLocked = 4
	}

	public delegate void FFEventHandler(object sender, FFEventArgs e);

	public class FFRole: DictionaryEntry
	{
		internal FFRole(int id, string name, string description):
			base(id, name, description)
		{
		}
	}

	internal class RolesCache: Cache
	{
		/// <summary>
		/// Reads every FF_Role row and stores each role under both its id and its name, so GetRole
		/// works with either key.
		/// </summary>
		protected override void DoLoad()
		{
			SqlCommand cmd = core.cmdGetAllRoles;
			cmd.Connection = (SqlConnection)core.Connection;
			using(new dradelor.Database.DbOpen(core.Connection))
			{
				SqlDataReader dr = cmd.ExecuteReader();
				while (dr.Read())
				{
					FFRole role = new FFRole(dr.GetInt32(0), dr.GetString(1), dr.GetString(2));
					cache.Add(role.Id, role);
					cache.Add(role.Name, role);
				}
				dr.Close();
			}
		}
	}
}
