/*
 * Rule list of one class editor that hands out rules by action, person or role, and access,
 * reusing a matching rule rather than adding a second one.
 */
namespace ForceField {
namespace Controller {
	public class FFRuleEditorList:FFEditorList {
		private FFClassEditor clsed;
		internal FFRuleEditorList(FFController Controller,FFClassEditor clsed):base(Controller) {
			this.clsed=clsed;		
		}
		public new FFRuleEditor this[int index] {
			get {
				return (FFRuleEditor)list[index];
			}
		}

		private FFRuleEditor GetRuleEditor(FFAction action,FFPerson person,FFRole role,FFRuleAccess access) {
			foreach(FFRuleEditor item in list) {
				// A rule is reused only when action, person, role and access all compare equal;
				// otherwise a new one is made with id 0, marking it as not yet stored.
				if(item.Action==action&&item.Person==person&&item.Role==role&&item.Access==access) return item;
			}
			FFRuleEditor r=new FFRuleEditor(Controller,0,action,person,role,access,clsed);
			r.Modification=FFModification.Inserted;
			Controller.Editors.Add(r);			
			Append(r);
			// Appending raises the weights of the earlier rules, so all of them are written again
			foreach(FFRuleEditor item in list)
				item.Modification=FFModification.Updated;
			return r;
		}
		public FFRuleEditor Add(FFAction action,FFPerson person,FFRuleAccess access) {
			return GetRuleEditor(action,person,null,access);
		}
		public FFRuleEditor Add(FFAction action,FFRole role,FFRuleAccess access) {
			return GetRuleEditor(action,null,role,access);
		}
	}
}
}
