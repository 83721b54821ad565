/*
 * Action entries with id, name and description; only this assembly constructs them.
 */
namespace ForceField {
	public class FFAction:DictionaryEntry {
		internal FFAction(int id,string name,string description):base(id,name,description) {}
	}
}
