/*
 * Hands out editor objects for actions, classes, roles, role assignments, objects and persons, and
 * keeps one editor per item in the shared Editors list, so repeated lookups of the same id return
 * the same instance. Lookups by id or name go through the manager from FFManager.Get. Object rows,
 * an object's class and role assignments are read here directly with the prepared commands, using
 * the manager's connection. New items come back as editors marked Inserted. UpdateAll calls Update
 * on every registered editor, then has the manager clear unused classes and its cache.
 */
namespace ForceField.Controller
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Web;
	using System.Web.SessionState;
	using System.Web.UI;
	using System.Web.UI.HtmlControls;
	using System.Web.UI.WebControls;
	using System.Data;
	using System.Data.SqlClient;
	using System.Data.SqlTypes;

	using dradelor.Database;

	public class FFController : Component
	{
		#region Designer Generated Code
		private void InitializeComponent()
		{
			this.cmdInsertAction = new SqlCommand();
			this.cmdDeleteAction = new SqlCommand();
			this.cmdUpdateAction = new SqlCommand();
			this.cmdGetClassParent = new SqlCommand();
			this.cmdInsertRole = new SqlCommand();
			this.cmdDeleteRole = new SqlCommand();
			this.cmdUpdateRole = new SqlCommand();
			this.cmdInsertClass = new SqlCommand();
			this.cmdDeleteClass = new SqlCommand();
			this.cmdUpdateClass = new SqlCommand();
			this.cmdGetPersonRoles = new SqlCommand();
			this.cmdInsertPersonRole = new SqlCommand();
			this.cmdDeletePersonRole = new SqlCommand();
			this.cmdGetRules = new SqlCommand();
			this.cmdInsertRule = new SqlCommand();
			this.cmdUpdateRule = new SqlCommand();
			this.cmdDeleteRule = new SqlCommand();
			this.cmdCheckClassParent = new SqlCommand();
			this.cmdGetObjectClass = new SqlCommand();
			this.cmdGetObject = new SqlCommand();
			this.cmdUpdateClassNoParent = new SqlCommand();
			this.cmdInsertObject = new SqlCommand();
			this.cmdDeleteObject = new SqlCommand();
			this.cmdUpdateObject = new SqlCommand();
			this.cmdUpdateObjectNoParent = new SqlCommand();
			this.cmdInsertPerson = new SqlCommand();
			this.cmdDeletePerson = new SqlCommand();
			this.cmdUpdatePerson = new SqlCommand();
			this.cmdInsertClassNoName = new SqlCommand();
			// 
			// cmdInsertAction
			// 
			this.cmdInsertAction.CommandText = "set @action_id = (select Max(action_id) + 1 from FF_Action); insert into FF_Acti" +
				"on (action_id, name, internal, description) values (@action_id, @name, @interna" +
				"l, @description)";
			this.cmdInsertAction.Parameters.Add(new SqlParameter("@action_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertAction.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdInsertAction.Parameters.Add(new SqlParameter("@internal", SqlDbType.Bit));
			this.cmdInsertAction.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			// 
			// cmdDeleteAction
			// 
			this.cmdDeleteAction.CommandText = "delete from FF_Action where action_id = @action_id";
			this.cmdDeleteAction.Parameters.Add(new SqlParameter("@action_id", SqlDbType.Int));
			// 
			// cmdUpdateAction
			// 
			this.cmdUpdateAction.CommandText = "update FF_Action set name = @name, description = @description, internal = @inter" +
				"nal where action_id = @action_id";
			this.cmdUpdateAction.Parameters.Add(new SqlParameter("@action_id", SqlDbType.Int));
			this.cmdUpdateAction.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdUpdateAction.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdUpdateAction.Parameters.Add(new SqlParameter("@internal", SqlDbType.Bit));
			// 
			// cmdGetClassParent
			// 
			this.cmdGetClassParent.CommandText = "select parent from FF_Class where class_id = @class_id";
			this.cmdGetClassParent.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			// 
			// cmdInsertRole
			// 
			this.cmdInsertRole.CommandText = "set @role_id = (select Max(role_id) + 1 from FF_Role); insert into FF_Role (role" +
				"_id, name, internal, description) values (@role_id, @name, @internal, @descript" +
				"ion)";
			this.cmdInsertRole.Parameters.Add(new SqlParameter("@role_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertRole.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdInsertRole.Parameters.Add(new SqlParameter("@internal", SqlDbType.Bit));
			this.cmdInsertRole.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			// 
			// cmdDeleteRole
			// 
			this.cmdDeleteRole.CommandText = "delete from FF_Role where role_id = @role_id";
			this.cmdDeleteRole.Parameters.Add(new SqlParameter("@role_id", SqlDbType.Int));
			// 
			// cmdUpdateRole
			// 
			this.cmdUpdateRole.CommandText = "update FF_Role set name = @name, description = @description, internal = @interna" +
				"l where role_id = @role_id";
			this.cmdUpdateRole.Parameters.Add(new SqlParameter("@role_id", SqlDbType.Int));
			this.cmdUpdateRole.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdUpdateRole.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdUpdateRole.Parameters.Add(new SqlParameter("@internal", SqlDbType.Bit));
			// 
			// cmdInsertClass
			// 
			this.cmdInsertClass.CommandText = "set @class_id = (select Max(class_id) + 1 from FF_Class); insert into FF_Class (" +
				"class_id, name, description, parent, explicit) values (@class_id, @name, @descr" +
				"iption, @parent, @explicit)";
			this.cmdInsertClass.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertClass.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdInsertClass.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdInsertClass.Parameters.Add(new SqlParameter("@parent", SqlDbType.Int));
			this.cmdInsertClass.Parameters.Add(new SqlParameter("@explicit", SqlDbType.Bit));
			// 
			// cmdDeleteClass
			// 
			this.cmdDeleteClass.CommandText = "delete from FF_Class where class_id = @class_id";
			this.cmdDeleteClass.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			// 
			// cmdUpdateClass
			// 
			this.cmdUpdateClass.CommandText = "update FF_Class set name = @name, description = @description, parent = @parent, " +
				"explicit = @explicit where class_id = @class_id";
			this.cmdUpdateClass.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			this.cmdUpdateClass.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdUpdateClass.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdUpdateClass.Parameters.Add(new SqlParameter("@parent", SqlDbType.Int));
			this.cmdUpdateClass.Parameters.Add(new SqlParameter("@explicit", SqlDbType.Bit));
			// 
			// cmdGetPersonRoles
			// 
			this.cmdGetPersonRoles.CommandText = "select person, role, context from FF_PersonRole where ((person = @person) or (@pe" +
				"rson is null)) and ((role = @role) or (@role is null)) and ((context = @context) o" +
				"r (@context is null))";
			this.cmdGetPersonRoles.Parameters.Add(new SqlParameter("@person", SqlDbType.Int));
			this.cmdGetPersonRoles.Parameters.Add(new SqlParameter("@role", SqlDbType.Int));
			this.cmdGetPersonRoles.Parameters.Add(new SqlParameter("@context", SqlDbType.Int));
			// 
			// cmdInsertPersonRole
			// 
			this.cmdInsertPersonRole.CommandText = "insert into FF_PersonRole (person, role, context) values (@person, @role, @cont" +
				"ext)";
			this.cmdInsertPersonRole.Parameters.Add(new SqlParameter("@person", SqlDbType.Int));
			this.cmdInsertPersonRole.Parameters.Add(new SqlParameter("@role", SqlDbType.Int));
			this.cmdInsertPersonRole.Parameters.Add(new SqlParameter("@context", SqlDbType.Int));
			// 
			// cmdDeletePersonRole
			// 
			this.cmdDeletePersonRole.CommandText = "delete from FF_PersonRole where person = @person and role = @role and context = " +
				"@context";
			this.cmdDeletePersonRole.Parameters.Add(new SqlParameter("@person", SqlDbType.Int));
			this.cmdDeletePersonRole.Parameters.Add(new SqlParameter("@role", SqlDbType.Int));
			this.cmdDeletePersonRole.Parameters.Add(new SqlParameter("@context", SqlDbType.Int));
			// 
			// cmdGetRules
			// 
			this.cmdGetRules.CommandText = "select rule_id, action, person, role, access from FF_Rule where class = @class_i" +
				"d order by weight desc";
			this.cmdGetRules.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			// 
			// cmdInsertRule
			// 
			this.cmdInsertRule.CommandText = "insert into FF_Rule (class, action, person, role, access, weight) values (@class" +
				"_id, @action_id, @person_id, @role_id, @access, @weight); set @rule_id = (select" +
				" Max(rule_id) from FF_Rule)";
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@action_id", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@person_id", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@role_id", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@access", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@weight", SqlDbType.Int));
			this.cmdInsertRule.Parameters.Add(new SqlParameter("@rule_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			// 
			// cmdUpdateRule
			// 
			this.cmdUpdateRule.CommandText = "update FF_Rule set class = @class_id, action = @action_id, person = @person_id, role = @role_id, " +
				"access = @access, weight = @weight where rule_id = @rule_id";
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@rule_id", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@action_id", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@person_id", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@role_id", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@access", SqlDbType.Int));
			this.cmdUpdateRule.Parameters.Add(new SqlParameter("@weight", SqlDbType.Int));
			// 
			// cmdDeleteRule
			// 
			this.cmdDeleteRule.CommandText = "delete from FF_Rule where rule_id = @rule_id";
			this.cmdDeleteRule.Parameters.Add(new SqlParameter("@rule_id", SqlDbType.Int));
			// 
			// cmdCheckClassParent
			// 
			this.cmdCheckClassParent.CommandText = "while (1 = 1) begin set @id = (select parent from FF_Class where class_id = @id); selec" +
				"t @id; if (@id = 6) or (@id is null) break; end";
			this.cmdCheckClassParent.Parameters.Add(new SqlParameter("@id", SqlDbType.NVarChar, 0, ParameterDirection.InputOutput, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			// 
			// cmdGetObjectClass
			// 
			this.cmdGetObjectClass.CommandText = "select class from FF_Object where object_id = @id";
			this.cmdGetObjectClass.Parameters.Add(new SqlParameter("@id", SqlDbType.Int));
			// 
			// cmdGetObject
			// 
			this.cmdGetObject.CommandText = "select owner, class, parent from FF_Object where object_id = @id";
			this.cmdGetObject.Parameters.Add(new SqlParameter("@id", SqlDbType.Int));
			// 
			// cmdUpdateClassNoParent
			// 
			this.cmdUpdateClassNoParent.CommandText = "update FF_Class set name = @name, description = @description, explicit = @explic" +
				"it where class_id = @class_id";
			this.cmdUpdateClassNoParent.Parameters.Add(new SqlParameter("@class_id", SqlDbType.NVarChar));
			this.cmdUpdateClassNoParent.Parameters.Add(new SqlParameter("@name", SqlDbType.NVarChar));
			this.cmdUpdateClassNoParent.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdUpdateClassNoParent.Parameters.Add(new SqlParameter("@explicit", SqlDbType.Bit));
			// 
			// cmdInsertObject
			// 
			this.cmdInsertObject.CommandText = @"set @object_id = (select Max(object_id) + 1 from FF_Object); insert into FF_Object (object_id, owner, class, parent) values (@object_id, @owner, @class, @parent)";
			this.cmdInsertObject.Parameters.Add(new SqlParameter("@object_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertObject.Parameters.Add(new SqlParameter("@owner", SqlDbType.Int));
			this.cmdInsertObject.Parameters.Add(new SqlParameter("@class", SqlDbType.Int));
			this.cmdInsertObject.Parameters.Add(new SqlParameter("@parent", SqlDbType.Int));
			// 
			// cmdDeleteObject
			// 
			this.cmdDeleteObject.CommandText = "delete from FF_Object where object_id = @object_id";
			this.cmdDeleteObject.Parameters.Add(new SqlParameter("@object_id", SqlDbType.Int));
			// 
			// cmdUpdateObject
			// 
			this.cmdUpdateObject.CommandText = "update FF_Object set owner = @owner, class = @class, parent = @parent where obje" +
				"ct_id = @object_id";
			this.cmdUpdateObject.Parameters.Add(new SqlParameter("@object_id", SqlDbType.Int));
			this.cmdUpdateObject.Parameters.Add(new SqlParameter("@owner", SqlDbType.Int));
			this.cmdUpdateObject.Parameters.Add(new SqlParameter("@class", SqlDbType.Int));
			this.cmdUpdateObject.Parameters.Add(new SqlParameter("@parent", SqlDbType.Int));
			// 
			// cmdUpdateObjectNoParent
			// 
			this.cmdUpdateObjectNoParent.CommandText = "update FF_Object set owner = @owner, class = @class where object_id = @object_id" +
				"";
			this.cmdUpdateObjectNoParent.Parameters.Add(new SqlParameter("@object_id", SqlDbType.Int));
			this.cmdUpdateObjectNoParent.Parameters.Add(new SqlParameter("@owner", SqlDbType.Int));
			this.cmdUpdateObjectNoParent.Parameters.Add(new SqlParameter("@class", SqlDbType.Int));
			// 
			// cmdInsertPerson
			// 
			this.cmdInsertPerson.CommandText = "set @person_id = (select Max(person_id) + 1 from FF_Person); insert into FF_Pers" +
				"on (person_id, login, password, locked) values (@person_id, @login, @password, " +
				"@locked)";
			this.cmdInsertPerson.Parameters.Add(new SqlParameter("@person_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertPerson.Parameters.Add(new SqlParameter("@login", SqlDbType.NVarChar));
			this.cmdInsertPerson.Parameters.Add(new SqlParameter("@password", SqlDbType.NVarChar));
			this.cmdInsertPerson.Parameters.Add(new SqlParameter("@locked", SqlDbType.Bit));
			// 
			// cmdDeletePerson
			// 
			this.cmdDeletePerson.CommandText = "delete from FF_Person where person_id = @person_id";
			this.cmdDeletePerson.Parameters.Add(new SqlParameter("@person_id", SqlDbType.Int));
			// 
			// cmdUpdatePerson
			// 
			this.cmdUpdatePerson.CommandText = "update FF_Person set login = @login, password = @password, locked = @locked wher" +
				"e person_id = @person_id";
			this.cmdUpdatePerson.Parameters.Add(new SqlParameter("@person_id", SqlDbType.Int));
			this.cmdUpdatePerson.Parameters.Add(new SqlParameter("@login", SqlDbType.NVarChar));
			this.cmdUpdatePerson.Parameters.Add(new SqlParameter("@password", SqlDbType.NVarChar));
			this.cmdUpdatePerson.Parameters.Add(new SqlParameter("@locked", SqlDbType.Bit));
			// 
			// cmdInsertClassNoName
			// 
			this.cmdInsertClassNoName.CommandText = "set @class_id = (select Max(class_id) + 1 from FF_Class); insert into FF_Class (class_id, name, description, parent, explicit) " +
				"values (@class_id, '#' + cast(@class_id as varchar), @description, @parent, @explicit)";
			this.cmdInsertClassNoName.Parameters.Add(new SqlParameter("@class_id", SqlDbType.Int, 0, ParameterDirection.Output, false, ((System.Byte)(0)), ((System.Byte)(0)), "", DataRowVersion.Current, null));
			this.cmdInsertClassNoName.Parameters.Add(new SqlParameter("@description", SqlDbType.NVarChar));
			this.cmdInsertClassNoName.Parameters.Add(new SqlParameter("@parent", SqlDbType.Int));
			this.cmdInsertClassNoName.Parameters.Add(new SqlParameter("@explicit", SqlDbType.Bit));
		}
		#endregion

		public FFController()
		{
		    InitializeComponent();
		    Editors = new ArrayList(); 
		    // Every lookup, the connection and the cache clearing in UpdateAll come from this one
		    // manager.
		    manager = FFManager.Get();
		}

		internal SqlCommand cmdDeleteAction;
		internal SqlCommand cmdInsertAction;
		internal SqlCommand cmdUpdateAction;
		internal SqlCommand cmdGetClassParent;

		internal SqlCommand cmdInsertRole;
		internal SqlCommand cmdDeleteRole;
		internal SqlCommand cmdUpdateRole;

		internal SqlCommand cmdInsertClass;
		internal SqlCommand cmdDeleteClass;
		internal SqlCommand cmdUpdateClass;

		internal SqlCommand cmdInsertPersonRole;
		internal SqlCommand cmdDeletePersonRole;

		internal SqlCommand cmdGetRules;
		internal SqlCommand cmdInsertRule;
		internal SqlCommand cmdUpdateRule;
		internal SqlCommand cmdDeleteRule;

		internal SqlCommand cmdGetPersonRoles;

		internal SqlCommand cmdCheckClassParent;

		FFManager manager;

		public FFManager Manager
		{
		    get
		    {
		        return manager;
		    }
		}

		/// <summary>
		/// The Inserted mark and the registration in Editors are what let UpdateAll write the new
		/// action later.
		/// </summary>
		public FFActionEditor CreateAction()
		{
		    FFActionEditor ae = new FFActionEditor(this);
		    ae.Modification = FFModification.Inserted;
		    Editors.Add(ae);
		    return ae;
		}

		/// <summary>
		/// Reuses a registered editor only when its exact type is FFActionEditor and its Id
		/// matches; otherwise wraps the item and registers it. A null item gives null, so an
		/// unknown id or name gives null from the public overloads.
		/// </summary>
		FFActionEditor GetAction(FFAction action)
		{
		    if (action == null)
		        return null;
		    foreach (FFEditor ed in Editors)
		        if (ed.GetType() == typeof(FFActionEditor) && 
		            ed.Id == action.Id)
		            return (FFActionEditor)ed;
		    FFActionEditor result = new FFActionEditor(this, action);
		    Editors.Add(result);
		    return result;
		}
		public FFActionEditor GetAction(int id)
		{
		    return GetAction(Manager.GetAction(id));
		}
		public FFActionEditor GetAction(string name)
		{
		    return GetAction(Manager.GetAction(name));
		}
		/// <summary>
		/// Each action goes through GetAction, so editors already handed out appear in the result
		/// instead of duplicates.
		/// </summary>
		public FFActionEditor[] GetActions()
		{
		    ArrayList actions = new ArrayList();
		    FFAction[] manag = (FFAction[])Manager.GetActions();
		    foreach (FFAction ac in manag)
		        actions.Add(GetAction(ac));
		    FFActionEditor[] result = new FFActionEditor[actions.Count];
		    actions.CopyTo(result);
		    return result;
		}

		/// <summary>
		/// This holds one editor per loaded or created item, so an editor handed out stays the same
		/// instance until the controller is dropped. Only a new editor that is deleted before it
		/// is written leaves the list.
		/// </summary>
		internal ArrayList Editors;

		public FFClassEditor CreateClass()
		{
		    FFClassEditor ce = new FFClassEditor(this);
		    ce.Modification = FFModification.Inserted;
		    Editors.Add(ce);
		    return ce;
		}

		FFClassEditor GetClass(FFClass sclass)
		{
		   if (sclass == null)
		        return null;
		    foreach (FFEditor ed in Editors)
		        if (ed.GetType() == typeof(FFClassEditor) && 
		            ed.Id == sclass.Id)
		            return (FFClassEditor)ed;
		    FFClassEditor result = new FFClassEditor(this, sclass);
		    Editors.Add(result);
		    return result;
		}
		public FFClassEditor GetClass(int id)
		{
		    return GetClass(Manager.GetClass(id));
		}
		public FFClassEditor GetClass(string name)
		{
		    return GetClass(Manager.GetClass(name));
		}
		/// <summary>
		/// Reads the object's class id. A NULL column is read as 0, and so is a missing row, since
		/// ExecuteScalar then returns null and Convert.ToInt32(null) is 0. The existing class is
		/// returned only when it is explicit. Otherwise the result is a new explicit class editor.
		/// For example, an object whose class 5 is not explicit gets a fresh class that is not yet
		/// written.
		/// </summary>
		public FFClassEditor GetClassForObject(FFObject obj)
		{
		    SqlCommand cmd = this.cmdGetObjectClass;
		    cmd.Parameters["@id"].Value = obj.Id;
		    cmd.Connection = (SqlConnection)Manager.Connection;
		    int c;
		    using (DbOpen dbo = new DbOpen(Manager.Connection))
		    {
		        object res = cmd.ExecuteScalar();
		        if (res == DBNull.Value)
		            c = 0;
		        else
		            c = Convert.ToInt32(res);
		    }
		    if (c > 0)
		    {
		        FFClass fc = Manager.GetClass(c);
		        if (fc.IsExplicit)
		            return GetClass(c);
		    }
		    FFClassEditor cf = this.CreateClass();
		    cf.IsExplicit = true;
		    return cf;
		}
		/// <summary>
		/// Classes that are explicit are left out unless getExplicit is true. The parameterless
		/// overload passes false.
		/// </summary>
		public FFClassEditor[] GetClasses(bool getExplicit)
		{
		    ArrayList classes = new ArrayList();
		    FFClass[] manag = (FFClass[])Manager.GetClasses();
		    foreach (FFClass sc in manag)
		    {
		        if (sc.IsExplicit && !getExplicit)
		            continue;
		        classes.Add(this.GetClass(sc));
		    }
		    FFClassEditor[] result = new FFClassEditor[classes.Count];
		    classes.CopyTo(result);
		    return result;
		}
		public FFClassEditor[] GetClasses()
		{
		    return GetClasses(false);
		}

		public FFRoleEditor CreateRole()
		{
		    FFRoleEditor re = new FFRoleEditor(this);
		    re.Modification = FFModification.Inserted;
		    Editors.Add(re);
		    return re;
		}

		FFRoleEditor GetRole(FFRole role)
		{
		    if (role == null)
		        return null;
		    foreach (FFEditor ed in Editors)
		        if (ed.GetType() == typeof(FFRoleEditor) && 
		            ed.Id == role.Id)
		            return (FFRoleEditor)ed;
		    FFRoleEditor result = new FFRoleEditor(this, role);
		    Editors.Add(result);
		    return result;
		}
		public FFRoleEditor GetRole(int id)
		{
		    return GetRole(Manager.GetRole(id));
		}
		public FFRoleEditor GetRole(string name)
		{
		    return GetRole(Manager.GetRole(name));
		}
		public FFRoleEditor[] GetRoles()
		{
		    ArrayList roles = new ArrayList();
		    FFRole[] manag = (FFRole[])Manager.GetRoles();
		    foreach (FFRole ro in manag)
		        roles.Add(GetRole(ro));
		    FFRoleEditor[] result = new FFRoleEditor[roles.Count];
		    roles.CopyTo(result);
		    return result;
		}

		/// <summary>
		/// Always creates a new Inserted editor. It does not look in Editors for one with the same
		/// person, role and context.
		/// </summary>
		public FFPersonRoleEditor AssignRole(FFPerson person, FFRole role, FFObject context)
		{
		    FFPersonRoleEditor pre = new FFPersonRoleEditor(this, person, role, context);
		    pre.Modification = FFModification.Inserted;
		    Editors.Add(pre);
		    return pre;
		}

		/// <summary>
		/// Returns the registered assignment editor whose person, role and context all equal the
		/// given ones, or registers a new one without the Inserted mark, as it describes a stored
		/// row.
		/// </summary>
		FFPersonRoleEditor GetPersonRole(FFPerson person, FFRole role, FFObject context)
		{
		    foreach (FFEditor e in Editors)
		    {
		        if (e.GetType() != typeof(FFPersonRoleEditor))
		            continue;
		        FFPersonRoleEditor pre = (FFPersonRoleEditor)e;
		        if (pre.Person == person && pre.Role == role && 
		            pre.Context == context)
		            return pre;
		    }
		    FFPersonRoleEditor newpre = new FFPersonRoleEditor(this, person, 
		        role, context);
		    Editors.Add(newpre);
		    return newpre;
		}
		/// <summary>
		/// Any argument left null is sent as DBNull, which the query treats as a wildcard. Passing
		/// only a person lists all of that person's assignments.
		/// </summary>
		public FFPersonRoleEditor[] GetAssignments(FFPerson person, FFRole role, 
		    FFObject context)
		{
		    SqlCommand cmd = cmdGetPersonRoles;
		    cmd.Connection = (SqlConnection)Manager.Connection;
		    if (person != null)
		        cmd.Parameters["@person"].Value = person.Id;
		    else
		        cmd.Parameters["@person"].Value = DBNull.Value;
		    if (role != null)
		        cmd.Parameters["@role"].Value = role.Id;
		    else
		        cmd.Parameters["@role"].Value = DBNull.Value;
		    if (context != null)
		        cmd.Parameters["@context"].Value = context.Id;
		    else
		        cmd.Parameters["@context"].Value = DBNull.Value;
		    // The raw ids are collected and the reader is closed before any of them is turned into
		    // manager items and editors.
		    ArrayList roles = new ArrayList();
		    using (DbOpen dbo = new DbOpen(Manager.Connection))
		    {
		        SqlDataReader d = cmd.ExecuteReader();
		        while (d.Read())
		        {
		            PersonRoleData pd = new PersonRoleData();
		            pd.person = d.GetInt32(0);
		            pd.role = d.GetInt32(1);
		            pd.context = d.GetInt32(2);
		            roles.Add(pd);
		        }
		        d.Close();
		    }
		    FFPersonRoleEditor[] result = new FFPersonRoleEditor[roles.Count];
		    for (int i = 0; i < roles.Count; i++)
		    {
		        PersonRoleData pd = (PersonRoleData)roles[i];
		        FFPerson p = Manager.GetPerson(pd.person);
		        FFRole r = Manager.GetRole(pd.role);
		        FFObject c = Manager.GetObjectHandle(pd.context);
		        result.SetValue(this.GetPersonRole(p, r, c), i);
		    }
		    return result;
		}

		internal SqlCommand cmdGetObjectClass;

		/// <summary>
		/// Holds the three ids of one FF_PersonRole row while the reader is open.
		/// </summary>
		class PersonRoleData
		{
		    public int person, role, context;
		}

		public FFObjectEditor CreateObject()
		{
		    FFObjectEditor oe = new FFObjectEditor(this);
		    oe.Modification = FFModification.Inserted;
		    Editors.Add(oe);
		    return oe;
		}

		internal SqlCommand cmdGetObject;
		/// <summary>
		/// An editor already in Editors is returned without querying. Otherwise a missing row gives
		/// null, and a found row is wrapped and registered.
		/// </summary>
		public FFObjectEditor GetObject(int id)
		{
		    foreach (FFEditor ed in Editors)
		        if (ed.GetType() == typeof(FFObjectEditor) && 
		            ed.Id == id)
		            return (FFObjectEditor)ed;

		    SqlCommand cmd = this.cmdGetObject;
		    cmd.Parameters["@id"].Value = id;
		    cmd.Connection = (SqlConnection)Manager.Connection;
		    int owner, cl, parent;
		    using (DbOpen dbo = new DbOpen(Manager.Connection))
		    using (SqlDataReader d = cmd.ExecuteReader())
		    {
		        if (!d.Read())
		            return null;
		        // NULL owner and NULL parent are both stored as -1. A NULL class is read as 0,
		        // which no class has, so the editor gets no class, as GetClassForObject does.
		        if (d[0] == DBNull.Value) owner = -1; else owner = d.GetInt32(0);
		        if (d[1] == DBNull.Value) cl = 0; else cl = d.GetInt32(1);
		        if (d[2] == DBNull.Value) parent = -1; else parent = d.GetInt32(2);
		    }
		    FFObjectEditor result = new FFObjectEditor(this, id, 
		        owner, cl, parent);
		    Editors.Add(result);
		    return result;
		}

		internal SqlCommand cmdUpdateClassNoParent;

		internal SqlCommand cmdInsertClassNoName;

		internal SqlCommand cmdInsertObject;
		internal SqlCommand cmdDeleteObject;
		internal SqlCommand cmdUpdateObject;
		internal SqlCommand cmdUpdateObjectNoParent;

		internal SqlCommand cmdInsertPerson;
		internal SqlCommand cmdDeletePerson;
		internal SqlCommand cmdUpdatePerson;

		/// <summary>
		/// Marked Inserted and registered, like the other Create methods, so UpdateAll writes it.
		/// </summary>
		public FFPersonEditor CreatePerson()
		{
		    FFPersonEditor result = new FFPersonEditor(this);
		    result.Modification = FFModification.Inserted;
		    Editors.Add(result);
		    return result;
		}

		/// <summary>
		/// Same reuse-or-register pattern as GetAction, matched on FFPersonEditor and the person's
		/// Id.
		/// </summary>
		public FFPersonEditor GetPerson(FFPerson person)
		{
		    if (person == null)
		        return null;
		    foreach (FFEditor ed in Editors)
		        if (ed.GetType() == typeof(FFPersonEditor) && 
		            ed.Id == person.Id)
		            return (FFPersonEditor)ed;
		    FFPersonEditor result = new FFPersonEditor(this, person);
		    Editors.Add(result);
		    return result;
		}
		public FFPersonEditor GetPerson(int id)
		{
		    return GetPerson(Manager.GetPerson(id));
		}
		public FFPersonEditor GetPerson(string login)
		{
		    return GetPerson(Manager.GetPerson(login));
		}

		/// <summary>
		/// Editors update in the order they were obtained. The manager calls run only after every
		/// editor has updated.
		/// </summary>
		public void UpdateAll()
		{
		    foreach (FFEditor ed in Editors)
		        ed.Update();
		    Manager.ClearUnusedClasses();
		    Manager.ClearCache();
		}
	}
}
