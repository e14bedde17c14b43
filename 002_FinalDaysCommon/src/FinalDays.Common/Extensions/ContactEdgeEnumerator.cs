using FarseerPhysics.Dynamics.Contacts;
using System;

namespace FinalDays.Common.Extensions
{
	public struct ContactEdgeEnumerator
	{
		private readonly ContactEdge _first; // the first edge (for enumerator reset)

		private ContactEdge _current;   // the current edge value
		private bool _hasReachedEnd;    // if enumerator is at end, then make it always return to false by just setting the flag.

		public ContactEdgeEnumerator(ContactEdge contactEdge)
		{
			_first = contactEdge;
			_current = null;
			_hasReachedEnd = false;
		}

		public ContactEdge Current
		{
			get
			{
				if (_current == null)
				{
					throw new InvalidOperationException();
				}

				return _current;
			}
		}

		public bool MoveNext()
		{
			if (_hasReachedEnd || _first == null)
			{
				return false;
			}

			if (_current == null)
			{
				_current = _first;
				return true;
			}

			_current = _current.Next;
			if (_current != null)
			{
				return true;
			}

			_hasReachedEnd = true;
			return false;
		}

		public void Reset()
		{
			throw new NotSupportedException();
		}

		public ContactEdgeEnumerator GetEnumerator()
		{
			return this;
		}
	}
}
