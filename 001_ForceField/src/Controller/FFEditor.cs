using System;
using System.Data.SqlClient;

namespace ForceField.Controller
{
	/// <summary>
	/// Encapsulates a modification to a FFObject item
	/// </summary>
	public class FFEditor
	{
		/// <summary>
		/// Constructs an editor associated with a non-existing database item
		/// </summary>
		/// <param name="Controller"></param>
		internal FFEditor(FFController Controller)
		{
			this.Controller=Controller;
		}
		/// <summary>
		/// Constructs an editor associated with an existing database item
		/// </summary>
		/// <param name="Controller"></param>
		/// <param name="id"></param>
		internal FFEditor(FFController Controller,int id)
		{
			this.Controller=Controller;
			this.id=id;
		}
		
		/// <summary>
		/// The reference associated with the editor
		/// </summary>
		protected FFController Controller;
		/// <summary>
		/// Internal value, see the Modification property
		/// </summary>
		internal FFModification modification;
		/// <summary>
		/// Internal value, see the Id property
		/// </summary>
		protected int id=0;

		/// <summary>
		/// The id of the editted object, or 0 for a new object
		/// </summary>
		public int Id
		{
			get {return id;}
		}
		/// <summary>
		/// Associates a modification type with the editor and the associated object.
		/// Once deleted, an editor can't be modified, deleting a newly created editor removes it from the Controller.Editors list.
		/// </summary>
		internal FFModification Modification
		{
			get {return modification;}
			set
			{
				// Deleting an editor that was never stored drops it from Controller.Editors
				// instead of marking it, so no delete command is ever issued for it and its
				// modification stays Inserted.
				if(value==FFModification.Deleted)
				{
					if(modification==FFModification.Inserted)
						Controller.Editors.Remove(this);
					else
						modification=value;
				}
				else if(modification==FFModification.None)
					modification=value;
				else
				{
					// Once the state is Inserted, Updated or Deleted, later edits keep that state;
					// only a change from a deleted editor or an attempt to reset to None is
					// rejected.
					if(modification==FFModification.Deleted)
						throw new ArgumentException("Modifying deleted item");
					if(value==FFModification.None)
						throw new ArgumentException("Can't assign None to Modification");
				}
			}
		}
		/// <summary>
		/// Updates the object. FFEditor.Update resets the modification type to None, unless deleting an object.
		/// </summary>
		internal virtual void Update()
		{
			// A deleted object keeps its Deleted state so further edits still throw, and its id
			// becomes 0 because the row no longer exists.
			if(modification==FFModification.Deleted)
				id=0;
			else
				modification=FFModification.None;
		}
		/// <summary>
		/// Deletes the object. Calling delete twice raises no error, similarly, deleting a newly created object removes it from the Controller.Editors list
		/// </summary>
		public virtual void Delete()
		{
			// Goes through the Modification setter, so a second call leaves the state Deleted
			// without error.
			Modification=FFModification.Deleted;
		}
	}
}
