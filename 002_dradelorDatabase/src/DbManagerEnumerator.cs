/*
 * Yields the manager's connection for each configured name, fetched through its indexer when
 * Current is read. Reset re-reads the current configuration's connection list.
 */
namespace dradelor.Database
{
	using System.Collections;

	public sealed class DbManagerEnumerator : IEnumerator
	{
		private DbManager _manager;

		private IDictionaryEnumerator _enumerator;

		internal DbManagerEnumerator( DbManager man )
		{
			_manager = man;

			Reset();
		}

		public void Reset()
		{
			_enumerator = DbManager._config.Connections.GetEnumerator();
		}

		public bool MoveNext()
		{
			return _enumerator.MoveNext();
		}

		public object Current
		{
			get
			{
				return _manager[ ((ConnectionInfo) _enumerator.Value).Name ];
			}
		}
	}
}
