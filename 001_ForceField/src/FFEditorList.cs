/*
 * Ordered list of pending editors. Only this assembly can add, insert or remove entries, and
 * ELEnumerator lets foreach walk the list typed as FFEditor.
 */
using System;
using System.Collections;

namespace ForceField {
namespace Controller {

	public class FFEditorList {
		protected FFController Controller;
		protected ArrayList list;

		internal FFEditorList(FFController Controller) {
			this.Controller = Controller;
			list = new ArrayList();
		}
		public FFEditor this[int index] {
			get {
				return (FFEditor)list[index];
			}
		}
		internal void Append(FFEditor item) {
			list.Add(item);
		}
		/// <summary>
		/// Removing an editor that is not in the list leaves the list unchanged.
		/// </summary>
		internal void Remove(FFEditor item) {
			list.Remove(item);
		}
		internal void Insert(int index, FFEditor item) {
			list.Insert(index,item);
		}
		public int Count {
			get {
				return list.Count;
			}
		}
		public int IndexOf(object item) {
			return list.IndexOf(item);
		}
		public ELEnumerator GetEnumerator() {
			return new ELEnumerator(this);
		}

		public class ELEnumerator {
			int nIndex;
			FFEditorList list;
			public ELEnumerator(FFEditorList list) { 
				this.list = list;
				nIndex = -1;
			}
			/// <summary>
			/// Count is read on every step, so entries appended during iteration are visited, and
			/// changes to the list are not detected.
			/// </summary>
			public bool MoveNext() {
				nIndex++;
				return (nIndex < list.Count);
			}
			public FFEditor Current {
				get {
					return list[nIndex];
				}
			}			
		}

	}
}
}
