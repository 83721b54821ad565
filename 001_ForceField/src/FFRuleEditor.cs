/*
 * Edits one access rule on a security class: the action it covers, for one person or one role, and
 * the access value. Setters mark the rule Updated. Update writes the rule with the insert, delete
 * or update command, sending a null person or role as DBNull. It also stores the rule's weight,
 * which comes from the rule's place in its class's rule list.
 */
using System;
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField {
namespace Controller {

	public sealed class FFRuleEditor:FFEditor {
		private FFClassEditor clsed;
		private FFAction action;
		private FFPerson person;
		private FFRole role;
		private FFRuleAccess access;

		internal FFRuleEditor(FFController Controller):base(Controller) {
		}
		internal FFRuleEditor(FFController Controller,int rule_id,FFAction action,FFPerson person,FFRole role,FFRuleAccess access,FFClassEditor clsed):base(Controller,rule_id) {
			this.action=action;
			this.person=person;
			this.role=role;
			this.access=access;
			this.clsed=clsed;
		}		
		public FFAction Action {
			get {return action;}
			set {
				action=value;
				Modification=FFModification.Updated;
			}
		}
		public FFPerson Person {
			get {return person;}
			set {
				person=value;
				Modification=FFModification.Updated;
			}
		}
		public FFRole Role {
			get {return role;}
			set {
				role=value;
				Modification=FFModification.Updated;
			}
		}
		public FFRuleAccess Access {
			get {return access;}
			set {
				access=value;
				Modification=FFModification.Updated;
			}
		}		
		public int Weight {
			// Earlier rules weigh more: with three rules the first gets 3 and the last 1. A rule
			// missing from the list gets Count+1, because IndexOf returns -1.
			get {return (clsed.Rules.Count-clsed.Rules.IndexOf(this));}
		}
		public FFClassEditor ClassEditor {
			get {return clsed;}
		}
		internal void SetClassEditor(FFClassEditor clsed) {
			this.clsed=clsed;
		}		
		public override void Delete() {
			// Removal comes first. It keeps the other rules in order but lowers each earlier
			// rule's weight by one: deleting B from A, B, C turns A's 3 into 2, while C stays at
			// 1.
			clsed.Rules.Remove(this);
			base.Delete();
		}
		internal override void Update() {
			SqlCommand cmd=null;
			switch(modification) {				
				case FFModification.Inserted:                                        
					cmd=Controller.cmdInsertRule;					
					// The class and action must be set; person and role may be null.
					cmd.Parameters["@class_id"].Value=clsed.Id;
					cmd.Parameters["@action_id"].Value=action.Id;
					if(person!=null)
						cmd.Parameters["@person_id"].Value=person.Id;
					else
						cmd.Parameters["@person_id"].Value=System.DBNull.Value;
					if(role!=null)
						cmd.Parameters["@role_id"].Value=role.Id;
					else
						cmd.Parameters["@role_id"].Value=System.DBNull.Value;
					cmd.Parameters["@access"].Value=access;
					cmd.Parameters["@weight"].Value=Weight;
					break;
				case FFModification.Deleted:					
					if(id==0) {
						break;
					}
					cmd=Controller.cmdDeleteRule;
					cmd.Parameters["@rule_id"].Value=id;
					break;
				case FFModification.Updated:                    
					cmd=Controller.cmdUpdateRule;					
					cmd.Parameters["@rule_id"].Value=id;					
					cmd.Parameters["@class_id"].Value=clsed.Id;
					cmd.Parameters["@action_id"].Value=action.Id;
					if(person!=null)
						cmd.Parameters["@person_id"].Value=person.Id;
					else
						cmd.Parameters["@person_id"].Value=System.DBNull.Value;
					if(role!=null)
						cmd.Parameters["@role_id"].Value=role.Id;
					else
						cmd.Parameters["@role_id"].Value=System.DBNull.Value;
					cmd.Parameters["@access"].Value=access;
					cmd.Parameters["@weight"].Value=Weight;
					break;
			}
			if(cmd!=null) {
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection)) {
					cmd.ExecuteNonQuery();
				}
				// @rule_id is read back so an inserted rule learns its id.
				id=Convert.ToInt32(cmd.Parameters["@rule_id"].Value);
			}			
			base.Update();
		}	
	}
}
}
