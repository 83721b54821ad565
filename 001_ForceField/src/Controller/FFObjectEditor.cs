/*
 * Tracks pending changes to one stored object (its owner, security class and parent) and writes
 * them with one SQL command when Update runs. Each setter marks the editor Updated. When a setter
 * receives an editor that is not yet stored (Id 0), it moves that editor to the front of the
 * controller's editor list, so the editor gets its database id before this object's command reads
 * it. The parent is kept as an id and is fetched through the controller only on first read.
 */
using System;
using System.Data.SqlClient;
using dradelor.Database;

namespace ForceField.Controller {
	public sealed class FFObjectEditor:FFEditor {
		private FFPersonEditor _owner=null;
		private FFClassEditor _class=null;
		private FFObjectEditor _parent=null;
		/// <summary>
		/// -1 means no parent; any other value is an id whose editor may not have been fetched yet.
		/// </summary>
		private int _parent_id=-1;

		internal FFObjectEditor(FFController Controller):base(Controller) {
		}
		internal FFObjectEditor(FFController Controller,int id,int owner_id,int class_id,int parent_id):base(Controller,id) {
			if(owner_id>0) _owner=Controller.GetPerson(owner_id);
			_class=Controller.GetClass(class_id);
			_parent_id=parent_id;
		}
		public FFPersonEditor Owner {
			get {return _owner;}
			set {
				Modification=FFModification.Updated;
				_owner=value;
				// a new owner is written first, so this object gets its id
				if(_owner!=null&&_owner.Id==0) {
					Controller.Editors.Remove(_owner);
					Controller.Editors.Insert(0,_owner);
				}
			}
		}
		public FFClassEditor SecurityClass {
			get {return _class;}
			set {
				Modification=FFModification.Updated;
				_class=value;
				// a new class is written first, its own new parents ahead of it
				if(_class!=null&&_class.Id==0) {
					Controller.Editors.Remove(_class);
					Controller.Editors.Insert(0,_class);
					_class.Parent=_class.Parent;
				}
			}
		}
		public FFObjectEditor Parent {
			get {
				if(_parent_id==-1) return null;
				if(_parent==null) {
					_parent=Controller.GetObject(_parent_id);
					// A parent that cannot be found is forgotten. Later reads then return null
					// without another lookup, and Update writes the parent as DBNull.
					if(_parent==null) _parent_id=-1;
				}
				return _parent;
			}
			set {
				if(value!=null) {
					// Walking up through Parent loads each ancestor on demand. For example, if B's
					// parent is this object A, then setting A.Parent=B reaches A on the first step
					// and throws.
					for(FFObjectEditor e=value;e!=null;e=e.Parent) if(e==this) throw new ArgumentException("Specified parent or one of its grandparents is this object.");
				}				
				_parent=value;				
				_parent_id=(_parent!=null)?_parent.Id:-1;
				Modification=FFModification.Updated;
				
				// a new parent is written first, so this object gets its id
				if(_parent!=null&&_parent.Id==0) {
					Controller.Editors.Remove(_parent);
					Controller.Editors.Insert(0,_parent);					
					// Re-running this setter on the parent moves the parent's own unstored parent
					// to index 0 ahead of it. The next two lines do the same for its class and
					// owner, so a new owner O of a new parent P ends up ordered O, then P.
					_parent.Parent=_parent.Parent;
					// its new class and owner go ahead of it
					_parent.SecurityClass=_parent.SecurityClass;
					_parent.Owner=_parent.Owner;
				}
			}
		}
		internal override void Update() {
			SqlCommand cmd=null;			
			switch(modification) {				
				case FFModification.Inserted:				
					if(_class==null) throw new ArgumentException("Object "+id+": no class defined");
					cmd=Controller.cmdInsertObject;					
					if(_owner!=null)
						cmd.Parameters["@owner"].Value=_owner.Id;
					else
						cmd.Parameters["@owner"].Value=System.DBNull.Value;					
					cmd.Parameters["@class"].Value=_class.Id;
					if(_parent!=null)
						cmd.Parameters["@parent"].Value=_parent.Id;
					else
						cmd.Parameters["@parent"].Value=System.DBNull.Value;
					break;
				case FFModification.Deleted:					
					if(id==0) {
						// not stored in the database; nothing to delete
						break;
					}
					cmd=Controller.cmdDeleteObject;
					cmd.Parameters["@object_id"].Value=id;
					break;
				case FFModification.Updated:
					if(_class==null) throw new ArgumentException("Object "+id+": no class defined");
					// a parent that was never loaded is left as it is
					if(_parent==null&&_parent_id!=-1)
						cmd=Controller.cmdUpdateObjectNoParent;
					else {
						cmd=Controller.cmdUpdateObject;
						if(_parent==null)
							cmd.Parameters["@parent"].Value=System.DBNull.Value;
						else
							cmd.Parameters["@parent"].Value=_parent.Id;
					}
					cmd.Parameters["@object_id"].Value=id;
					if(_owner!=null)
						cmd.Parameters["@owner"].Value=_owner.Id;
					else
						cmd.Parameters["@owner"].Value=System.DBNull.Value;
					cmd.Parameters["@class"].Value=_class.Id;
					break;
			}
			if(cmd!=null) {
				cmd.Connection=(SqlConnection)Controller.Manager.Connection;
				using(new DbOpen(Controller.Manager.Connection)) {
					cmd.ExecuteNonQuery();
				}
				// Reading @object_id back lets an insert pick up its new id, which editors later
				// in the list then send as their owner or parent reference.
				id=Convert.ToInt32(cmd.Parameters["@object_id"].Value);
			}
			base.Update();
		}
	}
}
