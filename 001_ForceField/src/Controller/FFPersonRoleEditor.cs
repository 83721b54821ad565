/*
 * Records one assignment of a role to a person within a context object; with no setters, it can
 * only be added or removed. Update picks the insert or delete command and fills all three ids
 * after the switch, so person, role and context must be set whenever a command is chosen.
 */
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField.Controller {
	public sealed class FFPersonRoleEditor:FFEditor {
		private FFPerson person=null;
		private FFRole role=null;
		private FFObject context=null;

		internal FFPersonRoleEditor(FFController Controller):base(Controller) {
		}
		internal FFPersonRoleEditor(FFController Controller,FFPerson person,FFRole role,FFObject context):base(Controller) {
			this.person=person;
			this.role=role;
			this.context=context;
		}	
		public FFPerson Person {
			get {return person;}
		}
		public FFRole Role {
			get {return role;}
		}
		public FFObject Context {
			get {return context;}
		}
		internal override void Update() {
			SqlCommand cmd=null;
			switch(modification) {				
				case FFModification.Inserted:                                        
					cmd=Controller.cmdInsertPersonRole;					
					break;
				case FFModification.Deleted:					
					// The fields are emptied after a delete runs, so calling Update again finds
					// person null and sends no second delete.
					if(person==null) {
						break;
					}
					cmd=Controller.cmdDeletePersonRole;
					break;
			}
			if(cmd!=null) {				
				cmd.Parameters["@person"].Value=person.Id;
				cmd.Parameters["@role"].Value=role.Id;
				cmd.Parameters["@context"].Value=context.Id;
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection)) {
					cmd.ExecuteNonQuery();
				}
				if(cmd==Controller.cmdDeletePersonRole) {
					person=null;role=null;context=null;
				}
			}			
			base.Update();
		}	
	}

}
