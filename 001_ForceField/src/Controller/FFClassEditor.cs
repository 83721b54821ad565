using System.Data;
using System.Data.SqlClient;
using System.Collections;
using dradelor.Database;

namespace ForceField.Controller
{
	/// <summary>
	/// An editor for FFClass items and rules associated with them
	/// </summary>
	public sealed class FFClassEditor : FFEditor
	{
		/// <summary>
		/// Constructs a class editor associated with a non-existing database object
		/// </summary>
		/// <param name="Controller">The controller of the editor</param>
		internal FFClassEditor(FFController Controller):base(Controller)
		{
			rules=new FFRuleEditorList(Controller,this);
		}

		/// <summary>
		/// Constructs a classs editor associated with an existing database object
		/// </summary>
		/// <param name="Controller">The controller of the editor</param>
		/// <param name="sclass">The associated class</param>
		internal FFClassEditor(FFController Controller,FFClass sclass):base(Controller,sclass.Id)
		{
			FFRole role;
			
			name=sclass.Name;
			description=sclass.Description;
			isExplicit=sclass.IsExplicit;
			
			//Initializing rules
			SqlCommand cmd=Controller.cmdGetRules;
			cmd.Parameters["@class_id"].Value=sclass.Id;
			cmd.Connection=(SqlConnection)Controller.Manager.Connection;
			SqlDataReader reader;
			ArrayList data_list=new ArrayList();
			RuleData data;
			// All rows are read into a list before any rule editors are built, because building
			// them calls the manager, which may need the same connection while the reader is open.
			using(new DbOpen(Controller.Manager.Connection))
			{
				reader=cmd.ExecuteReader();
				while(reader.Read())
				{
					data=new RuleData();
					data.rule_id=reader.GetInt32(0);
					data.action=reader.GetInt32(1);
					// A NULL person or role column is stored as 0, meaning the rule targets no
					// person or no role.
					if(reader.GetValue(2)==System.DBNull.Value)
						data.person=0;
					else
						data.person=reader.GetInt32(2);
					if(reader.GetValue(3)==System.DBNull.Value)
						data.role=0;
					else
						data.role=reader.GetInt32(3);
					// Access byte 0 is no, 1 is yes, 2 is inherited; any other value leaves access
					// at its default.
					if(reader.GetByte(4)==0)
						data.access=FFRuleAccess.no;
					else if(reader.GetByte(4)==1)
						data.access=FFRuleAccess.yes;
					else if(reader.GetByte(4)==2)
						data.access=FFRuleAccess.inherited;
					data_list.Add(data);
				}
				reader.Close();
			}
			
			rules=new FFRuleEditorList(Controller,this);
			int i;
			for(i=0;i<data_list.Count;i++)
			{
				data=(RuleData) data_list[i];
				FFAction action=Controller.Manager.GetAction(data.action);
				FFPerson person=null;
				if(data.person>0)
					person=Controller.Manager.GetPerson(data.person);
				role=null;
				if(data.role>0)
					role=Controller.Manager.GetRole(data.role);
				FFRuleEditor editor=new FFRuleEditor(Controller,data.rule_id,action,person,
					role,data.access,this);
				// Rules loaded from the database start as Updated, so they are rewritten in their
				// current order and class when the controller saves.
				editor.Modification=FFModification.Updated;
				Controller.Editors.Add(editor);
				rules.Append(editor);
			}
		}
		
		/// <summary>
		/// A list of arguments specifying a database FFRule object
		/// </summary>
		private class RuleData
		{
			public int rule_id,action,person,role;
			public FFRuleAccess access;
		}
		/// <summary>
		/// Moves a rule before a specified rule of the class
		/// </summary>
		/// <param name="rule">The rule to be moved</param>
		/// <param name="refRule">The reference rule</param>
		public void InsertBefore(FFRuleEditor rule,FFRuleEditor refRule)
		{
			int refIndex=rules.IndexOf(refRule);
			if(refIndex==-1)
				throw new System.ArgumentException("Class rules does not contain given refRule");
			// Removing a rule that stands before refRule in this class moves refRule up by one
			if(rule.ClassEditor==this&&rules.IndexOf(rule)<refIndex)
				refIndex--;
			InsertBefore(rule,refIndex);
		}
		/// <summary>
		/// Moves a rule before another specificed rule
		/// </summary>
		/// <param name="rule">The rule to be moved</param>
		/// <param name="refIndex">The index of the reference rule in the class</param>
		public void InsertBefore(FFRuleEditor rule,int refIndex)
		{
			// Removing from the owning class first lets a rule move within the same class or
			// between classes; refIndex is taken after that removal.
			rule.ClassEditor.Rules.Remove(rule);
			rules.Insert(refIndex,rule);
			rule.SetClassEditor(this);
			// The weights of the class' rules change, so all of them are written again
			foreach(FFRuleEditor r in rules)
				r.Modification=FFModification.Updated;
		}

