/*
 * Exception types for authentication. FFException carries the login involved. Every login failure
 * derives from FFLoginFailedException, so catching that one type covers locked accounts, unknown
 * users and wrong passwords. A separate type records the authentication state that an operation
 * met.
 */
using System;
using System.Runtime.Serialization;

namespace ForceField {
	
	[Serializable]
	public class FFException:Exception {
		protected string _login;
		public FFException(string login,string message):base(message) {
			_login=login;
		}
		protected FFException(SerializationInfo info,StreamingContext context):base(info,context){}
		public string Login {
			get {return _login;}
		}
	}
	[Serializable]
	public class FFInvalidAuthenticationStateException:FFException {
		private FFAuthenticationState state;
		public FFInvalidAuthenticationStateException(FFAuthenticationState state,string login,string message):base(login,message) {
			this.state=state;
		}
		protected FFInvalidAuthenticationStateException(SerializationInfo info,StreamingContext context):base(info,context){}
		/// <summary>
		/// True only when the recorded state is Authenticated; any other state gives false.
		/// </summary>
		public bool IsAuthenticated() {
			return state==FFAuthenticationState.Authenticated;
		}
	}
	[Serializable]
	public class FFLoginFailedException:FFException {
		public FFLoginFailedException(string login,string message):base(login,message) {
		}		
		protected FFLoginFailedException(SerializationInfo info,StreamingContext context):base(info,context){}
	}
	[Serializable]
	public class FFAccountLockedException:FFLoginFailedException {
		public FFAccountLockedException(string login,string message):base(login,message) {
		}		
		protected FFAccountLockedException(SerializationInfo info,StreamingContext context):base(info,context){}
	}
	[Serializable]
	public class FFInvalidUserException:FFLoginFailedException {
		public FFInvalidUserException(string login,string message):base(login,message) {
		}
		protected FFInvalidUserException(SerializationInfo info,StreamingContext context):base(info,context){}
	}
	[Serializable]
	public class FFWrongPasswordException:FFLoginFailedException {
		public FFWrongPasswordException(string login,string message):base(login,message) {
		}
		protected FFWrongPasswordException(SerializationInfo info,StreamingContext context):base(info,context){}
	}
}
