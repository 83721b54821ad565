using System;
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField.Controller
{
	/// <summary>
	/// Editor for FFAction items
	/// </summary>
	public sealed class FFActionEditor : FFEditor
	{
		/// <summary>
		/// Constructs an editor associated with an existing action
		/// </summary>
		/// <param name="Controller"></param>
		/// <param name="action"></param>
		internal FFActionEditor(FFController Controller,FFAction action):base (Controller,action.Id)
		{
			name=action.Name;
			description=action.Description;
		}
		
		/// <summary>
		/// Constructs an editor associated with a non-existing action
		/// </summary>
		/// <param name="Controller"></param>
		internal FFActionEditor(FFController Controller):base(Controller)
		{}

		/// <summary>
		/// Internal value, see the Name property
		/// </summary>
		private string name="";

		/// <summary>
		/// Gets or sets the action's name in UTF-8
		/// </summary>
		public string Name
		{
			get {return name;}
			set
			{
				name=value;
				// Each assignment marks the editor Updated; if it is already Inserted the setter
				// keeps Inserted, so a new action is still inserted.
				Modification=FFModification.Updated;
			}
		}
		
		/// <summary>
		/// Internal value, see the Description property
		/// </summary>
		private string description="";

		/// <summary>
		/// Gets or sets the action's description in UTF-8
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
		/// Updates the action
		/// </summary>
		internal override void Update()
		{
			SqlCommand cmd=null;
			switch(modification)
			{
				case FFModification.Inserted:
					cmd=Controller.cmdInsertAction;
					cmd.Parameters["@name"].Value=this.name;
					cmd.Parameters["@description"].Value=this.description;
					// Actions written by this editor are always stored with the internal flag
					// cleared.
					cmd.Parameters["@internal"].Value=false;
					break;
				case FFModification.Deleted:
					// A deleted editor whose id is 0 has no row to remove, so no command runs.
					if(id==0) //Not stored in the database; nothing to delete
						break;
					cmd=Controller.cmdDeleteAction;
					cmd.Parameters["@action_id"].Value=id;
					break;
				case FFModification.Updated:
					cmd=Controller.cmdUpdateAction;
					cmd.Parameters["@action_id"].Value=id;
					cmd.Parameters["@name"].Value=this.name;
					cmd.Parameters["@description"].Value=this.description;
					cmd.Parameters["@internal"].Value=false;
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
				// Reads @action_id back after execution; for an insert this picks up the new key,
				// for update and delete it returns the id that was set.
				id=Convert.ToInt32(cmd.Parameters["@action_id"].Value);
			}
			// Runs even when no command was executed, so the state still advances to None or the
			// id is cleared.
			base.Update();
		}
	}
}
