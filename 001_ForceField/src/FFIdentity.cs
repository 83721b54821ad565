/*
 * Identity backed by an optional person: it counts as authenticated exactly when a person is set,
 * and its name is that person's login or empty.
 */
using System.Security.Principal;

namespace ForceField {
	public class FFIdentity:IIdentity {
		private FFPerson person;
		internal FFIdentity():this(null) {
		}
		internal FFIdentity(FFPerson person) {
			this.person=person;
		}
		public FFPerson Person {
			get {return person;}
		}
		public bool IsAuthenticated {
			get {return (person!=null);}
		}
		public string Name {
			get {
				if(person!=null)
					return person.Login;
				else
					return "";
			}
		}
		public string AuthenticationType {
			get {return "ForceField";}
		}
	}
}
