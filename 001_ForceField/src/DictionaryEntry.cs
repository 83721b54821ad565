using System;

namespace ForceField {
	/// <summary>
	/// Base class for actions, roles and classes.
	/// </summary>
	public class DictionaryEntry:ICloneable {
		protected int _id;
		protected string _name;
		protected string _description;

		protected DictionaryEntry(int id,string name,string description) {
			_id=id;_name=name;_description=description;
		}		
		/// <summary>
		/// Identifier. Read only.
		/// </summary>
		public int Id {
			get {return _id;}
		}
		/// <summary>
		/// Full name.
		/// </summary>
		public string Name {
			get {return _name;}
			set {_name=value;}
		}	
		/// <summary>
		/// Detailed description.
		/// </summary>
		public string Description {
			get {return _description;}
			set {_description=value;}
		}
		/// <summary>
		/// Shallow copy: the id and the strings are shared, and setting Name or Description on the
		/// copy leaves the original unchanged.
		/// </summary>
		public object Clone() {
			return this.MemberwiseClone();
		}
	}
}
