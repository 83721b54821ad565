/*
 * Read-only arguments for a login event: the login tried, the person found for it and the reason,
 * set once inside the assembly.
 */
using System;

namespace ForceField {
	/// <summary>
	/// Login event arguments.
	/// </summary>
	public class FFEventArgs:EventArgs {
		private string login;
		private FFPerson person;
		private FFEventReason reason;
		
		internal FFEventArgs(string login,FFPerson person,FFEventReason reason) {
			this.login=login;
			this.person=person;
			this.reason=reason;
		}
		public string Login {
			get {return login;}
		}
		public FFPerson Person {
			get {return person;}
		}
		public FFEventReason Reason {
			get {return reason;}
		}
	}
}
