/*
 * Holds editable copies of a person's login, password and locked flag and writes them back on
 * Update. Each setter marks the editor Updated. Update chooses the insert, delete or update
 * command from the modification state and runs it on the manager's connection. It then reads
 * @person_id back, so an inserted person learns its id.
 */
using System;
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField.Controller {
	public sealed class FFPersonEditor:FFEditor {
		private string _login;
		private string _password;
		private bool _locked;

		internal FFPersonEditor(FFController Controller):base(Controller) {
		}
		internal FFPersonEditor(FFController Controller,FFPerson person):base(Controller,person.Id) {
			_login=person.Login;
			_password=person.Password;
			_locked=person.Locked;
		}
		public string Login {
			get {return _login;}
			set {
				Modification=FFModification.Updated;
				_login=value;
			}
		}
		public string Password {
			get {return _password;}
			set {
				Modification=FFModification.Updated;
				_password=value;
			}
		}
		public bool Locked {
			get {return _locked;}
			set {
				Modification=FFModification.Updated;
				_locked=value;
			}
		}
		internal override void Update() {
			SqlCommand cmd=null;
			switch(modification) {
				case FFModification.Inserted:
					cmd=Controller.cmdInsertPerson;					
					cmd.Parameters["@login"].Value=_login;
					cmd.Parameters["@password"].Value=_password;
					cmd.Parameters["@locked"].Value=_locked;										
					break;
				case FFModification.Deleted:					
					if(id==0) {
						// not stored in the database; nothing to delete
						break;
					}
					cmd=Controller.cmdDeletePerson;
					cmd.Parameters["@person_id"].Value=id;
					break;
				case FFModification.Updated:
					cmd=Controller.cmdUpdatePerson;
					cmd.Parameters["@person_id"].Value=id;
					cmd.Parameters["@login"].Value=_login;
					cmd.Parameters["@password"].Value=_password;
					cmd.Parameters["@locked"].Value=_locked;
					break;
			}
			// No command runs for any other state, or for deleting a person that was never stored,
			// but base.Update is still called.
			if(cmd!=null) {
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection)) {
					cmd.ExecuteNonQuery();
				}
				// Editors placed later in the list, such as an object owned by this person, read
				// this id when they write.
				id=Convert.ToInt32(cmd.Parameters["@person_id"].Value);
			}
			base.Update();
		}
	}
}