		/// <summary>
		/// An ordered list of rules associated with the editor. They determine access to the object dynamically
		/// </summary>
		private FFRuleEditorList rules;
		
		/// <summary>
		/// An internal value, see the Name property
		/// </summary>
		private string name="";
		
		/// <summary>
		/// Gets or sets the class' name in UTF-8
		/// </summary>
		public string Name
		{
			get {return name;}
			set
			{
				name=value;
				Modification=FFModification.Updated;
			}
		}

		/// <summary>
		/// An internal value, see the Description property
		/// </summary>
		private string description="";

		/// <summary>
		/// Gets or sets the class' description in UTF-8
		/// </summary>
		public string Description
		{
			get {return description;}
			set
			{
				description=value;
				Modification=FFModification.Updated;
			}
		}
		
		/// <summary>
		/// An internal value, see the Parent property
		/// </summary>
		private FFClassEditor parent=null;
		/// <summary>
		/// An internal value, see the Parent property
		/// </summary>
		private bool parentAssigned=false;
		
		/// <summary>
		/// Gets or sets the parent class
		/// </summary>
		public FFClassEditor Parent
		{
			get
			{
				// The parent is fetched lazily once; after this, or after an explicit assignment,
				// the cached value is used.
				if(!parentAssigned)
				{
					SqlCommand cmd=Controller.cmdGetClassParent;
					cmd.Parameters["@class_id"].Value=Id;
					cmd.Connection=(SqlConnection)Controller.Manager.Connection;
					object obj=System.DBNull.Value;
					using(new DbOpen(Controller.Manager.Connection))
					{
						obj=cmd.ExecuteScalar();
					}
					if(obj!=System.DBNull.Value)
						parent=Controller.GetClass(System.Convert.ToInt32(obj));
					parentAssigned=true;
				}
				return parent;
			}
			set
			{
				// Walks up the proposed parent chain, loading parents as needed, and rejects any
				// assignment that would create a cycle.
				if(value!=null)
					for(FFClassEditor c=value;c!=null;c=c.Parent)
						if(c==this)
							throw new System.ArgumentException("Specified parent or one of its grandparents is this class.");
				parent=value;
				parentAssigned=true;
				Modification=FFModification.Updated;
				// A new parent with no id must be inserted first, so it is moved to the front of
				// Controller.Editors to get its id before this class refers to it.
				if(parent!=null && parent.Id==0)
				{
					Controller.Editors.Remove(parent);
					Controller.Editors.Insert(0,parent);
					parent.Parent=parent.Parent; //Moves the new parent's own ancestors ahead of it as well
				}
			}
		}

		/// <summary>
		/// See the rules property
		/// </summary>
		public FFRuleEditorList Rules
		{
			get {return rules;}
		}
		/// <summary>
		/// An internal value, see the IsExplicit property
		/// </summary>
		private bool isExplicit=false;
		/// <summary>
		/// Gets or sets whether the class is explicit
		/// </summary>
		public bool IsExplicit
		{
			get {return isExplicit;}
			set
			{
				isExplicit=value;
				Modification=FFModification.Updated;
			}
		}

		/// <summary>
		/// Updates the associated object
		/// </summary>
		internal override void Update()
		{
			SqlCommand cmd=null;
			switch(modification)
			{
				case FFModification.Inserted:
					// An empty name uses a separate insert command that has no @name parameter.
					if(name!="")
					{
						cmd=Controller.cmdInsertClass;
						cmd.Parameters["@name"].Value=name;
					}
					else
						cmd=Controller.cmdInsertClassNoName;
					cmd.Parameters["@description"].Value=description;
					if(parent!=null)
						cmd.Parameters["@parent"].Value=parent.Id;
					else
						cmd.Parameters["@parent"].Value=System.DBNull.Value;
					cmd.Parameters["@explicit"].Value=isExplicit;
					break;
				case FFModification.Deleted:
					if(id==0)
						break;
					cmd=Controller.cmdDeleteClass;
					cmd.Parameters["@class_id"].Value=id;
					break;
				case FFModification.Updated:
					// The parent is written only if it was loaded or set; otherwise a command is
					// used that leaves the stored parent unchanged.
					if(parentAssigned)
					{
						cmd=Controller.cmdUpdateClass;
						if(parent!=null)
							cmd.Parameters["@parent"].Value=parent.Id;
						else
							cmd.Parameters["@parent"].Value=System.DBNull.Value;
					}
					else
						cmd=Controller.cmdUpdateClassNoParent;
					cmd.Parameters["@class_id"].Value=id;
					cmd.Parameters["@name"].Value=name;
					cmd.Parameters["@description"].Value=description;
					cmd.Parameters["@explicit"].Value=isExplicit;
					break;
				default:
					break;
			}
			if(cmd!=null)
			{
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection))
				{
					cmd.ExecuteNonQuery();
				}
				// Reads @class_id back, giving the new key after an insert.
				id=System.Convert.ToInt32(cmd.Parameters["@class_id"].Value);
			}
			base.Update();
		}
	}
}
