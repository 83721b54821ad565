using System;

namespace ForceField {

	public partial class FFAuthenticationModule {

		protected partial struct Ticket {
			/// <summary>
			/// Reads back what GetBytes writes: the person id, then the expiration date's ticks.
			/// </summary>
			public Ticket(byte[] data) {
				this.personId=BitConverter.ToInt32(data,0);
				this.expirationDate=new System.DateTime(BitConverter.ToInt64(data,4));
			}
		}
	}
}
