/*
 * Raised by the caching manager when it is used from a thread it is not bound to.
 */
namespace dradelor.Database
{
	using System;
	using System.Runtime.Serialization;

	[Serializable]
	public class DbManagerException : ApplicationException
	{
		public DbManagerException(string message) : base(message)
		{
		}

		protected DbManagerException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
