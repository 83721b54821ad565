/*
 * Dictionary entry for a security class with an explicit flag; the three-argument constructor
 * leaves the flag false.
 */
namespace ForceField {
	public class FFClass:DictionaryEntry {
		protected bool _explicit;
		internal FFClass(int id,string name,string description):base(id,name,description) {			
			_explicit=false;
		}
		internal FFClass(int id,string name,string description,bool isExplicit):base(id,name,description) {
			_explicit=isExplicit;
		}
		public bool IsExplicit {
			get {return _explicit;}
			set {_explicit=value;}
		}
	}
}
