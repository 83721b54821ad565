/*
 * Edits a role's name and description and saves them on Update, using the insert, delete or update
 * command chosen by the modification state. Roles written here always carry @internal false.
 * @role_id is read back after the command, so an inserted role gets its id.
 */
using System;
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField.Controller {

	public sealed class FFRoleEditor:FFEditor {
		/// <summary>
		/// Both fields start empty for a new role, so an insert made without calling the setters
		/// writes empty strings rather than nulls.
		/// </summary>
		private string name="";
		private string description="";

		internal FFRoleEditor(FFController Controller):base(Controller) {
		}
		internal FFRoleEditor(FFController Controller,FFRole role):base(Controller,role.Id) {
			name=role.Name;
			description=role.Description;
		}
		public string Name {
			get {return name;}
			set {
				name=value;
				Modification=FFModification.Updated;
			}
		}
		public string Description {
			get {return description;}
			set {
				description=value;
				Modification=FFModification.Updated;
			}
		}
		internal override void Update() {
			SqlCommand cmd=null;
			switch(modification) {				
				case FFModification.Inserted:                                        
					cmd=Controller.cmdInsertRole;					
					cmd.Parameters["@name"].Value=name;
					cmd.Parameters["@description"].Value=description;
					cmd.Parameters["@internal"].Value=false;
					break;
				case FFModification.Deleted:					
					// A role with id 0 never reached the database, so deleting it sends no
					// command.
					if(id==0) {
						break;
					}
					cmd=Controller.cmdDeleteRole;
					cmd.Parameters["@role_id"].Value=id;
					break;
				case FFModification.Updated:                    
					cmd=Controller.cmdUpdateRole;					
					cmd.Parameters["@role_id"].Value=id;
					cmd.Parameters["@name"].Value=name;
					cmd.Parameters["@description"].Value=description;
					cmd.Parameters["@internal"].Value=false;
					break;
			}
			if(cmd!=null) {
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection)) {
					cmd.ExecuteNonQuery();
				}
				id=Convert.ToInt32(cmd.Parameters["@role_id"].Value);
			}		
			base.Update();
		}	
	}
}
